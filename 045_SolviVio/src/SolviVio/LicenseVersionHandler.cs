/*
 * Upgrades serialized license request and licensed-options XML to the current format by running
 * stylesheets embedded as manifest resources in this assembly. Each conversion decodes the input
 * bytes to text, loads it into an XmlDocument with no resolver, runs the XSLT and returns the
 * result as UTF-8 bytes. The options conversion registers an instance of this class as an XSLT
 * extension object, which lets the stylesheet call TicksToDateTime and ToValidBoolean.
 */
using System;
using System.Text;
using System.Xml.Xsl;
using System.IO;
using System.Xml;

namespace SolviVio
{
    /// <summary>
    /// Handles conversion of older serialized files 
    /// </summary>
    public class LicenseVersionHandler
    {
        /// <summary>
        /// This function can handle conversion of serialized a file to a later version
        /// </summary>
        /// <param name="requestBytes">
        /// A byte array containing raw serialized data
        /// </param>
        /// <returns></returns>
        public static byte[] ConvertLicenseRequestToLatest(byte[] requestBytes)
        {
            // StreamReader detects a byte-order mark and otherwise decodes the bytes as UTF-8.
            string input = new StreamReader(new MemoryStream(requestBytes)).ReadToEnd();
            XslCompiledTransform xslt = new XslCompiledTransform();

            XmlDocument xsltDoc = new XmlDocument();
            xsltDoc.Load(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SolviVio.LicenseRequestUpdate.xslt"));
            xslt.Load(xsltDoc);

            XmlDocument licenseRequest = new XmlDocument();
            // With no resolver, external references such as DTDs in the input are not fetched.
            licenseRequest.XmlResolver = null;
            licenseRequest.LoadXml(input);

            MemoryStream m = new MemoryStream();
            XmlTextWriter tw = new XmlTextWriter(m, Encoding.UTF8);
            xslt.Transform(licenseRequest, tw);
            // Closing the writer flushes its output into the MemoryStream; ToArray still works
            // after the stream is closed.
            tw.Close();

            return m.ToArray();
        }

        public static byte[] ConvertLicensedOptionsToLatest(byte[] optionsBytes)
        {
            string input = new StreamReader(new MemoryStream(optionsBytes)).ReadToEnd();
            XslCompiledTransform xslt = new XslCompiledTransform();
            XsltArgumentList args = new XsltArgumentList();
            // The stylesheet reaches the public methods of this instance through the namespace URI
            // it is registered under.
            args.AddExtensionObject("urn:calrevel.xslt.licensedoptions", new LicenseVersionHandler());

            XmlDocument xsltDoc = new XmlDocument();
            xsltDoc.Load(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SolviVio.LicensedOptionsUpdate.xslt"));
            xslt.Load(xsltDoc);

            XmlDocument licenseRequest = new XmlDocument();
            licenseRequest.XmlResolver = null;
            licenseRequest.LoadXml(input);

            MemoryStream m = new MemoryStream();
            XmlTextWriter tw = new XmlTextWriter(m, Encoding.UTF8);
            xslt.Transform(licenseRequest, args, tw);
            tw.Close();

            return m.ToArray();
        }

        public string TicksToDateTime(long ticks)
        {
            DateTime time = new DateTime(ticks);
            // Round-trip "O" format; for example, ticks 0 gives "0001-01-01T00:00:00.0000000",
            // with no offset because the kind is unspecified.
            return time.ToString("O");
        }

        public string ToValidBoolean(string boolean)
        {
            // Case-insensitive, so "TRUE" becomes "true", while any other text such as "yes"
            // becomes "false"; a null argument throws.
            if (boolean.ToLower() == "true")
                return "true";
            else
                return "false";
        }
    }
}
