namespace OBNELIN.Marker.GUI.Renderer2D
{
    /// <summary>
    /// The texts of the job editor that are formatted at run time, in the current UI language.
    /// </summary>
    public class Renderer2DLanguageService
    {
        public static Renderer2DLanguageService Instance { get; } = new Renderer2DLanguageService();

        /// <summary>Caption of the action that sets a value on the {0} selected items.</summary>
        public string SetCustomJobElementValueConfirmAction => Properties.Resources.SetCustomJobElementValueConfirmAction;
    }
}
