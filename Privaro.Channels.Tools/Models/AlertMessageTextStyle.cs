namespace Privaro.Channels.Tools.Models
{
    /// <summary>
    /// Size is a CSS-like length such as "14px".
    /// </summary>
    public class AlertMessageTextStyle
    {
        public bool NewLine { get; set; }
        public string Align { get; set; }
        public string Link { get; set; }
        public string Size { get; set; }
        public bool Underline { get; set; }
        public bool Strike { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public string Color { get; set; }
        public string Background { get; set; }
        public string Font { get; set; }
    }
}
