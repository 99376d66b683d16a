namespace Manual.Objects
{
    // A required reader or one of the users it stands for: Type is "Person", "DomainGroup" or "SharePointGroup".
    public class PrincipalDto
    {
        public string Type { get; set; }
        public string DisplayName { get; set; }
        public string AccountName { get; set; }
    }
}
