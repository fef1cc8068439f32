using System.IO;
using System.Linq;
using HtmlAgilityPack;

namespace OBNELIN.DeviceUpdater.SPICE3.Lib
{
    /// <summary>
    /// The values read from the card's status page; each is the table cell that follows the
    /// cell holding its name.
    /// </summary>
    public class WebFields
    {
        public bool IsHtmlParsed { get; private set; }

        public string Spice3FirmwareVersion { get; private set; }

        public void ParseStatusHtml(Stream html)
        {
            var doc = new HtmlDocument();
            doc.Load(html);
            Spice3FirmwareVersion = ValueOf(doc, "SP-ICE 3 firmware version");
            IsHtmlParsed = true;
        }

        private static string ValueOf(HtmlDocument doc, string name)
        {
            var cell = doc.DocumentNode.SelectNodes("//td")?.FirstOrDefault(td => td.InnerText.Trim() == name);
            var value = cell?.ParentNode.ChildNodes.Where(n => n.Name == "td").SkipWhile(td => td != cell).Skip(1).FirstOrDefault();
            return value == null ? null : HtmlEntity.DeEntitize(value.InnerText).Trim();
        }
    }
}
