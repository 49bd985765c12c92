/*
 * Carries the company, technician, reseller, product and Anchor details of a license request as
 * settable strings, so it can be passed wherever ILicenseRequest is expected.
 */
namespace Privaro.Channels.Tools.Models
{
#pragma warning disable IDE1006
    public class LicenseRequest : Privaro.License.Models.ILicenseRequest
    {
        public string NameCompany { get; set; }
        public string Address1Company { get; set; }
        public string ZipCodeCompany { get; set; }
        public string CityCompany { get; set; }
        public string CountryCompany { get; set; }
        public string NameTechnician { get; set; }
        public string PhoneTechnician { get; set; }
        public string EmailTechnician { get; set; }
        public string NameReseller { get; set; }
        public string NameProduct { get; set; }
        public string VersionProduct { get; set; }
        public string Anchor { get; set; }
        /// <summary>
        /// With no constructor arguments, an instance starts with every property null until its
        /// setters are used.
        /// </summary>
        public LicenseRequest() { }
    }
#pragma warning restore IDE1006
}
