using System;
using System.Collections.Generic;
using System.Text;

using Calrevel.Diagnostics;

namespace SolviVio
{
    /// <summary>
    /// Identifies a piece of licensed hardware.
    /// </summary>
    [Serializable]
    public class LicenseHardwareInformation
    {
        #region Properties

        private string hardDiskSerial;
        /// <summary>
        /// Gets the address of the first network adapter in the MAC Addresses list
        /// </summary>
        public string MACAddress
        {
            // The first entry of MACAddresses is treated as the primary adapter; an empty list
            // gives an empty string, not null.
            get
            {
                if (macAddresses == null || macAddresses.Count == 0)
                    return string.Empty;
                else
                    return macAddresses[0];
            }
        }

        private string processorSerial;
        /// <summary>
        /// Gets or sets the serial number of the processor.
        /// </summary>
        public string ProcessorSerial
        {
            get { return this.processorSerial; }
            set { this.processorSerial = value; }
        }

        private string ipAddress;
        /// <summary>
        /// Gets or sets the IP address of the computer.
        /// </summary>
        public string IPAddress
        {
            get { return this.ipAddress; }
            set { this.ipAddress = value; }
        }

        /// <summary>
        /// Gets or sets the unit's hard drive serial number.
        /// </summary>
        public string HardDriveSerial
        {
            get { return this.hardDiskSerial; }
            set { this.hardDiskSerial = value; }
        }
        #endregion Properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the LicenseHardwareInformation class.
        /// </summary>
        public LicenseHardwareInformation()
        {
        }
        /// <summary>
        /// Initializes a new instance of the LicenseHardwareInformation class, copying from the specified value.
        /// </summary>
        /// <param name="copyFrom">The object to copy.</param>
        public LicenseHardwareInformation(LicenseHardwareInformation copyFrom)
        {
            this.CopyFrom(copyFrom);
        }

        /// <summary>
        /// Space-separated: mac, disk serial, processor serial, IP, count of extra MACs, then the
        /// extra MACs. For example, two MACs give "m0 d p ip 1 m1". Values that contain spaces will
        /// not read back correctly.
        /// </summary>
        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            string mac = (macAddresses == null || macAddresses.Count == 0) ? string.Empty : macAddresses[0];
            sb.AppendFormat("{0} {1} {2} {3} {4}", mac, hardDiskSerial, processorSerial, ipAddress, macAddresses.Count - 1);

            for (int i = 1; i < macAddresses.Count; ++i)
                sb.AppendFormat(" {0}", macAddresses[i]);

            return sb.ToString();
        }

        public bool Deserialize(string data)
        {
            try
            {
                if (data == null)
                    return false;
                // Needs at least mac, disk, processor and IP. The extra-MAC count is optional, and
                // a count larger than the items present stops at the last item.
                string[] values = data.Split(' ');
                if (values.Length < 4)
                    return false;

                // The first field always becomes a MAC entry, even an empty one, so an empty MAC
                // serialized as "" reads back as a single empty string.
                macAddresses.Clear();
                macAddresses.Add(values[0]);
                hardDiskSerial = values[1];
                processorSerial = values[2];
                ipAddress = values[3];

                int index = 4;
                if (index < values.Length)
                {
                    // A count that is not a number throws, and the catch returns false. The fields
                    // already assigned above stay changed.
                    int count = int.Parse(values[index++]);
                    for (int i = 0; i < count; ++i)
                    {
                        if (index >= values.Length)
                            break;

                        macAddresses.Add(values[index++]);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception deserializing hardware information: " + ex.Message, TracingLevel.Error, this);
                return false;
            }
        }

        #endregion Constructors

        #region MAC Addresses
        private List<string> macAddresses = new List<string>();

        public List<string> MACAddresses
        {
            get
            {
                return macAddresses;
            }
            set
            {
                // A null value is replaced with an empty list, so macAddresses is never null
                // through this setter.
                if (value == null)
                    this.macAddresses = new List<string>();
                else
                    this.macAddresses = value;
            }
        }
        #endregion MAC Addresses

        #region Utility

        /// <summary>
        /// Copies the contents of the specified object into this object.
        /// </summary>
        /// <param name="source"></param>
        public void CopyFrom(LicenseHardwareInformation source)
        {
            // Throws on a null source, unlike the customer CopyFrom. The MAC list is copied so the
            // two objects do not share it.
            this.hardDiskSerial = source.hardDiskSerial;
            this.ipAddress = source.ipAddress;
            this.processorSerial = source.processorSerial;
            this.macAddresses = new List<string>(source.macAddresses);
        }

        /// <summary>
        /// Checks and compares this object and the sepcified object to determine if they are identical.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            LicenseHardwareInformation info = obj as LicenseHardwareInformation;
            if (info == null)
                return false;

            if (info.ipAddress != this.ipAddress)
                return false;
            if (info.processorSerial != this.processorSerial)
                return false;
            if (info.hardDiskSerial != this.hardDiskSerial)
                return false;
            if (info.macAddresses.Count != this.macAddresses.Count)
                return false;

            for (int i = 0; i < this.macAddresses.Count; i++)
            {
                string mac0 = this.macAddresses[i];
                string mac1 = info.macAddresses[i];

                // MAC entries are compared case-insensitively and in order; the other fields are
                // compared case-sensitively.
                if (string.Compare(mac0, mac1, true) != 0)
                    return false;

            }

            return true;
        }

        /// <summary>
        /// Returns the hash code of this object.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion Utility
    }
}
