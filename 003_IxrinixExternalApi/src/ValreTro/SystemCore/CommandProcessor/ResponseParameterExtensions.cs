using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValreTro.SystemCore.CommandProcessor
{
    public static class ResponseParameterExtensions
    {
        /// <summary>
        /// The bytes each reply parameter is sent as: its text in ASCII, which is what the host reads
        /// them back as. The parameters are already encoded by UbiSpecialCharacterEncoding, so they
        /// hold only ASCII.
        /// </summary>
        public static List<byte[]> ToByteArrayList(this List<object> values)
        {
            return values.Select(v => Encoding.ASCII.GetBytes(v.ToString())).ToList();
        }
    }
}
