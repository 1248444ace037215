using FluentValidation;
using Fix.Jalvera.Quateza.Wifi;

namespace Calrevel.Quateza.Common
{
    /// <summary>
    /// Validates the wireless network a node joins as a client: an SSID of 1 to 32 characters and,
    /// unless the network is open, a password of at least 8 characters.
    /// </summary>
    public class CalrevelWifiInfoValidator : AbstractValidator<CalrevelWifiInfo>
    {
        public CalrevelWifiInfoValidator()
        {
            RuleFor(w => w.SSID).NotNull().Length(1, 32)
                .WithMessage("required");
            RuleFor(w => w.Password).Must(pw => pw != null && pw.Length >= 8)
                .When(w => w.SecurityType != WifiSecurityType.Open)
                .WithMessage("fillRequiredFields8Char");
        }
    }
}
