/*
 * Defines, through GetValidator, the FluentValidation rules for NodeSettings, checking only the
 * fields that the chosen Wifi mode uses.
 */
using FluentValidation;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Wifi;
using Calrevel.Quateza.Wifi;

namespace Calrevel.Quateza.Common
{
    public class NodeSettingsValidator : ValidatorBase<NodeSettings>
    {
        protected override AbstractValidator<NodeSettings> GetValidator()
        {
            return new Validator();
        }

        private class Validator : AbstractValidator<NodeSettings>
        {
            public Validator()
            {
                // Client mode delegates to CalrevelWifiInfoValidator, except with WPA Enterprise
                // security, where WifiInfo is not checked at all.
                RuleFor(p => p.WifiInfo).SetValidator(new CalrevelWifiInfoValidator())
                    .When(p => (p.Wifi == WifiType.WifiClient) && 
                               (p.WifiInfo.SecurityType != WifiSecurityType.WpaEnterprise));
                // Hotspot mode requires an SSID of 1 to 32 characters, a password of at least 8
                // characters and a channel from 1 to 11 inclusive, so channel 12 fails.
                RuleFor(p => p.WifiSSID).Length(1, 32)
                    .When(p => p.Wifi == WifiType.WifiHotspot)
                    .WithMessage("required");
                RuleFor(p => p.WifiPassword).Must(pw => pw.Length >= 8)
                    .When(p => p.Wifi == WifiType.WifiHotspot)
                    .WithMessage("fillRequiredFields8Char"); 
                RuleFor(p => p.WifiChannel).InclusiveBetween(1, 11)
                    .When(p => p.Wifi == WifiType.WifiHotspot)
                    .WithMessage("invalidChannel");
            }
        }
    }
}
