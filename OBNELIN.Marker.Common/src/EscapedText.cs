namespace OBNELIN.Marker.Common
{
    /// <summary>
    /// Text that settings files store with escape sequences (such as \t or \n); the job
    /// serializer unescapes it on load.
    /// </summary>
    public class EscapedText
    {
        public EscapedText()
        {
        }

        public EscapedText(string text)
        {
            Text = text;
        }

        public string Text { get; set; }

        public override string ToString() => Text;
    }
}
