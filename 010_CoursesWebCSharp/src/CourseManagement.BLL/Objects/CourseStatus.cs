namespace CourseManagement.BLL.Objects
{
    // The value of the course's metadata W365CM_Status.
    public enum CourseStatus
    {
        /// <summary>
        /// Lowercase to match the stored text. active is the zero value and the fallback when
        /// parsing fails.
        /// </summary>
        active,
        cancelled
    }
}
