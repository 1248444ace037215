/*
 * Extends the base licence options with a multi-site flag, a Wi-Fi flag and a maintenance
 * expiration date. It plugs them into the base class's copy, enable/disable and equality hooks.
 * The base Load and Clone both go through the CopyFrom override here, so the three extra values
 * survive XML loading and cloning. The base licence checks call the enable and disable hooks to
 * switch all three at once.
 */
using System;
using SolviVio.Properties;
using Calrevel.Diagnostics;
using System.Xml.Serialization;

namespace SolviVio
{
    public class IxrinixLicensedOptions : LicensedOptions
    {
        #region Constructors

        /// <summary>
        /// A parameterless constructor is required: XmlSerializer creates instances through it, and
        /// the base Clone finds a no-argument constructor by reflection.
        /// </summary>
        public IxrinixLicensedOptions()
        {
        }

        /// <summary>
        /// Copies the Ixrinix-specific options only if the source is also a IxrinixLicensedOptions;
        /// otherwise only the base hardware and date fields are copied.
        /// </summary>
        public IxrinixLicensedOptions(LicensedOptions copyFrom)
        {
            this.CopyFrom(copyFrom);
        }

        #endregion

        #region License Definition Fields

        /// <summary>
        /// Always written as the version attribute. The Version setter throws away incoming values
        /// so XmlSerializer still treats the property as read/write, yet a loaded file cannot
        /// change it.
        /// </summary>
        private readonly string version = "1.0";
        /// <summary>
        /// MinValue means no maintenance coverage until a value is set or loaded.
        /// </summary>
        private DateTime maintenanceExpiration = DateTime.MinValue;

        // Define Data Fields
        [XmlAttribute(AttributeName = "version")]
        public string Version { get { return this.version; } set { /* ignore */ } }
        public bool MultiSite { get; set; }
        public bool Wifi { get; set; }
        public DateTime MaintenanceExpiration { get { return this.maintenanceExpiration; } set { this.maintenanceExpiration = value; } }

        #endregion

        #region Virtual Method Definitions

        public override void CopyFrom(LicensedOptions source)
        {
            base.CopyFrom(source);

            // A source of any other subclass leaves MultiSite, Wifi and MaintenanceExpiration as
            // they were, after the base fields have been copied.
            IxrinixLicensedOptions options = source as IxrinixLicensedOptions;
            if (options == null)
                return;

            this.MultiSite = options.MultiSite;
            this.Wifi = options.Wifi;
            this.MaintenanceExpiration = options.MaintenanceExpiration;
        }

        protected override void DisableAllLicenseOptions()
        {
            this.MultiSite = false;
            this.Wifi = false;
            this.MaintenanceExpiration = DateTime.MinValue;
        }

        protected override void EnableAllLicenseOptions()
        {
            this.MultiSite = true;
            this.Wifi = true;
            // Counted one year from the current local time, not from CreationDate or
            // ExpirationDate.
            this.MaintenanceExpiration = DateTime.Now.AddYears(1);
        }

        #endregion

        public override bool Equals(object obj)
        {
            IxrinixLicensedOptions options = obj as IxrinixLicensedOptions;
            if (options == null)
                return false;

            if (options.MaintenanceExpiration != this.MaintenanceExpiration)
                return false;

            if (options.MultiSite != this.MultiSite)
                return false;

            if (options.Wifi != this.Wifi)
                return false;

            // The base then compares the hardware serials, MAC address and both licence dates.
            return base.Equals(obj);
        }

        /// <summary>
        /// Delegates to the base implementation, which in turn returns object's default hash.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
