namespace OBNELIN.Marker.GUI.Common.Properties {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class GUIResources {
        
        /// <summary>
        ///   Looks up a localized string similar to Processadjustment.
        /// </summary>
        public static string ProcessadjustmentTitle {
            get {
                return ResourceManager.GetString("ProcessadjustmentTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Process monitor.
        /// </summary>
        public static string Processmonitor {
            get {
                return ResourceManager.GetString("Processmonitor", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Process monitor.
        /// </summary>
        public static string ProcessmonitorTitle {
            get {
                return ResourceManager.GetString("ProcessmonitorTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Product.
        /// </summary>
        public static string Product {
            get {
                return ResourceManager.GetString("Product", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Progress.
        /// </summary>
        public static string Progress {
            get {
                return ResourceManager.GetString("Progress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Projection.
        /// </summary>
        public static string Projection {
            get {
                return ResourceManager.GetString("Projection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Projection step width in mm.
        /// </summary>
        public static string Projectionstepwidthmm {
            get {
                return ResourceManager.GetString("Projectionstepwidthmm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Project on 3d surface.
        /// </summary>
        public static string Projecton3dsurface {
            get {
                return ResourceManager.GetString("Projecton3dsurface", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Properties.
        /// </summary>
        public static string Properties {
            get {
                return ResourceManager.GetString("Properties", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Property in x axis.
        /// </summary>
        public static string PropertyInXAxis {
            get {
                return ResourceManager.GetString("PropertyInXAxis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Property in y axis.
        /// </summary>
        public static string PropertyInYAxis {
            get {
                return ResourceManager.GetString("PropertyInYAxis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Property name.
        /// </summary>
        public static string PropertyName {
            get {
                return ResourceManager.GetString("PropertyName", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Pulses.
        /// </summary>
        public static string Pulses {
            get {
                return ResourceManager.GetString("Pulses", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Pulse width.
        /// </summary>
        public static string PulseWidth {
            get {
                return ResourceManager.GetString("PulseWidth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pulsewidthµs.
        /// </summary>
        public static string Pulsewidthµs {
            get {
                return ResourceManager.GetString("Pulsewidthµs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PulseWidth.
        /// </summary>
        public static string PulseWidthAbbr {
            get {
                return ResourceManager.GetString("PulseWidthAbbr", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pulsewidthcanonlybesetinpenifpulsewidthdefinitioninlaserconfigurationissettomanual.
        /// </summary>
        public static string Pulsewidthcanonlybesetinpenifpulsewidthdefinitioninlaserconfigurationissettomanual {
            get {
                return ResourceManager.GetString("Pulsewidthcanonlybesetinpenifpulsewidthdefinitioninlaserconfigurationissettomanual", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PulseWidth (ms).
        /// </summary>
        public static string PulseWidthMs {
            get {
                return ResourceManager.GetString("PulseWidthMs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quadratic curves.
        /// </summary>
        public static string Quadraticcurves {
            get {
                return ResourceManager.GetString("Quadraticcurves", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quadratic curves by.
        /// </summary>
        public static string Quadraticcurvesby {
            get {
                return ResourceManager.GetString("Quadraticcurvesby", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quadratic curves by Allowedtolerance.
        /// </summary>
        public static string QuadraticcurvesTooltip {
            get {
                return ResourceManager.GetString("QuadraticcurvesTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quadratic curves by Allowedtolerancepercent.
        /// </summary>
        public static string QuadraticcurvesTooltip2 {
            get {
                return ResourceManager.GetString("QuadraticcurvesTooltip2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quadratic curves by Optimumtolerancepercent.
        /// </summary>
        public static string QuadraticcurvesTooltip3 {
            get {
                return ResourceManager.GetString("QuadraticcurvesTooltip3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quadratic curves by Optimumvalue.
        /// </summary>
        public static string QuadraticcurvesTooltip4 {
            get {
                return ResourceManager.GetString("QuadraticcurvesTooltip4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Qualitativepreviewnotevaluatingthemarkingspeed.
        /// </summary>
        public static string Qualitativepreviewnotevaluatingthemarkingspeed {
            get {
                return ResourceManager.GetString("Qualitativepreviewnotevaluatingthemarkingspeed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ?.
        /// </summary>
        public static string QuestionMark {
            get {
                return ResourceManager.GetString("QuestionMark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quiet zone.
        /// </summary>
        public static string Quietzone {
            get {
                return ResourceManager.GetString("Quietzone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Radius.
        /// </summary>
        public static string Radius {
            get {
                return ResourceManager.GetString("Radius", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Radiusofthecircleusedtoindicatestartofpathandsharpcorners.
        /// </summary>
        public static string Radiusofthecircleusedtoindicatestartofpathandsharpcorners {
            get {
                return ResourceManager.GetString("Radiusofthecircleusedtoindicatestartofpathandsharpcorners", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ramping.
        /// </summary>
        public static string Ramping {
            get {
                return ResourceManager.GetString("Ramping", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ramping end mode.
        /// </summary>
        public static string Rampingendmode {
            get {
                return ResourceManager.GetString("Rampingendmode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ramping mode.
        /// </summary>
        public static string RampingMode {
            get {
                return ResourceManager.GetString("RampingMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RampingMode.
        /// </summary>
        public static string RampingModeAbbr {
            get {
                return ResourceManager.GetString("RampingModeAbbr", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ramping Preview Tooltip.
        /// </summary>
        public static string RampingPreviewTooltip {
            get {
                return ResourceManager.GetString("RampingPreviewTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ramping start mode.
        /// </summary>
        public static string Rampingstartmode {
            get {
                return ResourceManager.GetString("Rampingstartmode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ramps the power at the end of the vector.
        /// </summary>
        public static string Rampsthepowerattheendofthevector {
            get {
                return ResourceManager.GetString("Rampsthepowerattheendofthevector", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ramps the power when the pen is set.
        /// </summary>
        public static string Rampsthepowerwhenthepenisset {
            get {
                return ResourceManager.GetString("Rampsthepowerwhenthepenisset", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sets how long the RDM's background calibration can take before it times out.
        /// </summary>
        public static string RDMBackgroundCalibrationTimeoutTooltip {
            get {
                return ResourceManager.GetString("RDMBackgroundCalibrationTimeoutTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RDM line profile.
        /// </summary>
        public static string RDMlineprofile {
            get {
                return ResourceManager.GetString("RDMlineprofile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The RDM line profiler is used to calibrate the RDM effect which eliminates 3D effects occurring on large filling areas.
        /// </summary>
        public static string RDMlineprofilerTooltip {
            get {
                return ResourceManager.GetString("RDMlineprofilerTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rearranged polylines.
        /// </summary>
        public static string Rearrangedpolylines {
            get {
                return ResourceManager.GetString("Rearrangedpolylines", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change the starting point of polylines so that all parts of the drawing are evenly reached.
        /// </summary>
        public static string RearrangedpolylinesTooltip {
            get {
                return ResourceManager.GetString("RearrangedpolylinesTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recent.
        /// </summary>
        public static string Recent {
            get {
                return ResourceManager.GetString("Recent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recentdocuments.
        /// </summary>
        public static string Recentdocuments {
            get {
                return ResourceManager.GetString("Recentdocuments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recursively.
        /// </summary>
        public static string Recursively {
            get {
                return ResourceManager.GetString("Recursively", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Redo.
        /// </summary>
        public static string Redo {
            get {
                return ResourceManager.GetString("Redo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reenteryournewpassword.
        /// </summary>
        public static string ReenterYourNewPassword {
            get {
                return ResourceManager.GetString("ReenterYourNewPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Refresh.
        /// </summary>
        public static string Refresh {
            get {
                return ResourceManager.GetString("Refresh", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Refreshbasepenset.
        /// </summary>
        public static string Refreshbasepenset {
            get {
                return ResourceManager.GetString("Refreshbasepenset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Refresh the list of users with connected machines.
        /// </summary>
        public static string RefreshLocalUsersTooltip {
            get {
                return ResourceManager.GetString("RefreshLocalUsersTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Refresh pen list.
        /// </summary>
        public static string RefreshPenList {
            get {
                return ResourceManager.GetString("RefreshPenList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Refreshtransformation.
        /// </summary>
        public static string Refreshtransformation {
            get {
                return ResourceManager.GetString("Refreshtransformation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reinitialize pen list.
        /// </summary>
        public static string ReinitializePenList {
            get {
                return ResourceManager.GetString("ReinitializePenList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Relative.
        /// </summary>
        public static string Relative {
            get {
                return ResourceManager.GetString("Relative", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Relativeoffset.
        /// </summary>
        public static string Relativeoffset {
            get {
                return ResourceManager.GetString("Relativeoffset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rememberchoice.
        /// </summary>
        public static string Rememberchoice {
            get {
                return ResourceManager.GetString("Rememberchoice", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Change how the remote interface is accessed (port, guest access, etc.).
        /// </summary>
        public static string RemoteInterfaceSettingsTooltip {
            get {
                return ResourceManager.GetString("RemoteInterfaceSettingsTooltip", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Remote Interface.
        /// </summary>
        public static string RemoteInterfaceTitle {
            get {
                return ResourceManager.GetString("RemoteInterfaceTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove.
        /// </summary>
        public static string Remove {
            get {
                return ResourceManager.GetString("Remove", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Removechange.
        /// </summary>
        public static string Removechange {
            get {
                return ResourceManager.GetString("Removechange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove default job.
        /// </summary>
        public static string RemoveDefaultJob {
            get {
                return ResourceManager.GetString("RemoveDefaultJob", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove device from being managed by the marker.
        /// </summary>
        public static string RemoveDeviceFromBeingManaged {
            get {
                return ResourceManager.GetString("RemoveDeviceFromBeingManaged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Removefilling.
        /// </summary>
        public static string Removefilling {
            get {
                return ResourceManager.GetString("Removefilling", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove guide line.
        /// </summary>
        public static string RemoveGuideLine {
            get {
                return ResourceManager.GetString("RemoveGuideLine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Removepointadjacentpointswillbeconnected.
        /// </summary>
        public static string Removepointadjacentpointswillbeconnected {
            get {
                return ResourceManager.GetString("Removepointadjacentpointswillbeconnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Removepointwithoutconnectingadjacentpoints.
        /// </summary>
        public static string Removepointwithoutconnectingadjacentpoints {
            get {
                return ResourceManager.GetString("Removepointwithoutconnectingadjacentpoints", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rename.
        /// </summary>
        public static string Rename {
            get {
                return ResourceManager.GetString("Rename", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Render viewport timeout.
        /// </summary>
        public static string RenderViewportTimeout {
            get {
                return ResourceManager.GetString("RenderViewportTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The maximum time the work area canvas viewport can take to stop processing incoming requests and render a new frame.
        /// </summary>
        public static string RenderViewportTimeoutTooltip {
            get {
                return ResourceManager.GetString("RenderViewportTimeoutTooltip", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Renumber.
        /// </summary>
        public static string Renumber {
            get {
                return ResourceManager.GetString("Renumber", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Repeat.
        /// </summary>
        public static string Repeat {
            get {
                return ResourceManager.GetString("Repeat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Repeatforallconflicts.
        /// </summary>
        public static string RepeatForAllConflicts {
            get {
                return ResourceManager.GetString("RepeatForAllConflicts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Repeattrigger.
        /// </summary>
        public static string Repeattrigger {
            get {
                return ResourceManager.GetString("Repeattrigger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Replace.
        /// </summary>
        public static string Replace {
            get {
                return ResourceManager.GetString("Replace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ReplaceCommandsByPaths.
        /// </summary>
        public static string ReplaceCommandsByPaths {
            get {
                return ResourceManager.GetString("ReplaceCommandsByPaths", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The option Replace commands by paths instructs driver to use paths instead of SG commands.By default path is used, but in certain cases (e.g two-path output when both paths have power equal to zero and therefore cannot be recognized and replaced by command) the command is used.
        /// </summary>
        public static string ReplaceCommandsByPathsTooltip {
            get {
                return ResourceManager.GetString("ReplaceCommandsByPathsTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Replaceonlynonoverwrittenvaluesinpenholder0inthetargetpensetwithcorrespondingvaluesfromtheclipboard.
        /// </summary>
        public static string Replaceonlynonoverwrittenvaluesinpenholder0inthetargetpensetwithcorrespondingvaluesfromtheclipboard {
            get {
                return ResourceManager.GetString("Replaceonlynonoverwrittenvaluesinpenholder0inthetargetpensetwithcorrespondingvaluesfromtheclipboard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Replacepenholder0inthetargetpenset.
        /// </summary>
        public static string Replacepenholder0inthetargetpenset {
            get {
                return ResourceManager.GetString("Replacepenholder0inthetargetpenset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Replacesarcsbyuptofourcubiccurves.
        /// </summary>
        public static string Replacesarcsbyuptofourcubiccurves {
            get {
                return ResourceManager.GetString("Replacesarcsbyuptofourcubiccurves", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reset.
        /// </summary>
        public static string Reset {
            get {
                return ResourceManager.GetString("Reset", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reset camera image size.
        /// </summary>
        public static string ResetCameraImageSizeTooltip {
            get {
                return ResourceManager.GetString("ResetCameraImageSizeTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reset columns.
        /// </summary>
        public static string ResetColumns {
            get {
                return ResourceManager.GetString("ResetColumns", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resetmapping.
        /// </summary>
        public static string Resetmapping {
            get {
                return ResourceManager.GetString("Resetmapping", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resetoffset.
        /// </summary>
        public static string Resetoffset {
            get {
                return ResourceManager.GetString("Resetoffset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resetpassword.
        /// </summary>
        public static string Resetpassword {
            get {
                return ResourceManager.GetString("Resetpassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resetpen.
        /// </summary>
        public static string Resetpen {
            get {
                return ResourceManager.GetString("Resetpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reset pen 0.
        /// </summary>
        public static string ResetPen0 {
            get {
                return ResourceManager.GetString("ResetPen0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reset pens.
        /// </summary>
        public static string ResetPens {
            get {
                return ResourceManager.GetString("ResetPens", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resetpowerscale.
        /// </summary>
        public static string Resetpowerscale {
            get {
                return ResourceManager.GetString("Resetpowerscale", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resetprocesstransformation.
        /// </summary>
        public static string Resetprocesstransformation {
            get {
                return ResourceManager.GetString("Resetprocesstransformation", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reset selected values.
        /// </summary>
        public static string ResetSelectedValues {
            get {
                return ResourceManager.GetString("ResetSelectedValues", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Resetsize.
        /// </summary>
        public static string Resetsize {
            get {
                return ResourceManager.GetString("Resetsize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resetspeedscale.
        /// </summary>
        public static string Resetspeedscale {
            get {
                return ResourceManager.GetString("Resetspeedscale", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resettemplate.
        /// </summary>
        public static string Resettemplate {
            get {
                return ResourceManager.GetString("Resettemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resetthecurrentlayout.
        /// </summary>
        public static string Resetthecurrentlayout {
            get {
                return ResourceManager.GetString("Resetthecurrentlayout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resettheoffset.
        /// </summary>
        public static string Resettheoffset {
            get {
                return ResourceManager.GetString("Resettheoffset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resettherotation.
        /// </summary>
        public static string Resettherotation {
            get {
                return ResourceManager.GetString("Resettherotation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resetthescale.
        /// </summary>
        public static string Resetthescale {
            get {
                return ResourceManager.GetString("Resetthescale", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resetthickness.
        /// </summary>
        public static string Resetthickness {
            get {
                return ResourceManager.GetString("Resetthickness", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resettodefault.
        /// </summary>
        public static string Resettodefault {
            get {
                return ResourceManager.GetString("Resettodefault", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resettopreset.
        /// </summary>
        public static string Resettopreset {
            get {
                return ResourceManager.GetString("Resettopreset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resettopresetconfirmation.
        /// </summary>
        public static string Resettopresetconfirmation {
            get {
                return ResourceManager.GetString("Resettopresetconfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resettransformation.
        /// </summary>
        public static string Resettransformation {
            get {
                return ResourceManager.GetString("Resettransformation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resettransformationcentertocenterofboundingbox.
        /// </summary>
        public static string Resettransformationcentertocenterofboundingbox {
            get {
                return ResourceManager.GetString("Resettransformationcentertocenterofboundingbox", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resetworkspace.
        /// </summary>
        public static string Resetworkspace {
            get {
                return ResourceManager.GetString("Resetworkspace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resolutiondpi.
        /// </summary>
        public static string Resolutiondpi {
            get {
                return ResourceManager.GetString("Resolutiondpi", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore session.
        /// </summary>
        public static string RestoreSession {
            get {
                return ResourceManager.GetString("RestoreSession", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore the last session on startup.
        /// </summary>
        public static string RestoreSessionTT {
            get {
                return ResourceManager.GetString("RestoreSessionTT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resultingamplitude.
        /// </summary>
        public static string ResultingAmplitude {
            get {
                return ResourceManager.GetString("ResultingAmplitude", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resultingtrajectoryspeed.
        /// </summary>
        public static string ResultingTrajectorySpeed {
            get {
                return ResourceManager.GetString("ResultingTrajectorySpeed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resume.
        /// </summary>
        public static string Resume {
            get {
                return ResourceManager.GetString("Resume", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Returnlicence.
        /// </summary>
        public static string Returnlicence {
            get {
                return ResourceManager.GetString("Returnlicence", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reverseorder.
        /// </summary>
        public static string Reverseorder {
            get {
                return ResourceManager.GetString("Reverseorder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RIAutostart.
        /// </summary>
        public static string RIAutostart {
            get {
                return ResourceManager.GetString("RIAutostart", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Rightclicktoselectthiscontrollerasdefault.
        /// </summary>
        public static string Rightclicktoselectthiscontrollerasdefault {
            get {
                return ResourceManager.GetString("Rightclicktoselectthiscontrollerasdefault", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Rightclicktoselectthispensetasdefault.
        /// </summary>
        public static string Rightclicktoselectthispensetasdefault {
            get {
                return ResourceManager.GetString("Rightclicktoselectthispensetasdefault", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Logging.
        /// </summary>
        public static string RILogging {
            get {
                return ResourceManager.GetString("RILogging", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set the logging level used for the remote interface.
        /// </summary>
        public static string RILoggingTooltip {
            get {
                return ResourceManager.GetString("RILoggingTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open remote interface.
        /// </summary>
        public static string RIOpen {
            get {
                return ResourceManager.GetString("RIOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Suppress application dialogs.
        /// </summary>
        public static string RISuppressApplicationDialogs {
            get {
                return ResourceManager.GetString("RISuppressApplicationDialogs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to If checked, illegal requests will return an error instead of a dialog window. This is useful for automated test environments where no dialog window can be dismissed. 
        ///Read more about ICCL return values.
        /// </summary>
        public static string RISuppressApplicationDialogsTooltip {
            get {
                return ResourceManager.GetString("RISuppressApplicationDialogsTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Role.
        /// </summary>
        public static string Role {
            get {
                return ResourceManager.GetString("Role", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Roles.
        /// </summary>
        public static string Roles {
            get {
                return ResourceManager.GetString("Roles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rotateclockwise.
        /// </summary>
        public static string Rotateclockwise {
            get {
                return ResourceManager.GetString("Rotateclockwise", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rotateclockwiseby90.
        /// </summary>
        public static string Rotateclockwiseby90 {
            get {
                return ResourceManager.GetString("Rotateclockwiseby90", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rotatecounterclockwise.
        /// </summary>
        public static string Rotatecounterclockwise {
            get {
                return ResourceManager.GetString("Rotatecounterclockwise", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rotatecounterclockwiseby90.
        /// </summary>
        public static string Rotatecounterclockwiseby90 {
            get {
                return ResourceManager.GetString("Rotatecounterclockwiseby90", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rotation.
        /// </summary>
        public static string Rotation {
            get {
                return ResourceManager.GetString("Rotation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rotationdelta.
        /// </summary>
        public static string Rotationdelta {
            get {
                return ResourceManager.GetString("Rotationdelta", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Roundness.
        /// </summary>
        public static string Roundness {
            get {
                return ResourceManager.GetString("Roundness", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Roundness scaling factor of produced ellipses as a percentage of the maximum amplitude for a filled ellipse on the 2d marker scanner with the current RDM line profile.
        /// </summary>
        public static string RoundnessTT {
            get {
                return ResourceManager.GetString("RoundnessTT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Run.
        /// </summary>
        public static string Run {
            get {
                return ResourceManager.GetString("Run", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to s.
        /// </summary>
        public static string S {
            get {
                return ResourceManager.GetString("S", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save.
        /// </summary>
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save as.
        /// </summary>
        public static string Saveas {
            get {
                return ResourceManager.GetString("Saveas", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Saveastemplate.
        /// </summary>
        public static string Saveastemplate {
            get {
                return ResourceManager.GetString("Saveastemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Savedeviceconfigurationfile.
        /// </summary>
        public static string Savedeviceconfigurationfile {
            get {
                return ResourceManager.GetString("Savedeviceconfigurationfile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Savefillingsastemplate.
        /// </summary>
        public static string Savefillingsastemplate {
            get {
                return ResourceManager.GetString("Savefillingsastemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save job.
        /// </summary>
        public static string Savejob {
            get {
                return ResourceManager.GetString("Savejob", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Savejobfile.
        /// </summary>
        public static string Savejobfile {
            get {
                return ResourceManager.GetString("Savejobfile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do you want to save the changes made in the job \&apos;{0}\&apos; before closing?.
        /// </summary>
        public static string Savejobholder0beforeclosing {
            get {
                return ResourceManager.GetString("Savejobholder0beforeclosing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Savelayoutfile.
        /// </summary>
        public static string Savelayoutfile {
            get {
                return ResourceManager.GetString("Savelayoutfile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Saves the current live image.
        /// </summary>
        public static string SaveLiveImageTooltip {
            get {
                return ResourceManager.GetString("SaveLiveImageTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Savemapping.
        /// </summary>
        public static string Savemapping {
            get {
                return ResourceManager.GetString("Savemapping", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Save Settings.
        /// </summary>
        public static string SaveSettings {
            get {
                return ResourceManager.GetString("SaveSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Saves the current marker configuration to a portable file.
        /// </summary>
        public static string SavestandaloneconfigTooltip {
            get {
                return ResourceManager.GetString("SavestandaloneconfigTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Savesthestandaloneconfigurationunderadifferentnameincludingthefilepathsofthejobsnottheircontent.
        /// </summary>
        public static string Savesthestandaloneconfigurationunderadifferentnameincludingthefilepathsofthejobsnottheircontent {
            get {
                return ResourceManager.GetString("Savesthestandaloneconfigurationunderadifferentnameincludingthefilepathsofthejobsnottheircontent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Savetemplate.
        /// </summary>
        public static string Savetemplate {
            get {
                return ResourceManager.GetString("Savetemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Saves tiled image.
        /// </summary>
        public static string SaveTiledImageTooltip {
            get {
                return ResourceManager.GetString("SaveTiledImageTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save timeout.
        /// </summary>
        public static string SaveTimeout {
            get {
                return ResourceManager.GetString("SaveTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The maximum time the work areas are given to perform the Save functionality without any feedback from the UI thread.
        /// </summary>
        public static string SaveTimeoutTooltip {
            get {
                return ResourceManager.GetString("SaveTimeoutTooltip", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Save Without Sending Config?.
        /// </summary>
        public static string SaveWithoutSendingConfig {
            get {
                return ResourceManager.GetString("SaveWithoutSendingConfig", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do you want to save without sending the config file to the MM.
        ///This might result in inconsistent marking behaviour..
        /// </summary>
        public static string SaveWithoutSendingConfigText {
            get {
                return ResourceManager.GetString("SaveWithoutSendingConfigText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scale.
        /// </summary>
        public static string Scale {
            get {
                return ResourceManager.GetString("Scale", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scalefactor.
        /// </summary>
        public static string Scalefactor {
            get {
                return ResourceManager.GetString("Scalefactor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scalefactorinsetfilling.
        /// </summary>
        public static string ScaleFactorInsetFilling {
            get {
                return ResourceManager.GetString("ScaleFactorInsetFilling", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scale the working area by Minus 10 percent along X axis.
        /// </summary>
        public static string ScaleMinusXTT {
            get {
                return ResourceManager.GetString("ScaleMinusXTT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scale the working area by Minus 10 percent along Y axis.
        /// </summary>
        public static string ScaleMinusYTT {
            get {
                return ResourceManager.GetString("ScaleMinusYTT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scale the working area by 10 percent along X axis.
        /// </summary>
        public static string ScaleXTT {
            get {
                return ResourceManager.GetString("ScaleXTT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scale the working area by 10 percent along Y axis.
        /// </summary>
        public static string ScaleYTT {
            get {
                return ResourceManager.GetString("ScaleYTT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scancontroller.
        /// </summary>
        public static string Scancontroller {
            get {
                return ResourceManager.GetString("Scancontroller", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scancontrollers.
        /// </summary>
        public static string Scancontrollers {
            get {
                return ResourceManager.GetString("Scancontrollers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Found scan controllers:.
        /// </summary>
        public static string ScancontrollersHeader {
            get {
                return ResourceManager.GetString("ScancontrollersHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scan lines.
        /// </summary>
        public static string Scanlines {
            get {
                return ResourceManager.GetString("Scanlines", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scanlinesusedbybitmaps.
        /// </summary>
        public static string Scanlinesusedbybitmaps {
            get {
                return ResourceManager.GetString("Scanlinesusedbybitmaps", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disable the \&quot;Scanner alarm\&quot; error if you intend to ignore it, use it or it&apos;s irrelevant to your use case..
        /// </summary>
        public static string ScannerAlarmWarning {
            get {
                return ResourceManager.GetString("ScannerAlarmWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scope.
        /// </summary>
        public static string Scope {
            get {
                return ResourceManager.GetString("Scope", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secondary.
        /// </summary>
        public static string Secondary {
            get {
                return ResourceManager.GetString("Secondary", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SecondaryEndSegments.
        /// </summary>
        public static string SecondaryEndSegments {
            get {
                return ResourceManager.GetString("SecondaryEndSegments", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SecondaryEndSegments.
        /// </summary>
        public static string SecondaryEndSegmentsAbbr {
            get {
                return ResourceManager.GetString("SecondaryEndSegmentsAbbr", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Secondarypower.
        /// </summary>
        public static string SecondaryPower {
            get {
                return ResourceManager.GetString("SecondaryPower", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SecondaryStartSegments.
        /// </summary>
        public static string SecondaryStartSegments {
            get {
                return ResourceManager.GetString("SecondaryStartSegments", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SecondaryStartSegments.
        /// </summary>
        public static string SecondaryStartSegmentsAbbr {
            get {
                return ResourceManager.GetString("SecondaryStartSegmentsAbbr", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Segment boundaries.
        /// </summary>
        public static string SegmentBoundaries {
            get {
                return ResourceManager.GetString("SegmentBoundaries", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Select.
        /// </summary>
        public static string Select {
            get {
                return ResourceManager.GetString("Select", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selectall.
        /// </summary>
        public static string Selectall {
            get {
                return ResourceManager.GetString("Selectall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selectbitmap.
        /// </summary>
        public static string Selectbitmap {
            get {
                return ResourceManager.GetString("Selectbitmap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select default job.
        /// </summary>
        public static string SelectDefaultJob {
            get {
                return ResourceManager.GetString("SelectDefaultJob", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selectdeviceconfigurationfile.
        /// </summary>
        public static string Selectdeviceconfigurationfile {
            get {
                return ResourceManager.GetString("Selectdeviceconfigurationfile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected.
        /// </summary>
        public static string Selected {
            get {
                return ResourceManager.GetString("Selected", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SelectedColumns.
        /// </summary>
        public static string SelectedColumns {
            get {
                return ResourceManager.GetString("SelectedColumns", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Selectedpointswithlines.
        /// </summary>
        public static string Selectedpointswithlines {
            get {
                return ResourceManager.GetString("Selectedpointswithlines", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Displays only the selected points of the selected vector objects.
        /// </summary>
        public static string SelectedpointswithlinesTooltip {
            get {
                return ResourceManager.GetString("SelectedpointswithlinesTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selection.
        /// </summary>
        public static string Selection {
            get {
                return ResourceManager.GetString("Selection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selectjobfile.
        /// </summary>
        public static string Selectjobfile {
            get {
                return ResourceManager.GetString("Selectjobfile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selectjobstomark.
        /// </summary>
        public static string Selectjobstomark {
            get {
                return ResourceManager.GetString("Selectjobstomark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select job template from the template list {0} .
        /// </summary>
        public static string SelectJobTemplate {
            get {
                return ResourceManager.GetString("SelectJobTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selectlayoutfile.
        /// </summary>
        public static string Selectlayoutfile {
            get {
                return ResourceManager.GetString("Selectlayoutfile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select a license container.
        /// </summary>
        public static string Selectlicencecontainer {
            get {
                return ResourceManager.GetString("Selectlicencecontainer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select the nearest corner.
        /// </summary>
        public static string Selectnextpoint {
            get {
                return ResourceManager.GetString("Selectnextpoint", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SelectPen.
        /// </summary>
        public static string SelectPen {
            get {
                return ResourceManager.GetString("SelectPen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select the nearest corner.
        /// </summary>
        public static string Selectpreviouspoint {
            get {
                return ResourceManager.GetString("Selectpreviouspoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Semicolonseparatedvaluesofcoordinateseachcoordinateisseparatedbyspace.
        /// </summary>
        public static string SemicolonSeparatedValuesOfCoordinatesEachCoordinateIsSeparatedBySpace {
            get {
                return ResourceManager.GetString("SemicolonSeparatedValuesOfCoordinatesEachCoordinateIsSeparatedBySpace", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sendsupportemail.
        /// </summary>
        public static string SendSupportEmail {
            get {
                return ResourceManager.GetString("SendSupportEmail", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SerialController.
        /// </summary>
        public static string SerialController {
            get {
                return ResourceManager.GetString("SerialController", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Serialcontrollers.
        /// </summary>
        public static string Serialcontrollers {
            get {
                return ResourceManager.GetString("Serialcontrollers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Serialnumber.
        /// </summary>
        public static string Serialnumber {
            get {
                return ResourceManager.GetString("Serialnumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setasdefault.
        /// </summary>
        public static string Setasdefault {
            get {
                return ResourceManager.GetString("Setasdefault", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setasdefaultpennumber.
        /// </summary>
        public static string Setasdefaultpennumber {
            get {
                return ResourceManager.GetString("Setasdefaultpennumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set as path start.
        /// </summary>
        public static string SetAsPathStart {
            get {
                return ResourceManager.GetString("SetAsPathStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set the marking start position of the selected vector object to the currently selected point. This option is only applicable to maps (closed polylines)..
        /// </summary>
        public static string SetAsPathStartTooltip {
            get {
                return ResourceManager.GetString("SetAsPathStartTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set default job.
        /// </summary>
        public static string SetDefaultJob {
            get {
                return ResourceManager.GetString("SetDefaultJob", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set preview parameters timeout.
        /// </summary>
        public static string SetPreviewParametersTimeout {
            get {
                return ResourceManager.GetString("SetPreviewParametersTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The maximum time the work areas and other projects of this product is given to perform the set preview parameters functionality without any feedback from the UI thread.
        /// </summary>
        public static string SetPreviewParametersTimeoutTooltip {
            get {
                return ResourceManager.GetString("SetPreviewParametersTimeoutTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setsthelaserpower.
        /// </summary>
        public static string Setsthelaserpower {
            get {
                return ResourceManager.GetString("Setsthelaserpower", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setsthelasersfrequency.
        /// </summary>
        public static string Setsthelasersfrequency {
            get {
                return ResourceManager.GetString("Setsthelasersfrequency", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setsthelaserspowerfrom0to100percent.
        /// </summary>
        public static string Setsthelaserspowerfrom0to100percent {
            get {
                return ResourceManager.GetString("Setsthelaserspowerfrom0to100percent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setsthelaserspulsewidth.
        /// </summary>
        public static string Setsthelaserspulsewidth {
            get {
                return ResourceManager.GetString("Setsthelaserspulsewidth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setsthelaserssimmerpower.
        /// </summary>
        public static string Setsthelaserssimmerpower {
            get {
                return ResourceManager.GetString("Setsthelaserssimmerpower", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setsthelaserswaveformindex.
        /// </summary>
        public static string Setsthelaserswaveformindex {
            get {
                return ResourceManager.GetString("Setsthelaserswaveformindex", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Settings.
        /// </summary>
        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Settingselliptic.
        /// </summary>
        public static string Settingselliptic {
            get {
                return ResourceManager.GetString("Settingselliptic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Settingsexported.
        /// </summary>
        public static string Settingsexported {
            get {
                return ResourceManager.GetString("Settingsexported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Settingsimported.
        /// </summary>
        public static string Settingsimported {
            get {
                return ResourceManager.GetString("Settingsimported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Settransformation.
        /// </summary>
        public static string Settransformation {
            get {
                return ResourceManager.GetString("Settransformation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setup.
        /// </summary>
        public static string Setup {
            get {
                return ResourceManager.GetString("Setup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setuptime(ms).
        /// </summary>
        public static string SetupTimeMs {
            get {
                return ResourceManager.GetString("SetupTimeMs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setzcoordinatestozero.
        /// </summary>
        public static string Setzcoordinatestozero {
            get {
                return ResourceManager.GetString("Setzcoordinatestozero", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setzcoordinatestozeroorremovecurrentplanetilt.
        /// </summary>
        public static string SetzcoordinatestozeroTooltip {
            get {
                return ResourceManager.GetString("SetzcoordinatestozeroTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sharpcornerlimit.
        /// </summary>
        public static string Sharpcornerlimit {
            get {
                return ResourceManager.GetString("Sharpcornerlimit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sharpcorners.
        /// </summary>
        public static string Sharpcorners {
            get {
                return ResourceManager.GetString("Sharpcorners", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shortest.
        /// </summary>
        public static string Shortest {
            get {
                return ResourceManager.GetString("Shortest", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Short.
        /// </summary>
        public static string ShortHeader {
            get {
                return ResourceManager.GetString("ShortHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Shouldmark.
        /// </summary>
        public static string Shouldmark {
            get {
                return ResourceManager.GetString("Shouldmark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show.
        /// </summary>
        public static string Show {
            get {
                return ResourceManager.GetString("Show", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Showactualcoordinates.
        /// </summary>
        public static string Showactualcoordinates {
            get {
                return ResourceManager.GetString("Showactualcoordinates", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ShowAll.
        /// </summary>
        public static string ShowAll {
            get {
                return ResourceManager.GetString("ShowAll", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Show All/ Hide.
        /// </summary>
        public static string ShowHide {
            get {
                return ResourceManager.GetString("ShowHide", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Showmessageonjobloaded.
        /// </summary>
        public static string Showmessageonjobloaded {
            get {
                return ResourceManager.GetString("Showmessageonjobloaded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Showmessageonjobloaded.
        /// </summary>
        public static string ShowmessageonjobloadedTooltip {
            get {
                return ResourceManager.GetString("ShowmessageonjobloadedTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shownchannel.
        /// </summary>
        public static string ShownChannel {
            get {
                return ResourceManager.GetString("ShownChannel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show ruler.
        /// </summary>
        public static string ShowRuler {
            get {
                return ResourceManager.GetString("ShowRuler", resourceCulture);
            }
        }
    }
}
