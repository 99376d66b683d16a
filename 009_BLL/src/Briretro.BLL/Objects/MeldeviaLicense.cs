/*
 * A licence's status, application URL, company name and expiry date.
 */
using System;

namespace Briretro.BLL.Objects
{
    public class MeldeviaLicense
    {
        public LicenseStatus LicenseStatus { get; set; }
        public string AppUrl { get; set; }
        public string CompanyName { get; set; }
        public DateTime ExpiryDate { get; set; }
    }
}
