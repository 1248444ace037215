/*
 * Holds wifi settings as strings plus a security type enum. HasChanges compares these settings
 * with a proposed set, where a null string means that field is left out of the comparison. Copy
 * returns a separate instance holding the same values.
 */
using FENVAVEL.Logging;


namespace Fix.Jalvera.Quateza.Wifi
{
	public class CalrevelWifiInfo
	{
		public string SSID
		{
			get;
			set;
		}
		public string Password
		{
			get;
			set;
		}
		public string NetworkType
		{
			get;
			set;
		}
		public string Authentication
		{
			get;
			set;
		}
		public string Encryption
		{
			get;
			set;
		}
		public Fix.Jalvera.Quateza.Wifi.WifiSecurityType SecurityType
		{
			get;
			set;
		}
		/// <summary>
		/// newWifiInfo must be non-null. The check returns true at the first field that differs, so
		/// a proposal of only SecurityType equal and SSID null gives false. SecurityType is an
		/// enum, so it is always compared.
		/// </summary>
		public bool HasChanges(CalrevelWifiInfo newWifiInfo)
		{
			if((newWifiInfo.SSID != null) && (this.SSID != newWifiInfo.SSID))
			{
				return true;
			}
			if((newWifiInfo.Password != null) && (this.Password != newWifiInfo.Password))
			{
				return true;
			}
			if((newWifiInfo.NetworkType != null) && (this.NetworkType != newWifiInfo.NetworkType))
			{
				return true;
			}
			if((newWifiInfo.Authentication != null) && (this.Authentication != newWifiInfo.Authentication))
			{
				return true;
			}
			if((newWifiInfo.Authentication != null) && (this.Authentication != newWifiInfo.Authentication))
			{
				return true;
			}
			if((newWifiInfo.Encryption != null) && (this.Encryption != newWifiInfo.Encryption))
			{
				return true;
			}
			if(this.SecurityType != newWifiInfo.SecurityType)
			{
				return true;
			}
			return false;
		}

        public override string ToString()
        {
            return this.ReportAllPropertiesSingleLine();
        }

        /// <summary>
        /// Member-wise copy into a new object, so setting properties on the result leaves this
        /// instance unchanged.
        /// </summary>
        public CalrevelWifiInfo Copy()
		{
            return new CalrevelWifiInfo()
			{
				Authentication = this.Authentication,
				Encryption = this.Encryption,
				NetworkType = this.NetworkType,
				Password = this.Password,
				SSID = this.SSID,
				SecurityType = this.SecurityType
			};
		}
	}
}
