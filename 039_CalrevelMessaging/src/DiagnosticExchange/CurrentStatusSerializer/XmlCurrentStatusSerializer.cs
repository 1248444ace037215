/*
 * Implements ICurrentStatusSerializer with XmlSerializer. Serialize writes a CurrentStatus to an
 * XML string through a StringWriter, and Deserialize reads one back through a StringReader and
 * casts the result.
 */
using System.IO;
using System.Xml.Serialization;

namespace Calrevel.Messaging.DiagnosticExchange.CurrentStatusSerializer
{
    public class XmlCurrentStatusSerializer : ICurrentStatusSerializer
    {
        private readonly XmlSerializer _serializer;
        
        public XmlCurrentStatusSerializer()
        {
            // Built once per instance and reused for every call, because constructing an
            // XmlSerializer for a type is costly.
            _serializer = new XmlSerializer(typeof(CurrentStatus));
        }

        public string Serialize(CurrentStatus currentStatus)
        {
            using (var writer = new StringWriter())
            {
                _serializer.Serialize(writer, currentStatus);
                return writer.ToString();
            }
        }

        public CurrentStatus Deserialize(string serializedCurrentStatus)
        {
            using (var reader = new StringReader(serializedCurrentStatus))
            {
                return (CurrentStatus)_serializer.Deserialize(reader);
            }
        }
    }
}
