using System.Linq;
using FluentValidation;

namespace Calrevel.Quateza
{
    /// <summary>
    /// validator whose rules are a FluentValidation validator
    /// </summary>
    /// <typeparam name="T">the type of the objekt to check</typeparam>
    public abstract class ValidatorBase<T> : IValidator<T>
    {
        /// <summary>
        /// checks the object against the rules of <see cref="GetValidator"/>
        /// </summary>
        /// <param name="obj">objekt to check</param>
        /// <returns>the result</returns>
        public ValidationResult IsValid(T obj)
        {
            var result = GetValidator().Validate(obj);
            return new ValidationResult(result.Errors.Select(e => e.ErrorMessage));
        }

        /// <summary>
        /// the rules
        /// </summary>
        protected abstract AbstractValidator<T> GetValidator();
    }
}
