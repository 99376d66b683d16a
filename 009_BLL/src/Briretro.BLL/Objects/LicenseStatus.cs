namespace Briretro.BLL.Objects
{
    // Missing is the default: a licence that was never read is never taken as valid.
    public enum LicenseStatus
    {
        /// <summary>
        /// Must stay first: a status that was never set reads as Missing.
        /// </summary>
        Missing,
        Invalid,
        Expired,
        ThirtyDaysToExpire,
        Stale,
        Valid
    }
}
