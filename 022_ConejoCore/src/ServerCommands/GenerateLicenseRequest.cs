using Fix.Jalvera.Quateza;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SolviVio;

namespace ConejoCore.ServerCommands
{
    class GenerateLicenseRequest : ServerCommandBase<string>
    {
        /// <summary>
        /// The request is saved into memory, copied to a fixed file path, and also returned as
        /// UTF-8 text. Success is never set here.
        /// </summary>
        public static ServerResponse<string> Execute(IQuatezaServer server, string message)
        {
            try
            {
                var license = JsonConvert.DeserializeObject<LicenseCustomerInformation>(message);
                var serverResponse = new ServerResponse<string>();

                var t = server.GenerateLicenseRequest(license);
                // Blocks the worker's active object until the server finishes building the
                // request.
                t.Wait();
                var licenseRequest = t.Result;

                // licenseRequest.Save requires a stream directing it to a file to save its contents. 
                using (var stream = new MemoryStream())
                {
                    // With no request returned, the stream stays empty. An empty file is still
                    // written and an empty string is returned.
                    if (licenseRequest != null)
                    {
                        licenseRequest.Save(stream);
                    }
                    // Convert the MemoryStream into a string using the UTF8 encoding
                    // And write it to a file.
                    File.WriteAllBytes("/Temp/LicReq.req", stream.ToArray());

                    // ToArray copies the whole buffer no matter where the stream position is, so
                    // Save leaving it at the end does not matter.
                    serverResponse.Response = SerializeToString(stream);

                    stream.Close();
                }

                return serverResponse;
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// True only for exactly six ASCII letters or digits. For example, "A1b2C3" passes, while
        /// "A1b2C" and "A1b2C3!" fail.
        /// </summary>
        private static bool CheckSerialNumber(string number)
        {
            var checkSerialNumber = false;
            var alphabet = new Regex(@"^[0-9A-Za-z]{6}$");

            if (alphabet.IsMatch(number))
            {
                checkSerialNumber = true;
            }

            return checkSerialNumber;
        }

        /// <summary>
        /// Serializes a MemoryStream into a string using UTF8 encoding
        /// </summary>
        /// <param name="stream">MemoryStream to be serialized</param>
        /// <returns>Serialized MemoryStream object as a string</returns>
        private static string SerializeToString(MemoryStream stream)
        {
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}
