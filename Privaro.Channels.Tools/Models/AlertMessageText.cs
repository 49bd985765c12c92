namespace Privaro.Channels.Tools.Models
{
    public class AlertMessageText
    {
        public string Value { get; set; }
        public AlertMessageTextStyle Style { get; set; }
    }
}
