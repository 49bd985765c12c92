/*
 * Builds an alert page from an AlertMessage: header and footer bars in the alert's border color, a
 * logo, and either a base64 image or a run of styled text and tappable links. The closing delay in
 * delayCountdown is shared by CountdownTimer_Tick and OpenUri. While it is above zero, the close
 * button stays hidden and link taps do nothing. Each text piece goes through GetStyle, which fills
 * in defaults, and then SetStyle copies the values onto a Span or a HyperlinkLabel. Closing the
 * application, opening a URI and sizing an image are done by services fetched from
 * DependencyService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLog;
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
        /// <summary>
        /// GetCurrentClassLogger is called again on every access, because this is an
        /// expression-bodied property and not a stored field.
        /// </summary>
        public static Logger Logger => LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Prefix for embedded resource names; a file name such as "logo.png" is appended to it.
        /// </summary>
        public const string RESOURCES_PATH = "Privaro.Channels.Agent.Alerts.Core.Resources.";
        public const string DEFAULT_COLOR = "#495057";
        public const string DEFAULT_HYPERLINK_COLOR = "#0000ff";
        public const string DEFAULT_FONT_FAMILY = "Arial";
        /// <summary>
        /// Eight-digit hex is read by Color.FromHex as alpha first, so an alpha of 00 makes the
        /// default background transparent.
        /// </summary>
        public const string DEFAULT_BACKGROUND_COLOR = "#00ffffff";
        public const int DEFAULT_FONT_SIZE = 12;
        public const double HEADER_HEIGHT = 60;
        public const double FOOTER_HEIGHT = 20;

        /// <summary>
        /// Seconds still to wait before the alert can be closed or a link followed. It is
        /// decremented only by CountdownTimer_Tick.
        /// </summary>
        public int delayCountdown;
        private bool canClose;

        public MainPage(AlertMessage alert, bool canClose = false)
        {
            InitializeComponent();

            // A missing or unreadable alert file has already asked the application to close: the
            // page stays empty.
            if (alert == null)
            {
                return;
            }

            this.canClose = canClose;

            // A zero or negative delay skips the countdown display and shows the close button at
            // once, if closing is allowed.
            delayCountdown = alert.ClosingDelay;

            // Display the timer countdown.
            CloseButton.ImageSource = ImageSource.FromResource(RESOURCES_PATH + "check-white.png");
            if (delayCountdown > 0)
            {
                CloseButton.IsVisible = false;
                CountdownLabel.IsVisible = true;
                CountdownLabel.Text = delayCountdown.ToString();
                CountdownLabel.TextColor = Color.White;
                CountdownLabel.FontSize = 40;
            }
            else
            {
                // With no delay, canClose alone decides whether the user gets a button.
                CloseButton.IsVisible = canClose;
            }

            // Set the logo.
            Logo.Source = GetLogo(alert.Logo);

            // Set the header border.
            Header.BackgroundColor = ColorConverters.FromHex(alert.BorderColor);
            Header.HeightRequest = HEADER_HEIGHT;

            Footer.BackgroundColor = ColorConverters.FromHex(alert.BorderColor);
            Footer.HeightRequest = FOOTER_HEIGHT;

            // An image takes the place of the text: the two containers are never both made visible
            // here.
            if (string.IsNullOrEmpty(alert.Image))
            {
                TextContainer.IsVisible = true;
                GenerateText(alert.Texts);
            }
            else
            {
                DisplayImage(alert.Image);
            }
        }

        /// <summary>
        /// With a delay of 3, the constructor shows "3". The ticks then show 3, 2 and 1 as the
        /// count drops to 0, and the fourth tick hides the label. The label shows the value before
        /// each decrement, so the close button appears one tick after the count reaches zero.
        /// </summary>
        public void CountdownTimer_Tick(object sender, EventArgs e)
        {
            if (this.delayCountdown <= 0)
            {
                CountdownLabel.IsVisible = false;
                // The button comes back only if closing was allowed; otherwise the label simply
                // disappears.
                CloseButton.IsVisible = canClose;
            }
            else
            {
                this.CountdownLabel.Text = this.delayCountdown.ToString();
                this.delayCountdown--;
            }

        }

        void OnButtonClicked(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// If no ICloseApplication service is registered, the call is skipped and the page stays
        /// open.
        /// </summary>
        void Close()
        {
            ICloseApplication service = DependencyService.Get<ICloseApplication>();
            service?.CloseApplication();
        }

        void OpenUri(string uri)
        {
            // Link taps are ignored until the countdown has finished, the same gate that applies
            // to the close button.
            if (this.delayCountdown <= 0)
            {
                if (!string.IsNullOrEmpty(uri?.Trim()))
                {
                    IOpenUri service = DependencyService.Get<IOpenUri>();
                    service.Open(uri);
                    // Following a link also closes the alert.
                    Close();
                }
            }
        }

        /// <summary>
        /// Consecutive spans share one Label until a span asks for a new line, ends with a newline,
        /// or is the last item. A link ends the Label before it, is added at once as its own child
        /// and forces a fresh Label for the next text.
        /// </summary>
        void GenerateText(List<AlertMessageText> texts)
        {
            Logger.Info("Generating alert text");

            FormattedString paragraph = null;
            Label label = null;
            HyperlinkLabel link = null;
            bool newParagraph = true;
            // A null list produces no labels at all.
            texts?.ForEach(text =>
            {
                // A new Label and FormattedString are made only when the previous paragraph was
                // flushed to ContentLayout, or when this is the first item.
                if (newParagraph)
                {
                    label = new Label();
                    paragraph = new FormattedString();
                    newParagraph = false;
                }
                // Any non-blank Style.Link turns the item into a separate HyperlinkLabel instead
                // of a span.
                if (!string.IsNullOrEmpty(text.Style?.Link?.Trim()))
                {
                    // Text already in this paragraph is shown before its link.
                    if (paragraph.Spans.Count > 0)
                    {
                        label.FormattedText = paragraph;
                        ContentLayout.Children.Add(label);
                    }
                    link = GetHyperlink(text);
                    ContentLayout.Children.Add(link);
                    newParagraph = true;
                }
                else
                {
                    var span = new Span();
                    StyleElement(span, label, text);
                    paragraph.Spans.Add(span);
                    // A paragraph ends on an explicit NewLine flag, on a value ending in
                    // Environment.NewLine, or on the list's last element. The last-element test
                    // compares by reference through Equals.
                    if ((text.Style != null && text.Style.NewLine) || text.Value.EndsWith(Environment.NewLine) || texts.Last() == text)
                    {
                        // A link added just before this paragraph takes on the paragraph's
                        // alignment, so a link and the text after it line up.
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
        /// Spans have no alignment of their own, so alignment is set on the parent Label. A Start
        /// value never resets an alignment already set, so the last non-Start alignment in a
        /// paragraph wins.
        /// </summary>
        void StyleElement(Span span, Label parent, AlertMessageText text)
        {
            var style = GetStyle(text);
            if (style != null)
            {
                SetStyle(span, style);
            }
            if (style.Align != TextAlignment.Start)
            {
                parent.HorizontalTextAlignment = style.Align;
            }
        }

        void StyleElement(HyperlinkLabel label, AlertMessageText text)
        {
            var style = GetStyle(text);
            SetStyle(label, style);
        }

        /// <summary>
        /// Any missing style value falls back to a constant: Arial, 12, "#495057", a transparent
        /// background and Start alignment. A text with no Style at all gets plain default text.
        /// </summary>
        TextStyle GetStyle(AlertMessageText text, string defaultColor = DEFAULT_COLOR)
        {
            return new TextStyle()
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
        }

        /// <summary>
        /// Null is treated as false. For example, bold true and italic null give Bold only.
        /// </summary>
        FontAttributes GetFontAttributes(bool? bold, bool? italic)
        {
            var attributes = FontAttributes.None;
            if (bold.GetValueOrDefault() && italic.GetValueOrDefault())
            {
                attributes = FontAttributes.Bold | FontAttributes.Italic;
            }
            else if (bold.GetValueOrDefault())
            {
                attributes = FontAttributes.Bold;
            }
            else if (italic.GetValueOrDefault())
            {
                attributes = FontAttributes.Italic;
            }
            return attributes;
        }

        /// <summary>
        /// Null is treated as false, as with font attributes. Both flags set combine Underline and
        /// Strikethrough.
        /// </summary>
        TextDecorations GetTextDecorations(bool? underline, bool? strike)
        {
            var textDecoration = TextDecorations.None;
            if (underline.GetValueOrDefault() && strike.GetValueOrDefault())
            {
                textDecoration = TextDecorations.Underline | TextDecorations.Strikethrough;
            }
            else if (underline.GetValueOrDefault())
            {
                textDecoration = TextDecorations.Underline;
            }
            else if (strike.GetValueOrDefault())
            {
                textDecoration = TextDecorations.Strikethrough;
            }
            return textDecoration;
        }

        TextAlignment GetTextAlignment(string align)
        {
            var textAlignment = TextAlignment.Start;
            // Matching is case-insensitive, so "Right" gives End. "left", null and any unknown
            // value all give Start.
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
                default:
                    break;
            }

            return textAlignment;
        }

        /// <summary>
        /// A trailing "px" is removed, so "14px" gives 14. Empty or whitespace input keeps 12. The
        /// number is parsed with the invariant culture.
        /// </summary>
        double GetFontSize(string size)
        {
            double fontSize = DEFAULT_FONT_SIZE;
            if (!string.IsNullOrEmpty(size?.Trim()))
            {
                fontSize = Convert.ToDouble(size.Trim().Replace("px", ""), System.Globalization.CultureInfo.InvariantCulture);
            }
            return fontSize;
        }

        /// <summary>
        /// No alignment is copied here, because a Span cannot align itself; StyleElement puts it on
        /// the parent Label.
        /// </summary>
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
            // Unlike a span, a link label stands alone and carries its own alignment.
            label.HorizontalTextAlignment = style.Align;
        }

        /// <summary>
        /// Changes the AlertMessageText passed in: a Style is created if absent, the color becomes
        /// blue only if none was given, and underline is always forced on.
        /// </summary>
        void SetDefaultHyperlinkStyle(AlertMessageText text)
        {
            var style = text.Style ?? new AlertMessageTextStyle();
            style.Color = style.Color ?? DEFAULT_HYPERLINK_COLOR;
            style.Underline = true;
            text.Style = style;
        }

        /// <summary>
        /// The tap handler reads text.Style.Link when tapped, not when built.
        /// SetDefaultHyperlinkStyle must run before StyleElement so the link color and underline
        /// reach the label.
        /// </summary>
        HyperlinkLabel GetHyperlink(AlertMessageText text)
        {
            var link = new HyperlinkLabel();
            var gesture = new TapGestureRecognizer();
            gesture.Tapped += (sender, e) => OpenUri(text.Style.Link);
            link.GestureRecognizers.Add(gesture);
            SetDefaultHyperlinkStyle(text);
            StyleElement(link, text);
            return link;
        }

        void DisplayImage(string base64Image)
        {
            try
            {
                Logger.Info("Displaying alert image");

                // Without a registered IFitToImage service, size stays null and the image keeps
                // its layout height.
                var converter = DependencyService.Get<IFitToImage>();

                // Invalid base64 throws here, which leads to the catch below and closes the
                // application instead of showing a broken alert.
                var imageData = Convert.FromBase64String(base64Image);
                var size = converter?.FitToImage(imageData);

                // Each load gets a stream of its own.
                ConvertedImage.Source = ImageSource.FromStream(() => new MemoryStream(imageData));
                if (size != null)
                {
                    ConvertedImage.HeightRequest = size.Height;
                }
                ImageContainer.IsVisible = true;

                Logger.Info("Alert image displayed");
            }
            catch (Exception e)
            {
                Logger.Error("Unknown error while generating image : " + e.Message);
                Close();
            }
        }

        /// <summary>
        /// A logo supplied in the alert is read from its bytes; otherwise the embedded logo.png
        /// resource is used.
        /// </summary>
        private ImageSource GetLogo(byte[] logo)
        {
            if (logo != null)
            {
                return ImageSource.FromStream(() => new MemoryStream(logo));
            }
            return ImageSource.FromResource(RESOURCES_PATH + "logo.png");
        }
    }
}
