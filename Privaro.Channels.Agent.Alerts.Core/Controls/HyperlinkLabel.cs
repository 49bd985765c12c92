/*
 * A Label subclass that draws its text underlined and blue, and carries a Uri string as a bindable
 * property.
 */
using Xamarin.Forms;

namespace Privaro.Channels.Agent.Alerts.Core.Controls
{
    public class HyperlinkLabel : Label
    {
        /// <summary>
        /// The default is null, so Uri stays null until it is set or bound.
        /// </summary>
        public static readonly BindableProperty UriProperty = BindableProperty.Create(propertyName: "Uri", returnType: typeof(string), declaringType: typeof(HyperlinkLabel), defaultValue: default(string));

        public string Uri
        {
            get
            {
                return (string)GetValue(UriProperty);
            }
            set
            {
                SetValue(UriProperty, value);
            }
        }

        public HyperlinkLabel()
        {
            // These are set in the constructor, so any later setter or style can override them.
            TextDecorations = TextDecorations.Underline;
            TextColor = Color.Blue;
        }
    }
}
