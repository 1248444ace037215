/*
 * Lets each SecuritySettings password be left empty but rejects a set password shorter than four
 * characters.
 */
using System;
using FluentValidation;
using Fix.Jalvera.Quateza.Common;

namespace Calrevel.Quateza.Common
{
    public class SecuritySettingsValidator : ValidatorBase<SecuritySettings>
    {
        protected override AbstractValidator<SecuritySettings> GetValidator()
        {
            return new Validator();
        }

        private class Validator : AbstractValidator<SecuritySettings>
        {
            public Validator()
            {
                // Unless skips the rule for null or empty values, so Length is never read on null:
                // "abc" fails, while "" and "abcd" pass.
                RuleFor(s => s.AdminPassword)
                    .Must(pw => pw.Length >= 4)
                    .Unless(s => String.IsNullOrEmpty(s.AdminPassword))
                    .WithMessage("fillRequiredFields4Char");
                RuleFor(s => s.PersistentPassword)
                    .Must(pw => pw.Length >= 4)
                    .Unless(s => String.IsNullOrEmpty(s.PersistentPassword))
                    .WithMessage("fillRequiredFields4Char");
            }
        }
    } 
}
