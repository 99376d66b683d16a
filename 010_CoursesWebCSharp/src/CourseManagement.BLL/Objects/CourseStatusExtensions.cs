using System;
using CourseManagement.BLL.Managers;

namespace CourseManagement.BLL.Objects
{
    public static class CourseStatusExtensions
    {
        // The status the metadata value names (any case); active when it names none.
        public static CourseStatus GetCourseStatus(MetadataHelper.MetadataValueObj value)
        {
            // Enum.TryParse also accepts numbers, so "1" gives cancelled. A null object or null
            // Value gives active.
            return Enum.TryParse(value?.Value, true, out CourseStatus status) ? status : CourseStatus.active;
        }
    }
}
