namespace Lorrevo.EmailSync
{
    /// <summary>
    /// The licence the product runs under. No key is held here, so the product is not licensed.
    /// </summary>
    public class LicenseInfo
    {
        private static readonly LicenseInfo currentLicense = new LicenseInfo();

        /// <summary>
        /// Gets the licence in force.
        /// </summary>
        public static LicenseInfo CurrentLicense { get { return currentLicense; } }

        /// <summary>
        /// Gets a value indicating whether a valid licence for this product is held.
        /// </summary>
        public bool IsValidProduct { get; private set; }
    }
}
