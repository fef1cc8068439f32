/*
 * Collects validation messages into one text along with the set of categories they belong to;
 * FullError returns both, with a header naming the job.
 */
using System.Collections.Generic;
using OBNELIN.Marker.Assets;

namespace OBNELIN.Marker.Job.Validation
{
    internal class ValidationErrors
    {
        private string _errTxt = "";
        private readonly HashSet<JobValidatorCategory> _categories = new HashSet<JobValidatorCategory>();

        public (HashSet<JobValidatorCategory>, string) FullError(string jobLabel)
        {
            // With no messages, the text is returned as it is, without the header.
            if (string.IsNullOrWhiteSpace(_errTxt))
                return (_categories, _errTxt);
            return (_categories, $"{GUIResources.ValidationDetectedProblemsInJob} '{jobLabel}':\n\n{_errTxt}");
        }

        public void AddError(string errorText, JobValidatorCategory jobValidatorCategory)
        {
            // Text already contained anywhere in the collected messages, even as part of a longer
            // one, is not added again; the category is still recorded unless it is None.
            if (!_errTxt.Contains(errorText)) 
                _errTxt += errorText + "\n";
            if (jobValidatorCategory!=JobValidatorCategory.None)
                _categories.Add(jobValidatorCategory);
        }
    }
}
