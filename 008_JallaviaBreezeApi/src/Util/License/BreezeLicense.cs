/*
 * Decides whether the running API may be used under the installed license, and throws
 * LicenseException with a user-facing message when it may not. GetRegInfo loads the license once
 * through RtRegisterKeyManager, checks its signature, serial match and creation time, and caches
 * the result in _regInfo, so all public methods share the same checked data. AssertLicense then
 * tries the Record feature, the API license and the Breeze license in that order.
 */
using NLog;
using System.ComponentModel.DataAnnotations;

namespace Jallavia.Breeze.Api.Util.License
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class AssertLicense : ValidationAttribute
    {
        public AssertLicense() { }
    }

    public class BreezeLicense
    {
        public class LicenseException : Exception
        {
            public LicenseException(string message) : base(message) { }
        }

        /// <summary>
        /// Cached license data, set by the constructor or by the first successful GetRegInfo call;
        /// it stays null when that call throws.
        /// </summary>
        RtRegInfo _regInfo;

        public BreezeLicense() { }

        /// <summary>
        /// GetRegInfo returns data passed here as is, skipping the file parse, the signature check,
        /// the serial check and the creation-time check.
        /// </summary>
        public BreezeLicense(RtRegInfo regInfo)
        {
            _regInfo = regInfo;
        }

        private RtRegInfo GetRegInfo()
        {

            if (_regInfo != null)
            {
                return _regInfo;
            }

            RtRegisterKeyManager regKeyManager = new();

            if (!regKeyManager.ParseRegAndVerifyInfoFile())
            {
                throw new LicenseException("The license file doesn't contain a valid signature\\nContact license@vendor.example for assistance.");
            }

            // ParseRegAndVerifyInfoFile stores its result in the static CurRegInfo rather than
            // returning it.
            _regInfo = RtRegisterKeyManager.CurRegInfo;

            if (!RtUniqueIdManager.MatchSerial(_regInfo))
            {
                throw new LicenseException("The activation code is not valid. Please contact license@vendor.example for assistance.");
            }
            // Allows one day (86,400,000 ms) of clock skew: a license passes as long as the local
            // clock is no more than a day behind its creation time.
            if (_regInfo.Created > DateTimeHelper.CurrentUnixTimeMillis() + 86400000)
            {
                throw new LicenseException("License creation time is later than current time. Please contact license@vendor.example for assistance.");
            }

            return _regInfo;
        }

        /// <summary>
        /// Returns Breeze API's license expiry date.
        /// </summary>
        public DateTime GetLicenseExpiryDate()
        {
            var startDt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // Unix milliseconds; long.MaxValue when neither a Breeze nor an API license is
            // present.
            var expiryDateAsMilliseconds = GetRegInfo().GetBreezeRuntimeEarliestExpireTime();
            var maxDateAsMilliseconds = (DateTime.MaxValue - startDt).TotalMilliseconds;
            if (expiryDateAsMilliseconds < 0)
            {
                return startDt;
            }
            // Values beyond DateTime.MaxValue, such as the long.MaxValue sentinel, would make
            // AddMilliseconds throw, so they are clamped here instead.
            if (expiryDateAsMilliseconds > maxDateAsMilliseconds)
            {
                return DateTime.MaxValue;
            }
            return startDt.AddMilliseconds(expiryDateAsMilliseconds).ToLocalTime();
        }

        /// <summary>
        /// Returns Breeze API's license expiry date as a string
        /// </summary>
        public string GetLicenseExpiryDateString()
        {
            return GetLicenseExpiryDate().ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Despite its name, this checks only the BREEZEAPI item, and both a missing item and a
        /// past expiry throw.
        /// </summary>
        public void AssertBreezeRuntimeLicense()
        {
            RtRegInfo.LicenseItem licenseItem = GetRegInfo().BreezeApiLicense;

            if (licenseItem == null)
            {
                throw new LicenseException("No Breeze Runtime license was found. Please contact sales@vendor.example for assistance.");
            }

            if (RtRegInfo.HasLibraryExpired(licenseItem))
            {
                throw new LicenseException("The Breeze Runtime license has expired. If it was recently extended, you can start desktop Breeze to refresh it. Otherwise, please contact sales@vendor.example to renew your license");
            }
        }

        public void AssertLicense()
        {
            RtRegInfo regInfo = GetRegInfo();

            // Record license is a Breeze Platform license
            if (regInfo.IsFeatureEnabled(RtRegInfo.LicenseFeature.Record))
            {
                return;
            }

            // Check Breeze Api license
            RtRegInfo.LicenseItem literBreezeApiLicense = regInfo.BreezeApiLicense;
            RtRegInfo.LicenseItem literBreezeLicense = regInfo.BreezeLicense;

            // If the API license is present but expired and there is no usable Breeze license,
            // AssertBreezeRuntimeLicense always throws the expired message. If the Breeze license
            // is usable, control falls through to the checks below, which then pass.
            if (literBreezeApiLicense != null)
            {
                if (!RtRegInfo.HasLibraryExpired(literBreezeApiLicense))
                {
                    //Api License and is valid, no need to check Breeze license
                    return;
                }

                // Api license has expired, check Breeze license
                if (literBreezeLicense == null || RtRegInfo.HasLibraryExpired(literBreezeLicense))
                {
                    // No Breeze license or Breeze license has expired
                    AssertBreezeRuntimeLicense();
                }
            }

            // Reached when there is no API license, or when it expired and the Breeze license must
            // carry the check alone.
            if (literBreezeLicense == null)
            {
                throw new LicenseException("No Breeze license was found. Please contact sales@vendor.example for assistance.");
            }

            if (RtRegInfo.HasLibraryExpired(literBreezeLicense))
            {
                throw new LicenseException("The Breeze license has expired. If it was recently extended, you can try restarting desktop Breeze to refresh it. Otherwise, please contact sales@vendor.example to renew your license");
            }
        }
    }
}
