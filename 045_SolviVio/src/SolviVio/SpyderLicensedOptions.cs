using System;
using System.Xml.Serialization;
using Calrevel.Diagnostics;

namespace SolviVio
{
	/// <summary>
	/// An LicensedOptions which supports Spyderlicense options
	/// </summary>
	[Serializable]
	public class SpyderLicensedOptions : LicensedOptions
	{
		/// <summary>
		/// Fixed low byte stamped into every packed code; CombineWith rejects any code whose low
		/// byte differs, so changing it invalidates previously issued codes.
		/// </summary>
		private const byte ushortLowByte = 0xD5;


		/// <summary>
		/// Read-only; the empty setter lets XmlSerializer round-trip the attribute without changing
		/// the value.
		/// </summary>
		private readonly string version = "2.0";
		[XmlAttribute(AttributeName=@"version")]
		public string Version 
		{ get{ return version; } set {;}}
		
		/// <summary>
		/// The default constructor does not set anything.    
		/// </summary>
		public SpyderLicensedOptions()
		{
		}
        /// <summary>
        /// Returns a new instance on each get, so callers may modify the result freely.
        /// </summary>
        public static SpyderLicensedOptions AllDisabled
        {
            get
            {
                SpyderLicensedOptions disabled = new SpyderLicensedOptions();
                disabled.DisableAllLicenseOptions();
                return disabled;
            }
        }
		/// <summary>
		/// Construct a SpyderLicensedOptions class from an LicensedOptions
		/// base class.       
		/// </summary>
		/// <param name="copyFrom">The base class from which a derived class is to be constructed</param>
		public SpyderLicensedOptions(LicensedOptions copyFrom)
		{
			CopyFrom(copyFrom);
		}

		public bool StereoScopic { get; set; }
		public bool HDCP { get; set; }
		public bool Version3 { get; set; }

		protected DateTime maintenanceExpiration = DateTime.MinValue;
		public DateTime MaintenanceExpiration
		{
			get { return maintenanceExpiration; }
			set { maintenanceExpiration = value; }
		}


		/// <summary>
		/// MinValue marks maintenance as not held; ToUshort only sets its bit for a date after now.
		/// </summary>
		protected override void DisableAllLicenseOptions()
		{
			HDCP = false;
			StereoScopic = false;
            MaintenanceExpiration = DateTime.MinValue;
			Version3 = false;
		}
		
		protected override void EnableAllLicenseOptions()
		{
			HDCP = true;
			StereoScopic = true;
			// Enabling everything gives a ten-year licence expiry but only one year of
			// maintenance.
			ExpirationDate = DateTime.Now.AddYears(10);
			MaintenanceExpiration = DateTime.Now.AddYears(1);
			Version3 = true;
		}

		public override void CopyFrom(LicensedOptions source)
		{
			base.CopyFrom(source);

			// A plain LicensedOptions source copies only the base fields and leaves the Spyder
			// options unchanged.
			var deepCopySource = source as SpyderLicensedOptions;
			if (deepCopySource == null)
			{
				return;
			}

			HDCP = deepCopySource.HDCP;
			MaintenanceExpiration = deepCopySource.MaintenanceExpiration;
			StereoScopic = deepCopySource.StereoScopic;
			Version3 = deepCopySource.Version3;

		}
		
		public override bool Equals(object obj)
		{
			SpyderLicensedOptions spyderLicensedOptions = obj as SpyderLicensedOptions;

			if (spyderLicensedOptions == null)
			{
				return false;
			}
			
			if (spyderLicensedOptions.maintenanceExpiration != maintenanceExpiration)
			{
				return false;
			}

			if (spyderLicensedOptions.StereoScopic != StereoScopic)
			{
				return false;
			}

			if (spyderLicensedOptions.Version3 != Version3)
			{
				return false;
			}
			if (spyderLicensedOptions.HDCP != HDCP)
			{
				return false;
			}
			return base.Equals(obj);

		}

		/// <summary>
		/// Uses only base fields, so instances that are Equal still hash equally.
		/// </summary>
		public override int GetHashCode() {
			return base.GetHashCode();
		}
		/// <summary>
		/// Example: maintenance current and HDCP on gives 0xD5 | 0x0100 | 0x0800 = 0x09D5.
		/// Maintenance is judged against the current clock, so the code can change over time.
		/// </summary>
		public ushort ToUshort()
		{
			ushort converted = ushortLowByte;
			//Base 16 values
			//Maintenance				0x0100
			//Stereo					0x0200
			//Version3					0x0400
			//HDCP						0x0800
			if ( MaintenanceExpiration > DateTime.Now)
			{
				converted = (ushort)(converted | 0x0100);
			}
			if (StereoScopic)
			{
				converted = (ushort)(converted | 0x0200);
			}

			if (Version3)
			{
				converted = (ushort)(converted | 1024);
			}
			if (HDCP)
			{
				converted = (ushort)(converted | 2048);
			}
			return converted;
		}
		/// <summary>
		/// This method takes a ushort license option and joins it with an existing Licensed Option.
		/// </summary>
		/// <param name="licenseOptions">Based 16 ushot license option.</param>
		/// <remarks>
		/// The ushort license option is combined with the current licensed options.
		/// Any option whose bit is not set in the ushort license option is cleared.</remarks>
		public void CombineWith(ushort licenseOptions)
		{
			// A code with the wrong low byte is ignored completely and clears nothing.
			if ((licenseOptions & 0xFF) != ushortLowByte)
			{ 
				TraceQueue.Trace("Supplied license ushort is not valid.", TracingLevel.Warning, this);
				return; 
			}
			// Options can only be narrowed here, never switched on; a maintenance bit that is set
			// keeps the existing date.
			if ((licenseOptions & 0x0100) == 0)
			{
				maintenanceExpiration = DateTime.MinValue;
			}
			if ((licenseOptions & 0x0200) == 0)
			{
				StereoScopic = false;
			}
			if ((licenseOptions & 1024) == 0)
			{
				Version3 = false;
			}
			if ((licenseOptions & 2048) == 0)
			{
				HDCP = false;
			}
		}

	}
}
