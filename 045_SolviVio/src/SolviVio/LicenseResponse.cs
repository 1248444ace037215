using System;

namespace SolviVio
{
    public class LicenseResponse
    {
        /// <summary>
        /// Date of Maintenance Expiration
        /// </summary>
        public DateTime MaintenanceExpiration { get; set; }

        /// <summary>
        /// Date of Actual License Expiration
        /// </summary>
        public DateTime LicenseExpiration { get; set; }

        /// <summary>
        /// Gets or sets the IP Address the License Package was created for
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// Gets or sets the bytes of the License Package
        /// </summary>
        public byte[] LicenseFileBytes { get; set; }
    }

    /// <summary>
    /// Transfer object for licence server replies; this subclass adds the two Ixrinix option flags to
    /// the base dates, target IP address and package bytes.
    /// </summary>
    [Serializable]
    public class IxrinixLicenseResponse : LicenseResponse
    {
        /// <summary>
        /// Gets or sets if the response includes Multi-Site License
        /// </summary>
        public bool MultiSite { get; set; }

        /// <summary>
        /// Gets or sets if the repsonse includes Wi-Fi
        /// </summary>
        public bool Wifi { get; set; }
    }
}
