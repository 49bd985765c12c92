// Stand-in for a Xamarin.Forms renderer: draws a page as text, one line an element (type, name,
// text and spans, colours, font size, alignment, visibility), children indented below.
using System.Linq;
using System.Reflection;
using System.Text;
using Xamarin.Forms;

namespace XamarinForms.StandIn
{
    public static class TextRenderer
    {
        public static string Render(Page page)
        {
            var names = page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(field => typeof(Element).IsAssignableFrom(field.FieldType))
                .Select(field => (Field: field.Name, Element: field.GetValue(page) as Element))
                .Where(entry => entry.Element != null)
                .ToList();
            var text = new StringBuilder();
            Render(page, 0, text, element => names.FirstOrDefault(entry => ReferenceEquals(entry.Element, element)).Field);
            return text.ToString();
        }

        private static void Render(Element element, int depth, StringBuilder text, System.Func<Element, string> nameOf)
        {
            text.Append(new string(' ', depth * 2)).Append(element.GetType().Name);
            var name = nameOf(element);
            if (name != null)
            {
                text.Append(" #").Append(name);
            }

            if (element is VisualElement visual)
            {
                if (!visual.IsVisible)
                {
                    text.AppendLine(" (hidden)");
                    return;
                }
                if (visual.BackgroundColor != Color.Default)
                {
                    text.Append(" background=").Append(visual.BackgroundColor.ToHex());
                }
                if (visual.HeightRequest >= 0)
                {
                    text.Append(" height=").Append(visual.HeightRequest);
                }
            }

            switch (element)
            {
                case Label label:
                    if (label.HorizontalTextAlignment != TextAlignment.Start)
                    {
                        text.Append(" align=").Append(label.HorizontalTextAlignment);
                    }
                    if (label.FormattedText == null)
                    {
                        text.Append(' ').Append(Describe(label.Text, label.TextColor, label.FontSize, label.FontAttributes, label.TextDecorations));
                    }
                    text.AppendLine();
                    foreach (var span in label.FormattedText?.Spans ?? Enumerable.Empty<Span>())
                    {
                        text.Append(new string(' ', depth * 2 + 2)).Append("Span ")
                            .AppendLine(Describe(span.Text, span.TextColor, span.FontSize, span.FontAttributes, span.TextDecorations));
                    }
                    return;
                case Button button:
                    text.Append(" image=").Append(Describe(button.ImageSource));
                    break;
                case Image image:
                    text.Append(" source=").Append(Describe(image.Source));
                    break;
            }
            text.AppendLine();

            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                Render(child, depth + 1, text, nameOf);
            }
        }

        private static string Describe(string value, Color color, double size, FontAttributes attributes, TextDecorations decorations)
        {
            var description = $"\"{value}\" color={(color == Color.Default ? "default" : color.ToHex())} size={size}";
            if (attributes != FontAttributes.None)
            {
                description += " " + attributes;
            }
            if (decorations != TextDecorations.None)
            {
                description += " " + decorations;
            }
            return description;
        }

        private static string Describe(ImageSource source) => source switch
        {
            null => "none",
            StreamImageSource => "stream",
            FileImageSource file => file.File,
            UriImageSource uri => uri.Uri.ToString(),
            _ => source.GetType().Name
        };
    }
}
