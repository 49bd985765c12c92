using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using Privaro.Channels.Agent.Alerts.Core.Controls;
using Privaro.Channels.Agent.Alerts.Core.Models;
using Privaro.Channels.Tools.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Privaro.Channels.Agent.Alerts.Core
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        public const string RESOURCES_PATH = "Privaro.Channels.Agent.Alerts.Core.Resources.";
        public const string DEFAULT_COLOR = "#495057";
        public const string DEFAULT_HYPERLINK_COLOR = "#0000ff";
        public const string DEFAULT_FONT_FAMILY = "Arial";
        public const string DEFAULT_BACKGROUND_COLOR = "#00ffffff";
        public const Int32 DEFAULT_FONT_SIZE = 12;
        public const double HEADER_HEIGHT = 60;
        public const double FOOTER_HEIGHT = 20;

        public static Logger Logger
        {
            get
            {
                return LogManager.GetCurrentClassLogger();
            }
        }

        /// <summary>
        /// Builds the whole alert up front: header and footer share the alert's border colour, then
        /// either the text paragraphs or the picture is shown, never both.
        /// </summary>
        public MainPage(AlertMessage alert, Boolean canClose = false)
        {
            InitializeComponent();

            CloseButton.IsVisible = canClose;
            CloseButton.ImageSource = ImageSource.FromResource(RESOURCES_PATH + "close-white.png");
            Logo.Source = SetLogo(alert.Logo);
            Header.BackgroundColor = ColorConverters.FromHex(alert.BorderColor);
            Header.HeightRequest = HEADER_HEIGHT;
            Footer.BackgroundColor = ColorConverters.FromHex(alert.BorderColor);
            Footer.HeightRequest = FOOTER_HEIGHT;

            // A non-empty Image wins; Texts are then ignored entirely.
            if (String.IsNullOrEmpty(alert.Image))
            {
                TextContainer.IsVisible = true;
                GenerateText(alert.Texts);
            }
            else
            {
                DisplayImage(alert.Image);
            }
        }

        void OnButtonClicked(object sender, EventArgs e)
        {
            Close();
        }

        void Close()
        {
            // Silently does nothing when no platform implementation is registered.
            DependencyService.Get<ICloseApplication>()?.CloseApplication();
        }

        void OpenUri(string uri)
        {
            // Blank or whitespace-only links are ignored, so tapping them neither opens anything
            // nor closes the alert.
            if (!String.IsNullOrEmpty(uri?.Trim()))
            {
                DependencyService.Get<IOpenUri>().Open(uri);
                Close();
            }
        }

        /// <summary>
        /// Groups consecutive plain texts into one Label of spans until a paragraph break; each
        /// link becomes its own HyperlinkLabel and forces a new paragraph after it. A null list
        /// yields an empty page.
        /// </summary>
        void GenerateText(List<AlertMessageText> texts)
        {
            Logger.Info("Generating alert text");

            FormattedString paragraph = null;
            Label label = null;
            HyperlinkLabel link = null;
            Boolean newParagraph = true;

            texts?.ForEach(text =>
            {
                if (newParagraph)
                {
                    label = new Label();
                    paragraph = new FormattedString();
                    newParagraph = false;
                }

                if (!string.IsNullOrEmpty(text.Style?.Link?.Trim()))
                {
                    link = GetHyperlink(text);
                    ContentLayout.Children.Add(link);
                    newParagraph = true;
                }
                else
                {
                    var basicText = new Span();
                    StyleElement(basicText, label, text);
                    paragraph.Spans.Add(basicText);

                    // A paragraph ends on a NewLine style flag, a value ending in
                    // Environment.NewLine, or the last item. Plain text trailing after the last
                    // link is never flushed unless one of these holds.
                    if (text.Style != null && text.Style.NewLine || text.Value.EndsWith(Environment.NewLine) || texts.Last() == text)
                    {
                        // A link just before this paragraph takes on the paragraph's alignment, so
                        // a link inside centred text stays centred.
                        if (link != null)
                        {
                            link.HorizontalTextAlignment = label.HorizontalTextAlignment;
                            link = null;
                        }

                        label.FormattedText = paragraph;
                        ContentLayout.Children.Add(label);
                        newParagraph = true;
                    }
                }
            });

            Logger.Info("Alert text generated");
        }

        /// <summary>
        /// Alignment goes on the parent Label because a Span cannot align itself; only non-Start
        /// values are copied, so the first centre or right wins unless overridden later.
        /// </summary>
        void StyleElement(Span span, Label parent, AlertMessageText text)
        {
            var style = GetStyle(text);

            if (style != null)
            {
                SetStyle(span, style);
            }

            // GetStyle always returns an instance, so style is never null here.
            if (style.Align != TextAlignment.Start)
            {
                parent.HorizontalTextAlignment = style.Align;
            }
        }

        void StyleElement(HyperlinkLabel label, AlertMessageText text)
        {
            var style = GetStyle(text, DEFAULT_COLOR);
            SetStyle(label, style);
        }

        /// <summary>
        /// Missing style fields fall back to the defaults; the background defaults to fully
        /// transparent.
        /// </summary>
        TextStyle GetStyle(AlertMessageText text, string defaultColor = DEFAULT_COLOR) => new TextStyle
        {
            Attributes = GetFontAttributes(text.Style?.Bold, text.Style?.Italic),
            Decorations = GetTextDecorations(text.Style?.Underline, text.Style?.Strike),
            Font = text.Style?.Font ?? DEFAULT_FONT_FAMILY,
            FontSize = GetFontSize(text.Style?.Size),
            Value = text.Value,
            Color = Color.FromHex(text.Style?.Color ?? defaultColor),
            Background = Color.FromHex(text.Style?.Background ?? DEFAULT_BACKGROUND_COLOR),
            Align = GetTextAlignment(text.Style?.Align)
        };

        FontAttributes GetFontAttributes(Boolean? bold, Boolean? italic)
        {
            var style = FontAttributes.None;

            if (bold == true && italic == true)
            {
                style = FontAttributes.Italic | FontAttributes.Bold;
            }
            else
            {
                if (bold == true)
                {
                    style = FontAttributes.Bold;
                }
                else if (italic == true)
                {
                    style = FontAttributes.Italic;
                }
            }

            return style;
        }

        TextDecorations GetTextDecorations(Boolean? underline, Boolean? strike)
        {
            var style = TextDecorations.None;

            if (underline == true && strike == true)
            {
                style = TextDecorations.Strikethrough | TextDecorations.Underline;
            }
            else
            {
                if (underline == true)
                {
                    style = TextDecorations.Underline;
                }
                else if (strike == true)
                {
                    style = TextDecorations.Strikethrough;
                }
            }

            return style;
        }

        /// <summary>
        /// Matching is case-insensitive; unknown or null values give Start, the same as "left".
        /// </summary>
        TextAlignment GetTextAlignment(String align)
        {
            TextAlignment textAlignment = TextAlignment.Start;

            switch (align?.ToLowerInvariant())
            {
                case "center":
                    textAlignment = TextAlignment.Center;
                    break;
                case "left":
                    textAlignment = TextAlignment.Start;
                    break;
                case "right":
                    textAlignment = TextAlignment.End;
                    break;
            }

            return textAlignment;
        }

        Double GetFontSize(String size)
        {
            Double fontSize = DEFAULT_FONT_SIZE;

            if (!String.IsNullOrEmpty(size?.Trim()))
            {
                fontSize = Convert.ToDouble(size.Trim().Replace("px", ""));
            }

            return fontSize;
        }

        void SetStyle(Span span, TextStyle style)
        {
            span.TextColor = style.Color;
            span.BackgroundColor = style.Background;
            span.FontFamily = style.Font;
            span.FontSize = style.FontSize;
            span.FontAttributes = style.Attributes;
            span.TextDecorations = style.Decorations;
            span.Text = style.Value;
        }

        void SetStyle(HyperlinkLabel label, TextStyle style)
        {
            label.TextColor = style.Color;
            label.BackgroundColor = style.Background;
            label.FontFamily = style.Font;
            label.FontSize = style.FontSize;
            label.FontAttributes = style.Attributes;
            label.TextDecorations = style.Decorations;
            label.Text = style.Value;
            label.HorizontalTextAlignment = style.Align;
        }

        /// <summary>
        /// Mutates the caller's text: colour becomes the hyperlink default only when unset, and
        /// underline is forced on regardless of the supplied style.
        /// </summary>
        void SetDefaultHyperlinkStyle(AlertMessageText text)
        {
            var style = text.Style ?? new AlertMessageTextStyle();
            style.Color = style.Color ?? DEFAULT_HYPERLINK_COLOR;
            style.Underline = true;
            text.Style = style;
        }

        HyperlinkLabel GetHyperlink(AlertMessageText text)
        {
            var hyperlink = new HyperlinkLabel();
            var tapGestureRecognizer = new TapGestureRecognizer();

            // Reads Style.Link at tap time, after SetDefaultHyperlinkStyle has made Style
            // non-null.
            tapGestureRecognizer.Tapped += (send, e) => OpenUri(text.Style.Link);

            hyperlink.GestureRecognizers.Add(tapGestureRecognizer);
            SetDefaultHyperlinkStyle(text);
            StyleElement(hyperlink, text);

            return hyperlink;
        }

        /// <summary>
        /// Any decode or sizing failure logs and closes the alert rather than showing an empty
        /// page.
        /// </summary>
        void DisplayImage(String base64Image)
        {
            try
            {
                Logger.Info("Displaying alert image");
                byte[] bytes = Convert.FromBase64String(base64Image);
                // Only the height from the platform helper is applied; the width comes from the
                // layout's fill.
                Models.Size size = DependencyService.Get<IFitToImage>()?.FitToImage(bytes);
                // The stream is created once and returned on every call of the factory, so a
                // second read starts at its end.
                var imagestream = new System.IO.MemoryStream(bytes);
                ConvertedImage.Source = ImageSource.FromStream(() => imagestream);

                if (size != null)
                {
                    ConvertedImage.HeightRequest = size.Height;
                }

                ImageContainer.IsVisible = true;
                Logger.Info("Alert image displayed");
            }
            catch (Exception ex)
            {
                Logger.Error("Unknown error while generating image : " + ex.Message);
                Close();
            }
        }

        /// <summary>
        /// A null logo falls back to the embedded logo.png; the factory makes a fresh stream per
        /// call.
        /// </summary>
        ImageSource SetLogo(Byte[] logo) => logo != null ? ImageSource.FromStream(() => new System.IO.MemoryStream(logo)) : ImageSource.FromResource(RESOURCES_PATH + "logo.png");
    }
}
