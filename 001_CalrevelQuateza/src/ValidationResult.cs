using System.Collections.Generic;
using System.Linq;

namespace Calrevel.Quateza
{
    /// <summary>
    /// result of a validation: valid when no rule failed
    /// </summary>
    public class ValidationResult
    {
        private readonly List<string> _errors;

        /// <summary>
        /// makes a result from the messages of the failed rules
        /// </summary>
        /// <param name="errors">one message per failed rule</param>
        public ValidationResult(IEnumerable<string> errors)
        {
            _errors = errors.ToList();
        }

        /// <summary>
        /// true if no rule failed
        /// </summary>
        public bool IsValid
        {
            get { return _errors.Count == 0; }
        }

        /// <summary>
        /// the messages of the failed rules, separated by "; "
        /// </summary>
        public string GetErrorsAsSingleString()
        {
            return string.Join("; ", _errors);
        }
    }
}
