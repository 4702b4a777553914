// Stand-in for the maker's licence library, which cannot be had here. It holds no keys and
// refuses every licence: no file, key, setting or date makes IsValidLicense return true.
using System.IO;

namespace LicenseKeyManager
{
    public class LicenseManager
    {
        private readonly string strLicenseFileName;

        public LicenseManager(string licenseFileName)
        {
            strLicenseFileName = licenseFileName;
        }

        public bool IsValidLicense(string version, out string errorMessage)
        {
            errorMessage = File.Exists(strLicenseFileName)
                ? "Licence file is not valid: " + strLicenseFileName
                : "Licence file is missing: " + strLicenseFileName;
            return false;
        }
    }
}
