using Xamarin.Forms;

namespace Privaro.Channels.Agent.Alerts.Core.Controls
{
    /// <summary>
    /// Label with link defaults; the text builder overwrites colour and decoration from the
    /// resolved style.
    /// </summary>
    public class HyperlinkLabel : Label
    {
        /// <summary>
        /// The bindable property is registered under the name "Uri" while the field is called
        /// UrlProperty; bindings must use "Uri".
        /// </summary>
        public static readonly BindableProperty UrlProperty = BindableProperty.Create(propertyName: "Uri", returnType: typeof(string), declaringType: typeof(HyperlinkLabel), defaultValue: default(string));

        public string Uri
        {
            get
            {
                return (string)GetValue(UrlProperty);
            }
            set
            {
                SetValue(UrlProperty, value);
            }
        }

        /// <summary>
        /// Defaults apply only until a style is set explicitly.
        /// </summary>
        public HyperlinkLabel()
        {
            TextDecorations = TextDecorations.Underline;
            TextColor = Color.Blue;
        }
    }
}
