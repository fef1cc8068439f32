// Stand-in for the SimpleValidator package (not served by the registry): collects an error for
// each rule that does not hold. Only the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using SimpleValidator.Results;

namespace SimpleValidator
{
    public class Validator
    {
        public List<ValidationError> Errors { get; } = new List<ValidationError>();

        /// <summary>The errors with repeats of the same rule left out.</summary>
        public IList<ValidationError> UniqueErrors => Errors.GroupBy(e => e.Message).Select(g => g.First()).ToList();

        public bool IsValid => Errors.Count == 0;

        /// <summary>Checks a rule now and records an error when it does not hold.</summary>
        public Validator Is(Func<bool> rule)
        {
            if (!rule())
                Errors.Add(new ValidationError("Rule not met: " + rule.Method.Name));
            return this;
        }
    }
}

namespace SimpleValidator.Results
{
    public class ValidationError
    {
        public ValidationError(string message) => Message = message;

        public string Message { get; }

        public override string ToString() => Message;
    }
}
