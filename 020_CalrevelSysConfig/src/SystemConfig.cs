/*
 * Holds a machine's imaging date, product edition and component version strings. ToString renders
 * every property on a single line through the ReportAllPropertiesSingleLine extension method.
 */
using System;
using System.Security.Cryptography;
using FENVAVEL.Logging;


namespace Calrevel.Sys.Config
{
    public class SystemConfig
    {
        public DateTime ImagedDate { get; set; }
        public Product Product { get; set; }
        public string NodeVersion { get; set; }
        public string RabbitMqVersion { get; set; }
        public string ImageVersion { get; set; }

        public override string ToString()
        {
            return this.ReportAllPropertiesSingleLine();
        }
    }
}
