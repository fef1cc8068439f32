using GlmSharp;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;
using System;
using System.Linq;
using System.Windows.Controls;

namespace OBNELIN.Marker.InternalPlugin.JobElements
{
    //*******************************************************************************************
    /// <summary>
    /// Provides a markable test pattern
    /// </summary>
    [PluginMetadata("Focus test pattern", "Test pattern to test for correct focus position")]
    public class MarkableFocusTestPattern : BaseMarkableCalibrationPattern3D
    {
        // *************************************************************************
        // members

        // member - TextPenNumber
        public int TextPenNumber { get; set; }

        // *************************************************************************
        #region  public MarkableFocusTestPattern()

        /// <summary>
        /// Constructor for a markable focus test pattern
        /// </summary>
        public MarkableFocusTestPattern()
            : base()
        {
        }

        #endregion

        // *************************************************************************
        #region  protected override void DoBuildContent()

        /// <summary>
        /// Builds the pattern content
        /// </summary>
        protected override void DoBuildContent()
        {
            // One focus line is drawn per z step, so the grid must be one cell in x and y. Any
            // other size is refused by throwing here.
            if (GridPoints.x != 1 || GridPoints.y != 1)
            {
                throw new InvalidOperationException("MarkableFocusTestPattern allows only a single pattern");
            }

            // set position
            double zpos = GridPoints.z > 1 ? NthZ * Height / (GridPoints.z - 1) :  Height / 2;

            // center segment
            int center = (GridPoints.z - 1) / 2;

            // The distance in steps from the centre step picks the long ticks. For example, with
            // GridPoints.z = 11 the centre is 5, so steps 0, 5 and 10 get ticks. With a single z
            // step, centre and NthZ are both 0, so that line gets a tick and the labels.
            int diffCenter = Math.Abs(NthZ - center);

            bool bigber = (diffCenter % 5) == 0;



            // Lines are spread over Height and centred on 0. For example, with Height 10000, z =
            // 11 and NthZ = 3, zpos is 3000 and yPos is -2000. With one z step, yPos is 0.
            double halfWidth = Width / 2;
            double yPos = -(Height / 2) + zpos;

           
            // mark a tick line on every fifth segment from the center
            if (bigber)
            {
                // The tick sits left of the focus line, from -halfWidth-2500 to -halfWidth-500,
                // which leaves a 500 gap. The pen assignment after it targets Layers.Last(), so it
                // must directly follow this AddLine.
                AddLine(new dvec2(-halfWidth - 2500, yPos), new dvec2(-halfWidth - 500, yPos), true);
                ((BaseVectorGraphicElement)VectorGraphicEngine.Layers.Last()).PenNumber = this.TextPenNumber;
            }

            // mark focus line
            AddLine(new dvec2(-halfWidth, yPos), new dvec2(halfWidth, yPos), bigber);
            // add text
            if (NthZ == center)
            {
                // The labels sit 3000 left of the focus line's start, at x = -halfWidth-3000. "0"
                // is at y = 0, "+" is 5000 above and "-" is 6000 below, all at font height 2000.
                double font_height = 2000;
                var textPosCenter = new dvec3(-halfWidth - 3000, 0, 0);
                VectorGraphicEngine.CreateText("+", new FontInformation { FamilyName = "1 Stroke Speed", FontHeight = font_height, Type = FontType.HERSHEY_CCPEN, Alignment = TextAlignment.TEXT_ALIGN_CENTER }, textPosCenter + new dvec3(0, 5000, 0), 0, GlmSharp.dvec2.Ones, null, true);
                VectorGraphicEngine.CreateText("0", new FontInformation { FamilyName = "1 Stroke Speed", FontHeight = font_height, Type = FontType.HERSHEY_CCPEN, Alignment = TextAlignment.TEXT_ALIGN_CENTER }, textPosCenter, 0, GlmSharp.dvec2.Ones, null, false);
                VectorGraphicEngine.CreateText("-", new FontInformation { FamilyName = "1 Stroke Speed", FontHeight = font_height, Type = FontType.HERSHEY_CCPEN, Alignment = TextAlignment.TEXT_ALIGN_CENTER }, textPosCenter + new dvec3(0, -6000, 0), 0, GlmSharp.dvec2.Ones, null, false);
                ((BaseVectorGraphicElement)VectorGraphicEngine.Layers.Last()).PenNumber = this.TextPenNumber;
            }

            
        }


        #endregion

        // *************************************************************************
        #region protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)

        /// <summary>
        /// Shows the UI to configure the job element.
        /// </summary>
        /// <param name="jobElementHolder">The job element holder from which to load the settings.</param>
        /// <param name="id">The unique id of the view.</param>
        /// <returns>The control that represents the view.</returns>
        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            // The job element reuses the generic group settings view. A new instance is built on
            // every call.
            return (new MarkableGroupSettingView());
        }

        #endregion

        // *************************************************************************
        #region protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)

        /// <summary>
        /// Be called in case of the user wants to save the settings.
        /// </summary>
        /// <param name="jobElementHolder">The job element holder in which the settings will be stored.</param>
        /// <param name="settingsView">The control, which was return from DoShowUI, that represents the view to get the
        /// settings from. Cannot be null.</param>
        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            
        }


        #endregion
    }

    //*******************************************************************************************
}
