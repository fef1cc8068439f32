/*
 * Returns HTML fragments as strings for callers to concatenate into page content; no method keeps
 * state between calls. Every argument is inserted as given, so any markup in titles, cells or text
 * renders as HTML. Tables start with a header row of class table-top. htmlPageOpenTextbox and
 * htmlPageCloseTextbox must be used as a pair around the boxed content.
 */
using System.Collections.Generic;
using System.Text;

namespace OBNELIN.SPICE3.Webinterface.Page
{
    class PageBuilder
    {
        /// <summary>
        /// Builds one title row and one cell with a read-only, scrollable textarea; only the
        /// closing table tag ends with a newline.
        /// </summary>
        public string htmlPageAppendTextArea(string title, string contents)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<table>");
            sb.Append("<tr class=\"table-top\">");
            sb.Append("<td>");
            sb.Append(title);
            sb.Append("</td>");
            sb.Append("</tr>");
            sb.Append("<tr>");
            sb.Append("<td>");
            sb.Append("<textarea readonly class=\"scrollable\">");
            sb.Append(contents);
            sb.Append("</textarea>");
            sb.Append("</td>");
            sb.Append("</tr>");
            sb.AppendLine("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Builds a single-column table with the title in the header and then one row per string;
        /// an empty list yields just the header.
        /// </summary>
        public string htmlPageAppendTable(string title, List<string> contents)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<table>");
            sb.AppendLine("<tr class=\"table-top\">");
            sb.Append("<td>");
            sb.Append(title);
            sb.AppendLine("</td>");
            sb.AppendLine("</tr>");

            foreach (string line in contents)
            {
                sb.AppendLine("<tr>");
                sb.Append("<td>");
                sb.Append(line);
                sb.AppendLine("</td>");
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// The header gets one cell per title. Each row puts element 0 in a cell of class name and
        /// the remaining elements in plain cells. Every row needs at least one element, or the
        /// index 0 access throws.
        /// </summary>
        public string htmlPageAppendTable(List<string> titles, List<List<string>> contents)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<table>");
            sb.AppendLine("<tr class=\"table-top\">");

            foreach (string title in titles)
            {
                sb.Append("<td>");
                sb.Append(title);
                sb.AppendLine("</td>");
            }

            sb.AppendLine("</tr>");

            foreach (List<string> entries in contents)
            {
                sb.AppendLine("<tr>");
                sb.Append("<td class=\"name\">");
                sb.Append(entries[0]);
                sb.AppendLine("</td>");

                // Starts at 1 because element 0 was already written; rows longer than the titles
                // list simply get extra cells.
                for (int i = 1; i < entries.Count; i++)
                {
                    sb.Append("<td>");
                    sb.Append(entries[i]);
                    sb.AppendLine("</td>");
                }

                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Each row here is a list of cell lists, as built by the app and network settings pages.
        /// The strings of element 0 sit side by side in a nested table inside the name cell. From
        /// each later list only element 0 is written, one cell per list.
        /// </summary>
        public string htmlPageAppendTable(List<string> titles, List<List<List<string>>> contents)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<table>");
            sb.AppendLine("<tr class=\"table-top\">");

            foreach (string title in titles)
            {
                sb.Append("<td>");
                sb.Append(title);
                sb.AppendLine("</td>");
            }

            sb.AppendLine("</tr>");

            foreach (List<List<string>> entries in contents)
            {
                sb.AppendLine("<tr>");
                sb.Append("<td class=\"name\">");
                sb.Append("<table id=\"invisibleTable\">");

                sb.Append("<tr>");
                for (int j = 0; j < entries[0].Count; j++)
                {
                    // Only the first nested cell gets the invisibleFixed id, so [checkbox, label]
                    // gives <td id="invisibleFixed">checkbox</td><td>label</td>.
                    sb.AppendFormat("<td{0}>", j == 0 ? " id=\"invisibleFixed\"" : "");
                    // the first item needs to have a minimum width.  When there are more boolean entries than string entries then the width will diminish.
                    sb.Append(entries[0][j]);
                    sb.Append("</td>");
                }
                sb.AppendLine("</tr></table></td>");

                // Strings past index 0 in these lists are ignored, and an empty list here throws.
                for (int i = 1; i < entries.Count; i++)
                {
                    sb.Append("<td>");
                    sb.Append(entries[i][0]);
                    sb.AppendLine("</td>");
                }

                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");
            return sb.ToString();
        }


        /// <summary>
        /// Wraps the text in a paragraph, with each tag and the text on its own line.
        /// </summary>
        public string htmlPageAppendText(string text)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<p>");
            sb.AppendLine(text);
            sb.AppendLine("</p>");
            return sb.ToString();
        }

        /// <summary>
        /// Only appends a newline to the text.
        /// </summary>
        public string htmlPageAppend(string text)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(text);
            return sb.ToString();
        }

        /// <summary>
        /// The heading level is the enum's numeric value, so a TitleSize member equal to 2 gives
        /// &lt;h2&gt;…&lt;/h2&gt;. The newline from AppendLine falls inside the heading.
        /// </summary>
        public string htmlPageAppendTitle(string title, TitleSize size)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<h{0}>", (int)size);
            sb.AppendLine(title);
            sb.AppendFormat("</h{0}>", (int)size);
            return sb.ToString();
        }

        /// <summary>
        /// Leaves three divs open (rbox, rboxcont and content); the empty rboxtop pair is closed
        /// right away.
        /// </summary>
        public string htmlPageOpenTextbox()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<div class=\"rbox\">");
            sb.AppendFormat("<div class=\"rboxtop\">");
            sb.AppendFormat("<div>");
            sb.AppendFormat("</div>");
            sb.AppendFormat("</div>");
            sb.AppendFormat("<div class=\"rboxcont\">");
            sb.AppendFormat("<div class=\"content\">");
            return sb.ToString();
        }

        /// <summary>
        /// Closes content and rboxcont, adds an empty rboxbot block, then closes rbox, matching
        /// htmlPageOpenTextbox.
        /// </summary>
        public string htmlPageCloseTextbox()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("</div>");
            sb.AppendFormat("</div>");
            sb.AppendFormat("<div class=\"rboxbot\">");
            sb.AppendFormat("<div>");
            sb.AppendFormat("</div>");
            sb.AppendFormat("</div>");
            sb.AppendFormat("</div>");
            return sb.ToString();
        }        
    }
}
