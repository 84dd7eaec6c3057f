/*
 * Holds the fields parsed from one license file, together with the per-library license items and
 * the enabled features. Lookups by library return the first matching item. Expiry is compared
 * against the current Unix time in milliseconds, so Expired and Created both use that unit.
 */
using NLog;

namespace Jallavia.Breeze.Api.Util.License
{
    public class RtRegInfo
    {
        /// <summary>
        /// Names must match the entries of the file's Features line exactly, because the parser
        /// converts them with Enum.Parse.
        /// </summary>
        public enum LicenseFeature
        {
            Geo = 0,
            Record = 1,
            Application = 100,
            ZalneTiaRecorder = 11111
        }

        public enum LicenseType
        {
            COMMERCIAL = 0,
            RESEARCH = 1,
            EDUCATION = 2,
            TRIAL = 3,
            FREE = 4,
            NONE = 5
        }

        public enum LicenseRange
        {
            SINGLE = 0, GROUP = 1, SITE = 2
        }

        public bool Professional = false;
        public bool IsArchived = false;
        public int Id;
        public int Lid;
        public string IpMask;
        public string SerialUac;
        public string SerialUdc;
        public string SerialUfc;
        public string SerialUmc;
        public long Created;
        public long Timestamp;
        public string Version;
        public string Company;
        public string Name;
        public string Email;
        /// <summary>
        /// Stays NONE when the Type line is absent or its value does not parse.
        /// </summary>
        public LicenseType AccountLicenseType = LicenseType.NONE;
        public sbyte Range;
        public string Signature;
        /// <summary>
        /// The license text that the signature covers, rebuilt line by line by the parser.
        /// </summary>
        public string RegText;

        public List<LicenseItem> LibLicenses = new List<LicenseItem>();
        public List<LicenseFeature> Features = new List<LicenseFeature>();

        /// <summary>
        /// Expired is in Unix milliseconds; a row without a date gives 0, which HasLibraryExpired
        /// treats as already expired.
        /// </summary>
        public record LicenseItem(RtRegisterKeyManager.LicenseLibrary Library, LicenseType Type, long Expired)
        {
            public override string ToString()
            {
                return Library.ToString() + " " + Type.ToString() + " " + Expired.ToString();
            }
        }

        /// <summary>
        /// True only when none of the four serial lines were present.
        /// </summary>
        public bool IsUnbound => SerialUac == null && SerialUdc == null && SerialUfc == null && SerialUmc == null;

        /// <summary>
        /// NONE is refused, and the parser maps unknown library names to NONE, so such rows are
        /// dropped here.
        /// </summary>
        public virtual bool AddLicense(RtRegisterKeyManager.LicenseLibrary library, LicenseType type, long expired)
        {
            if (library != RtRegisterKeyManager.LicenseLibrary.NONE)
            {
                LibLicenses.Add(new LicenseItem(library, type, expired));
                return true;
            }
            return false;
        }

        public bool IsFeatureEnabled(LicenseFeature feature)
        {
            return Features.Contains(feature);
        }

        /// <summary>
        /// A linear scan that returns the first match, so a later duplicate row for the same
        /// library is ignored; returns null when none matches.
        /// </summary>
        public LicenseItem GetItemFromType(RtRegisterKeyManager.LicenseLibrary type)
        {
            foreach (LicenseItem lib in LibLicenses)
            {
                if (lib.Library == type)
                {
                    return lib;
                }
            }
            return null;
        }


        public static bool HasLibraryExpired(LicenseItem licenseItem)
        {
            // The comparison is strict, so an item is still valid at exactly its Expired instant;
            // null counts as expired.
            return (licenseItem == null || DateTimeHelper.CurrentUnixTimeMillis() > licenseItem.Expired);
        }

        /// <summary>
        /// Returns the smaller of the Breeze and API expiry times (for example, 1000 and 500 give
        /// 500), or long.MaxValue when both are missing.
        /// </summary>
        public long GetBreezeRuntimeEarliestExpireTime()
        {
            var breezeLicense = BreezeLicense;
            var breezeApiLicense = BreezeApiLicense;
            long returnValue = long.MaxValue;

            if (breezeLicense != null && (breezeLicense.Expired < returnValue))
            {
                returnValue = (long)breezeLicense.Expired;
            }

            if (breezeApiLicense != null && (breezeApiLicense.Expired < returnValue))
            {
                returnValue = (long)breezeApiLicense.Expired;
            }

            return returnValue;
        }

        /// <summary>
        /// Recomputed by a scan on every access.
        /// </summary>
        public LicenseItem BreezeLicense
        {
            get { return GetItemFromType(RtRegisterKeyManager.LicenseLibrary.BREEZE); }
        }

        public LicenseItem BreezeApiLicense
        {
            get { return GetItemFromType(RtRegisterKeyManager.LicenseLibrary.BREEZEAPI); }
        }
    }
}
