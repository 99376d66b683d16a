namespace BusinessApp.BLL.Objects
{
    public class RepositorySettingsDto
    {
        // Sites are created under RepositoryUrl as {Prefix}{site name}, from Template in language Lcid.
        public string RepositoryUrl { get; set; }
        public string Template { get; set; }
        public int Lcid { get; set; }
        public string Prefix { get; set; }
        public bool CreateO365Group { get; set; }
        public bool CreateTeam { get; set; }
        public bool IsPrivate { get; set; }
    }
}
