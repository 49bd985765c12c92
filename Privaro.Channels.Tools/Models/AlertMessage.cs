using System.Collections.Generic;

namespace Privaro.Channels.Tools.Models
{
    /// <summary>
    /// An alert as the alert windows read it with XmlSerializer (root element AlertMessage).
    /// A null Logo means the built-in logo; a non-empty Image (base64) makes an image alert.
    /// </summary>
    public class AlertMessage
    {
        public byte[] Logo { get; set; }
        public int ClosingDelay { get; set; }
        public string Link { get; set; }
        public string Image { get; set; }
        public string BorderColor { get; set; }
        public List<AlertMessageText> Texts { get; set; }
    }
}
