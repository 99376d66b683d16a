namespace BusinessApp.Model
{
    // BA_Site.Status. A created site is the active one.
    public enum SiteStatus
    {
        Requested = 0,
        Created = 1,
        Active = Created,
        Failed = 2,
        Cancelled = 3
    }
}
