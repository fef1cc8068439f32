/*
 * Carries a message's text, extended text and title. Its category string is fixed in the
 * constructor from the enum name and an optional detail.
 */
using System;

namespace OBNELIN.Marker.GUI.Common
{
    public class ModalMessage
    {
        public enum MessageCategory
        {
            Application = 0,
            Warning,
            Error,
            License,
            Plugin,
            All,
            Information
        }

        /// <summary>
        /// Plugin with detail "X" gives "Plugin-X". A null or empty detail gives just "Plugin".
        /// </summary>
        public ModalMessage(MessageCategory cat, string detailCategory = null)
        {
            Category = cat.ToString();

            if (!string.IsNullOrEmpty(detailCategory))
                Category += "-" + detailCategory;
        }

        public string Message { get; set; }
        public string ExtendedMessage { get; set; }
        public string Title { get; set; }
        public string Category { get; }
        /// <summary>
        /// Drops CR and turns LF into a space, so "a\r\nb" becomes "a b". A null Message yields an
        /// empty string.
        /// </summary>
        public string SingleLineMessage => Message?.Replace("\r", "").Replace("\n", " ")?? string.Empty;
        /// <summary>
        /// Splits on every hyphen, so a detail that itself contains '-' yields more than two parts.
        /// </summary>
        public string[] Categories => Category?.Split('-')?? Array.Empty<string>();
    }
}
