namespace Privaro.License.Models
{
    /// <summary>
    /// A licence request; LicenseRequest is the carrier that implements it.
    /// </summary>
    public interface ILicenseRequest
    {
    }
}
