using System;
using System.Collections.Generic;
using Microsoft.Owin;
using Calrevel.IO.PCIe;

namespace Calrevel.Quateza.Diagnostics.Web.Edid
{
    /// <summary>
    /// The raw EDID of the capture board's two inputs and two outputs, as hex.
    /// </summary>
    internal class EdidController : ViewControllerBase<IDictionary<string, string>>
    {
        private readonly UbiPCIInterface _ubiPciInterface;

        public EdidController(UbiPCIInterface ubiPciInterface) : base("Calrevel.Quateza.Diagnostics.Web.Edid.Edid.cshtml")
        {
            _ubiPciInterface = ubiPciInterface;
        }

        protected override IDictionary<string, string> GetModel(IOwinContext request)
        {
            var edids = new Dictionary<string, string>();
            if (_ubiPciInterface == null)
            {
                edids.Add("UVIO board", "Not present");
                return edids;
            }

            for (int i = 0; i < 2; i++)
            {
                edids.Add(string.Format("Input {0}", i + 1), ToHex(_ubiPciInterface.ReadRawEdidDataFromInput(i)));
                edids.Add(string.Format("Output {0}", i + 1), ToHex(_ubiPciInterface.ReadRawEdidDataFromOutput(i)));
            }
            return edids;
        }

        private static string ToHex(byte[] data)
        {
            return data == null ? "Unavailable" : BitConverter.ToString(data).Replace("-", " ");
        }
    }
}
