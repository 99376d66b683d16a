namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects
{
    // An app of the Teams app catalog.
    public class O365App
    {
        public string Id { get; set; }
        public string ExternalId { get; set; }
        public string DisplayName { get; set; }
        public string DistributionMethod { get; set; }
    }
}
