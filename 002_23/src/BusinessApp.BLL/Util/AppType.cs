namespace BusinessApp.BLL.Util
{
    // The kinds of BusinessApp applications (BA_App.Name).
    public enum AppType
    {
        ProjectSpace,
        CourseManagement,
        Workspace
    }
}
