/*
 * Turns a flags mask of validator categories into concrete validators. Each defined category other
 * than None and All is tested against the mask, and each one whose bits are all set gets one
 * validator. All validators share the same ValidationErrors instance, so they report into one
 * collection. Only the geometry validator receives the verbose flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBNELIN.Marker.Job.Validation;

namespace OBNELIN.Marker.Job
{
    internal static class ValidatorFactory
    {
        /// <summary>
        /// ToList runs the whole query at once, so an unsupported category throws here rather than
        /// later during enumeration.
        /// </summary>
        public static IReadOnlyCollection<IJobValidator> CreateValidators(JobValidatorCategory category,
            ValidationErrors validationErrors, bool verbose = false)
        {
            // None and All are skipped so that only single categories get a validator; an All
            // value would throw in CreateValidator. Aliases repeat a value, so each is taken once.
            return Enum.GetValues(typeof(JobValidatorCategory))
                .OfType<JobValidatorCategory>()
                .Distinct()
                .Where(c => c != JobValidatorCategory.None && c != JobValidatorCategory.All)
                .SelectMany(jobValidatorCategory =>
                    CreateMatchingValidators(category, jobValidatorCategory, validationErrors, verbose))
                .ToList();
        }

        /// <summary>
        /// Iterator that yields zero or one validator, so SelectMany can drop categories that were
        /// not requested.
        /// </summary>
        static IEnumerable<IJobValidator> CreateMatchingValidators(JobValidatorCategory category,
            JobValidatorCategory jobValidatorCategory, ValidationErrors validationErrors, bool verbose)
        {
            // The test requires every bit of the candidate to be set, so Geometry|Laser matches
            // Geometry and Laser but not Scanner.
            if ((category & jobValidatorCategory) == jobValidatorCategory)
            {
                yield return CreateValidator(jobValidatorCategory, validationErrors, verbose);
            }
        }

        /// <summary>
        /// Takes a single category. Any value without a case below, such as None, All or a combined
        /// mask, throws ArgumentOutOfRangeException.
        /// </summary>
        public static IJobValidator CreateValidator(JobValidatorCategory category, ValidationErrors validationErrors,
            bool verbose = false)
        {
            return category switch
            {
                JobValidatorCategory.Geometry => new GeometryValidator(validationErrors, verbose),
                JobValidatorCategory.Laser => new LaserValidator(validationErrors),
                JobValidatorCategory.Scanner => new ScannerValidator(validationErrors),
                JobValidatorCategory.Ramping => new RampingValidator(validationErrors),
                JobValidatorCategory.Wobble => new WobbleValidator(validationErrors),
                JobValidatorCategory.OpenPaths => new OpenPathValidator(validationErrors),
                JobValidatorCategory.Motf => new MotfValidator(validationErrors),
                _ => throw new ArgumentOutOfRangeException(nameof(category), category, null)
            };
        }
    }
}
