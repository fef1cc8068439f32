/*
 * Supplies the plug-in's texts as static read-only properties, grouped in static classes across
 * two namespaces. The click & teach view model's log and status texts sit in Resources, its trace
 * texts in ViewModels.ClickAndTeach, and the labels and file-dialog texts in language.Resource.
 * Callers read each text by its property name. Every getter is an expression body with no setter
 * and no backing field, so a value is produced on each read and nothing can replace it at run
 * time.
 */
namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    /// <summary>The log and status texts of the click &amp; teach view model (no resource file for them in the first commit: each is empty).</summary>
    internal static class Resources
    {
        /// <summary>
        /// The numeric suffixes are part of the identifiers and are used as they stand. Two members
        /// may share a suffix and still be separate texts, as Code_Testing_Lower_right_348 and
        /// Code_Testing_range_min_348 are.
        /// </summary>
        internal static string Code_Testing_Ball_not_found_while_tiling_345 => string.Empty;
        internal static string Code_Testing_Center_left_347 => string.Empty;
        internal static string Code_Testing_CreateMarkableVectorGraphicForRectification_17784 => string.Empty;
        internal static string Code_Testing_Foreign_workspace_Required_lower_403 => string.Empty;
        internal static string Code_Testing_Lower_right_348 => string.Empty;
        internal static string Code_Testing_Upper_left_353 => string.Empty;
        internal static string Code_Testing_Upper_middle_341 => string.Empty;
        internal static string Code_Testing_Upper_right_344 => string.Empty;
        internal static string Code_Testing__AddVectorGraphicForCalibration__16142 => string.Empty;
        internal static string Code_Testing__AddVectorGraphicForCalibration__16243 => string.Empty;
        /// <summary>
        /// Some names carry doubled or tripled underscores. Callers must match them exactly,
        /// because each spelling is its own member.
        /// </summary>
        internal static string Code_Testing__AreWSCSufficient_ => string.Empty;
        internal static string Code_Testing___462 => string.Empty;
        internal static string Code_Testing__founded_with_370 => string.Empty;
        internal static string Code_Testing__fov_lines_328 => string.Empty;
        internal static string Code_Testing__fov_pos_332 => string.Empty;
        internal static string Code_Testing__markWorkspaceLimits_is_No_15238 => string.Empty;
        internal static string Code_Testing__references_330 => string.Empty;
        internal static string Code_Testing__upper_left___x____y___0___1___364 => string.Empty;
        internal static string Code_Testing_dots_333 => string.Empty;
        internal static string Code_Testing_found_with_368 => string.Empty;
        internal static string Code_Testing_pos_y_361 => string.Empty;
        internal static string Code_Testing_range_340 => string.Empty;
        internal static string Code_Testing_range_346 => string.Empty;
        internal static string Code_Testing_range_min_348 => string.Empty;
        internal static string Code_Testing_size_pixel_342 => string.Empty;
        /// <summary>
        /// The Codes_ prefix is separate from the Code_ prefix above, so a caller that picks the
        /// wrong prefix does not compile.
        /// </summary>
        internal static string Codes_Testing_Center_middle_355 => string.Empty;
        internal static string Codes_Testing_Center_right_350 => string.Empty;
        internal static string Codes_Testing_Lower_left_359 => string.Empty;
        internal static string Codes_Testing_Lower_middle_360 => string.Empty;
        internal static string Codes_Testing__340_17483 => string.Empty;
        internal static string Codes_Testing__label_0__position_1__363 => string.Empty;
        internal static string Codes_Testing__lower_left___x____y___0___1___367 => string.Empty;
        internal static string Codes_Testing__lower_right___x____y___0___1___949 => string.Empty;
        internal static string Codes_Testing__upper_right___x____y___0___1___370 => string.Empty;
        internal static string Codes_Testing_neg_y_358 => string.Empty;
        /// <summary>
        /// The InView_, Logs_ and Mat_ texts differ from the texts above only by prefix; they share
        /// the same class.
        /// </summary>
        internal static string InView_ClickAndTeach_GeeTee => string.Empty;
        internal static string InView_ClickAndTeach_Warning1 => string.Empty;
        internal static string InView_ClickAndTeach_Warning6 => string.Empty;
        internal static string Logs__Limits_326 => string.Empty;
        internal static string Logs__Rect_319 => string.Empty;
        internal static string Mat_txt_333 => string.Empty;

        /// <summary>
        /// This class is nested inside Resources, so callers reach these texts as
        /// Resources.Strings.Name.
        /// </summary>
        internal static class Strings
        {
            internal static string StringLiteral_Semikolon => string.Empty;
            internal static string StringLiteral_StateStarted => string.Empty;
            internal static string StringLiteral_TimeNeededInMs => string.Empty;
        }
    }

    /// <summary>The view models' trace texts (no resource file for them in the first commit: each is empty).</summary>
    internal static class ViewModels
    {
        /// <summary>
        /// ViewModels is a sibling of Resources, not a member of it, so these texts are reached as
        /// ViewModels.ClickAndTeach.Name.
        /// </summary>
        internal static class ClickAndTeach
        {
            internal static string CorrectioPressureEffect => string.Empty;
            internal static string PPressureEffect => string.Empty;
            internal static string PPressurePPressureEffect => string.Empty;
            internal static string PressurePPressureEffect => string.Empty;
            internal static string SetJobTemplatePPressureEffect => string.Empty;
        }
    }
}

namespace OBNELIN.Marker.ClickAndTeachPlugin.language
{
    /// <summary>The plug-in's labels and file-dialog texts (no resource file for them in the first commit: each is empty).</summary>
    internal static class Resource
    {
        /// <summary>
        /// This class is named Resource, in the singular, and lives in its own language namespace.
        /// It therefore does not clash with this namespace's Resources or with
        /// Properties.Resources. A file that imports both of those namespaces must still qualify
        /// Resources.
        /// </summary>
        internal static string ClickAndTeachAbortLabel => string.Empty;
        internal static string ClickAndTeachPenLabelPrefix => string.Empty;
        internal static string CorMm => string.Empty;
        internal static string CorPixel => string.Empty;
        internal static string File_Extension => string.Empty;
        internal static string GreyScale => string.Empty;
        internal static string Histogram => string.Empty;
        internal static string Jpg => string.Empty;
        internal static string MouseDiff => string.Empty;
        /// <summary>
        /// Png is separate from Properties.Resources.WorkspaceRenderedImageType; changing one does
        /// not change the other.
        /// </summary>
        internal static string Png => string.Empty;
        internal static string RGB => string.Empty;
    }
}
