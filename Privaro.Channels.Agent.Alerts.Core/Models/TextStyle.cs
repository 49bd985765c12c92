/*
 * A plain property bag that describes one run of text: its string, font, size, attributes,
 * decorations, foreground and background colors, and alignment.
 */
using System;
using Xamarin.Forms;

namespace Privaro.Channels.Agent.Alerts.Core.Models
{
    public class TextStyle
    {
        /// <summary>
        /// This is a double with no bounds check, and it is 0 unless set.
        /// </summary>
        public Double FontSize { get; set; }
        public FontAttributes Attributes { get; set; }
        public TextDecorations Decorations { get; set; }
        public String Value { get; set; }
        public String Font { get; set; }
        public Color Color { get; set; }
        public Color Background { get; set; }
        public TextAlignment Align { get; set; }
    }
}
