using System.IO;
using System.Xml.Serialization;

namespace Calrevel.Sys.FileSerializer
{
    /// <summary>
    /// Saves objects as XML (XmlSerializer) through an IFileIO.
    /// </summary>
    public class XmlFileSerializer : IFileSerializer
    {
        private readonly IFileIO _fileIo;

        public XmlFileSerializer(IFileIO fileIo)
        {
            _fileIo = fileIo;
        }

        public bool DoesFileExist(string filename)
        {
            return _fileIo.DoesFileExist(filename);
        }

        public void Save<T>(string filename, T item)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof (T)).Serialize(writer, item);
                _fileIo.Write(filename, writer.ToString());
            }
        }

        public T Load<T>(string filename)
        {
            using (var reader = new StringReader(_fileIo.Read(filename)))
            {
                return (T) new XmlSerializer(typeof (T)).Deserialize(reader);
            }
        }
    }
}
