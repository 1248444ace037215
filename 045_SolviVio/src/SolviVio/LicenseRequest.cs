/*
 * Models a license request as a version attribute, one customer record and a list of hardware
 * records, stored as XML through XmlSerializer. The Load and Save overloads accept a file name or
 * a stream and return a bool rather than throw; failures are reported through TraceQueue.Trace
 * with the request as sender. The stream overloads close the stream they are given, including the
 * streams the file overloads open. SpyderLicenseResponse adds three feature flags to
 * LicenseResponse.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using Calrevel.Diagnostics;
using System.IO;

namespace SolviVio
{
	/// <summary>
	/// Provides a model for a license request.
	/// </summary>
    [Serializable]
    public class LicenseRequest
    {
        private readonly string version = "2.0";

        /// <summary>
        /// XmlSerializer writes only public properties that can be both read and set, so the empty
        /// setter lets the version be written while any value read back is ignored; it always stays
        /// "2.0".
        /// </summary>
        [XmlAttribute(AttributeName = "version")]
        public string Version
        {
            get { return this.version; }
            set { }
        }

        private LicenseCustomerInformation customerInformation = new LicenseCustomerInformation();
        private List<LicenseHardwareInformation> hardwareInformation = new List<LicenseHardwareInformation>();

        #region Constructors

        public LicenseRequest()
        {
        }

        /// <summary>
        /// Throws instead of returning false, so a constructed request is always loaded; the cause
        /// has already been traced by Load.
        /// </summary>
        public LicenseRequest(string fileName)
        {
            if (!this.Load(fileName))
            {
                throw new InvalidOperationException("Failed to deserialize specified filename");
            }
        }

        public LicenseRequest(System.IO.Stream stream)
        {
            if (!this.Load(stream))
            {
                throw new InvalidOperationException("Failed to deserialize specified stream");
            }
        }

        public LicenseRequest(LicenseRequest copyFrom)
        {
            this.CopyFrom(copyFrom);
        }

        /// <summary>
        /// Stores the given customer object itself rather than a copy, and adds the same hardware
        /// instances, so later changes to them show up in this request.
        /// </summary>
        internal LicenseRequest(LicenseCustomerInformation customer, params LicenseHardwareInformation[] hardware)
        {
            this.customerInformation = customer;
            if (hardware != null)
            {
                foreach (LicenseHardwareInformation info in hardware)
                    this.hardwareInformation.Add(info);
            }
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets a list of hardware information.
        /// </summary>
        public List<LicenseHardwareInformation> HardwareInformation
        {
            get { return this.hardwareInformation; }
            set { this.hardwareInformation = value; }
        }

        /// <summary>
        /// Gets or sets the customer information.
        /// </summary>
        public LicenseCustomerInformation CustomerInformation
        {
            get { return this.customerInformation; }
            set { this.customerInformation = value; }
        }

        #endregion Properties

        #region Load and save

        /// <summary>
        /// Saves the license request.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public bool Save(System.IO.Stream stream)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LicenseRequest));
                // Writes indented UTF-8 XML; adding the empty prefix and namespace below stops the
                // serializer from emitting its default xsi and xsd namespace declarations.
                System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(stream, new System.Xml.XmlWriterSettings() { Indent = true, Encoding = Encoding.UTF8 });

                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                ns.Add("", "");
                serializer.Serialize(writer, this, ns);

                return true;
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception saving license request: " + ex.Message, TracingLevel.Error, this);
                return false;
            }
            finally
            {
                // The caller's stream is closed whether or not serialization succeeded.
                stream.Close();
            }
        }

        /// <summary>
        /// Saves the license request to the specified file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool Save(string fileName)
        {
            try
            {
                // The old file is deleted first because OpenWrite would otherwise overwrite it in
                // place and leave trailing bytes from a longer earlier file.
                if (File.Exists(fileName))
                    File.Delete(fileName);

                FileStream fs = File.OpenWrite(fileName);
                return this.Save(fs);
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception saving license request: " + ex.Message, TracingLevel.Error, this);
                return false;
            }
        }

        /// <summary>
        /// Loads the request from the specified file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool Load(string fileName)
        {
            try
            {
                if (!File.Exists(fileName))
                {
                    // A missing file is traced as a warning and returns false; other failures are
                    // traced as errors.
                    TraceQueue.Trace("Specified file was not found: " + fileName, TracingLevel.Warning, this);
                    return false;
                }

                FileStream fs = File.OpenRead(fileName);
                return this.Load(fs);
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception loading license request: " + ex.Message, TracingLevel.Error, this);
                return false;
            }
        }
        /// <summary>
        /// Loads the license request system from the specified stream.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public bool Load(System.IO.Stream stream)
        {
            try
            {
                if (stream == null)
                {
                    TraceQueue.Trace("Specified stream was null", TracingLevel.Warning, this);
                    return false;
                }

                XmlSerializer serializer = new XmlSerializer(typeof(LicenseRequest));
                // Deserialization builds a separate LicenseRequest, and its customer and hardware
                // objects are then adopted by reference, replacing this request's existing ones.
                LicenseRequest data = (LicenseRequest)serializer.Deserialize(stream);

                this.CustomerInformation = data.CustomerInformation;
                this.HardwareInformation = data.HardwareInformation;
                return true;
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception loading license request: " + ex.Message, TracingLevel.Error, this);
                return false;
            }
            finally
            {
                // The stream is closed even when deserialization throws.
                if (stream != null)
                    stream.Close();
            }
        }

        #endregion Load and save

        /// <summary>
        /// Copies from the specified object.
        /// </summary>
        public void CopyFrom(LicenseRequest copyFrom)
        {
            if (copyFrom == null)
                throw new System.ArgumentNullException("copyFrom");

            // Copies the customer fields into the existing customer object, then appends copies of
            // each hardware entry to the current list without clearing it; on a new instance that
            // list starts out empty.
            this.CustomerInformation.CopyFrom(copyFrom.CustomerInformation);
            foreach (LicenseHardwareInformation hardware in copyFrom.HardwareInformation)
                this.HardwareInformation.Add(new LicenseHardwareInformation(hardware));
        }
    }

    /// <summary>
    /// Spyder License options that extend the parent LicenseResponse
    /// class.  Allows flags to be turned on and off for feature enabled/disabled.
    /// </summary>
    [Serializable]
    public class SpyderLicenseResponse : LicenseResponse
    {
        /// <summary>
        /// Accessor functions to flip flags for setting the enabled caps for 
        /// licensed features
        /// </summary>
        public bool Version3Enabled { get; set; }
        public bool HdcpEnabled { get; set; }            
        public bool StereoEnabled { get; set; }

        /// <summary>
        /// All three flags start as false, the default for bool auto-properties.
        /// </summary>
        public SpyderLicenseResponse()
        {
        }
    }
}
