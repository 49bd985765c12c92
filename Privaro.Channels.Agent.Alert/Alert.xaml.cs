/*
 * Builds a WPF alert window from an AlertMessage. The constructor picks one body: either rich text
 * built from styled text items or a single base64 image. It sizes the window to half the primary
 * screen plus fixed header and footer bands, then sets the logo, icon and border colors. A
 * positive closing delay hides the close button and runs a one-second DispatcherTimer countdown
 * before showing it. The field delayCountdown is shared state: the button and every hyperlink go
 * through OpenUri, which does nothing until the count reaches zero, opens only absolute http or
 * https links, and then closes the main window.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TextBlock = System.Windows.Controls.TextBlock;
using System;
using NLog;
using Privaro.Channels.Agent.Alert.Core.Models;
using System.Diagnostics;
using Privaro.Channels.Tools.Models;
using System.Collections.Generic;
using System.Linq;
using Size = Privaro.Channels.Agent.Alert.Core.Models.Size;

namespace Privaro.Channels.Agent.Alert
{
    public partial class Alert : Window
    {
        /// <summary>
        /// Pack URI root of the embedded resources; it is always combined with UriKind.Absolute.
        /// </summary>
        public const string RESOURCES_PATH = "pack://application:,,,/ChannelsAgentAlert;component/Resources/";
        public const string DEFAULT_COLOR = "#495057";
        public const string DEFAULT_COLOR_LABEL = "#FFFFFF";
        public const string DEFAULT_HYPERLINK_COLOR = "#0000ff";
        public const string DEFAULT_FONT_FAMILY = "Arial";
        /// <summary>
        /// The first byte is alpha 00 in the #AARRGGBB form, so the default background is fully
        /// transparent.
        /// </summary>
        public const string DEFAULT_BACKGROUND_COLOR = "#00ffffff";
        public const int DEFAULT_FONT_SIZE = 12;

        /// <summary>
        /// Fixed band heights added on top of the content size wherever the window height is
        /// computed, in GenerateText and FitToImage.
        /// </summary>
        public const double HEADER_HEIGHT = 60;
        public const double FOOTER_HEIGHT = 20;

        /// <summary>
        /// Expression-bodied, so each access asks NLog for the logger again instead of caching it.
        /// </summary>
        public static Logger Logger => LogManager.GetCurrentClassLogger();

        DispatcherTimer countdownTimer = new DispatcherTimer();
        /// <summary>
        /// Seconds left before the close button appears; while above zero, OpenUri ignores every
        /// link.
        /// </summary>
        int delayCountdown = 0;
        /// <summary>
        /// Whole-alert link that the close button opens instead of just closing.
        /// </summary>
        string link;


        public Alert(AlertMessage alert)
        {
            InitializeComponent();
            AlertWindows.Icon = GetIcon(alert.Logo);

            delayCountdown = alert.ClosingDelay;
            link           = alert.Link;

            // A positive delay swaps the close button for a large countdown label; zero or a
            // negative value shows the button at once.
            if (delayCountdown > 0)
            {
                CloseButton.Visibility = Visibility.Collapsed;
                CountdownLabel.Content = delayCountdown.ToString();
                CountdownLabel.FontSize = 40;
                CountdownLabel.Foreground = new BrushConverter().ConvertFrom(DEFAULT_COLOR_LABEL) as SolidColorBrush;

                countdownTimer = new DispatcherTimer();
                countdownTimer.Interval = TimeSpan.FromSeconds(1);
                countdownTimer.Tick    += CountdownTimer_Tick;
                countdownTimer.Start();
            }
            else
            {
                CloseButton.Visibility = Visibility.Visible;
                CountdownLabel.Visibility = Visibility.Collapsed;
            }

            // An image, when present, replaces the text body entirely, and the texts are then
            // ignored.
            if (string.IsNullOrEmpty(alert.Image))
            {
                BoxImageLayout.Visibility = Visibility.Collapsed;
                GenerateText(alert.Texts);
            }
            else
            {
                BoxTextLayout.Visibility = Visibility.Collapsed;
                DisplayImage(alert.Image);
            }

            Logo.Source = GetLogo(alert.Logo);
            CloseIcon.Source = GetBitmapImage(RESOURCES_PATH + "check-white.png", UriKind.Absolute);

            // A null BorderColor falls back to the transparent default; a string BrushConverter
            // cannot parse makes ConvertFrom throw and aborts construction.
            Header.Background = new BrushConverter().ConvertFrom(alert.BorderColor ?? DEFAULT_BACKGROUND_COLOR) as SolidColorBrush;
            Header.Height = HEADER_HEIGHT;
            Header.VerticalAlignment = VerticalAlignment.Top;

            Footer.Background = new BrushConverter().ConvertFrom(alert.BorderColor ?? DEFAULT_BACKGROUND_COLOR) as SolidColorBrush;
            Footer.Height = FOOTER_HEIGHT;
            Footer.VerticalAlignment = VerticalAlignment.Bottom;
        }

        /// <summary>
        /// With a non-blank link set, a click only tries to open it; the window closes inside
        /// OpenUri, and only if the link opens.
        /// </summary>
        private void OnButtonClicked(object sender, System.EventArgs e)
        {
            if(!String.IsNullOrEmpty(link?.Trim()))
            {
                OpenUri(link);
                return;
            }

            // Closes the application's main window, which owns this dialog, rather than only the
            // alert.
            Application.Current.MainWindow.Close();
        }

        public void CountdownTimer_Tick(object sender, System.EventArgs e)
        {
            // The timer stops once the countdown ends and the button is shown.
            if (delayCountdown <= 0)
            {
                countdownTimer.Stop();
                CloseButton.Visibility = Visibility.Visible;
                CountdownLabel.Visibility = Visibility.Collapsed;
                return;
            }

            // The label shows the value before decrementing. With ClosingDelay 3 the ticks display
            // 3, 2 and 1, and the fourth tick, about four seconds in, reveals the button. Links
            // unlock after the third tick, when the count reaches 0.
            CountdownLabel.Content = delayCountdown.ToString();
            delayCountdown--;
        }

        private void GenerateText(List<AlertMessageText> texts)
        {
            Logger.Info($"Generating alert text");

            // Sizes the first Alert window found to half the primary screen width and half its
            // height plus header and footer; on a 1920x1080 screen that gives 960 wide and
            // 540+60+20 = 620 high.
            var current = Application.Current.Windows.OfType<Alert>().FirstOrDefault();
            current.Height = SystemParameters.PrimaryScreenHeight * 0.50 + HEADER_HEIGHT + FOOTER_HEIGHT;
            current.Width = SystemParameters.PrimaryScreenWidth * 0.50;
            // Inlines accumulate in this block until an item ends a line; the block is then added
            // to TextLayout and a fresh one is started.
            var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            
            texts?.ForEach(text =>
            {
                // An item ends its line if its style says so, its value ends with
                // Environment.NewLine, or it is the last item. For example, "Hello " followed by
                // "world" with NewLine set become one block reading Hello world.
                var newLine = text.Style != null && text.Style.NewLine 
                                                 || text.Value.EndsWith(Environment.NewLine) 
                                                 || texts[^1] == text;

                // Each item overwrites the block's alignment, so the last item of a line decides
                // how the whole line is aligned.
                textBlock.TextAlignment = GetTextAlignment(text.Style.Align);

                // A Link in the style turns the item into a clickable Hyperlink instead of a plain
                // Run.
                if (text.Style?.Link != null)
                {
                    var hyperlink = GetHyperlink(text);
                    textBlock.Inlines.Add(hyperlink);
                }
                else
                {
                    var newRun = GetRunBlock(text);
                    textBlock.Inlines.Add(newRun);
                }

                if ( newLine)
                {
                    TextLayout.Children.Add(textBlock);
                    textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
                }
            });

            Logger.Info("Alert text generated");
        }

        private Run GetRunBlock(AlertMessageText text)
        {
            // Each run keeps its own size, decorations, weight, slant, colors and font. An unset
            // color falls back to DEFAULT_COLOR, and an unset background is transparent.
            var run = new Run
            {
                FontSize = GetFontSize(text.Style.Size),
                TextDecorations = new()
            };

            if (text.Style.Underline)
            {
                run.TextDecorations.Add(TextDecorations.Underline);
            }

            if (text.Style.Strike)
            {
                run.TextDecorations.Add(TextDecorations.Strikethrough);
            }

            if (text.Style.Bold)
            {
                run.FontWeight = FontWeights.Bold;
            }

            if (text.Style.Italic)
            {
                run.FontStyle = FontStyles.Italic;
            }
            
            run.Foreground = new BrushConverter().ConvertFrom(text.Style.Color ?? DEFAULT_COLOR) as SolidColorBrush;
            run.Background = new BrushConverter().ConvertFrom(text.Style.Background ?? DEFAULT_BACKGROUND_COLOR) as SolidColorBrush;
            run.FontFamily = new FontFamily(text.Style?.Font ?? DEFAULT_FONT_FAMILY);
            run.Text = text.Value;

            return run;
        }

        private Hyperlink GetHyperlink(AlertMessageText text)
        {
            var hyperlink = new Hyperlink();
            // Clicks go through OpenUri, so the countdown gate and the http/https check apply to
            // inline links too.
            hyperlink.RequestNavigate += (sender, e)=>{OpenUri(text.Style.Link);};
            // The Uri(string) constructor accepts only absolute URIs, so a relative Link throws
            // UriFormatException here.
            hyperlink.NavigateUri = new Uri(text.Style.Link); 
            hyperlink.Inlines.Add(text.Value);
            hyperlink.FontSize = GetFontSize(text.Style.Size);
            hyperlink.FontFamily = new FontFamily(text.Style?.Font ?? DEFAULT_FONT_FAMILY);
            hyperlink.TextDecorations = new();
            // Hyperlinks are always underlined; the style's Underline flag is not consulted.
            hyperlink.TextDecorations.Add(TextDecorations.Underline);
            if (text.Style.Strike)
            {
                hyperlink.TextDecorations.Add(TextDecorations.Strikethrough);
            }

            if (text.Style.Bold)
            {
                hyperlink.FontWeight = FontWeights.Bold;
            }

            if (text.Style.Italic)
            {
                hyperlink.FontStyle = FontStyles.Italic;
            }

            // An unset color defaults to DEFAULT_HYPERLINK_COLOR rather than the normal text
            // color.
            hyperlink.Foreground = new BrushConverter().ConvertFrom(text.Style.Color ?? DEFAULT_HYPERLINK_COLOR) as SolidColorBrush;
            hyperlink.Background = new BrushConverter().ConvertFrom(text.Style.Background ?? DEFAULT_BACKGROUND_COLOR) as SolidColorBrush;

            return hyperlink;
        }

        private double GetFontSize(string size)
        {
            double fontSize = DEFAULT_FONT_SIZE;
            
            if (!String.IsNullOrEmpty(size?.Trim()))
            {
                fontSize = Convert.ToDouble(size.Trim().Replace("px", ""), System.Globalization.CultureInfo.InvariantCulture);
            }
            return fontSize;
        }

        private TextAlignment GetTextAlignment(string align)
        {
            var result = TextAlignment.Left;
            // Matching is case-insensitive; null, "justify" or any other value leaves the default
            // Left.
            switch (align?.ToLowerInvariant())
            {
                case "center":
                    result = TextAlignment.Center;
                    break;
                case "left":
                    result = TextAlignment.Left;
                    break;
                case "right":
                    result = TextAlignment.Right;
                    break;
            }

            return result;
        }

        void OpenUri(string uri)
        {
            // Nothing happens while the countdown is running or the link is blank, and the window
            // then stays open.
            if (delayCountdown <= 0)
            {
                if (!String.IsNullOrEmpty(uri?.Trim()))
                {
                    // Only absolute http and https links pass. A file: or mailto: link, or a
                    // relative path, is logged and dropped, and the window stays open.
                    if (!Uri.TryCreate(uri.Trim(), UriKind.Absolute, out var target)
                        || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
                    {
                        Logger.Warn("Alert link ignored, only http and https links can be opened : {Link}", uri);
                        return;
                    }

                    // UseShellExecute hands the address to the shell, which opens it with the
                    // default handler, before the main window is closed.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = target.AbsoluteUri,
                        UseShellExecute = true
                    });

                    Application.Current.MainWindow.Close();
                }
            }
        }

        void DisplayImage(string base64Image)
        {
            try
            {
                Logger.Info("Displaying alert image");
                // Malformed base64 makes FromBase64String throw FormatException, which the catch
                // below handles by logging and closing this alert.
                var imageBytes = Convert.FromBase64String(base64Image);

                // FitToImage resizes the window as a side effect and returns null when it cannot;
                // the image then gets no explicit height.
                var size = FitToImage(imageBytes);
                var image = new Image()
                {
                    Source = GetBitmapImage(imageBytes),
                    Stretch = Stretch.Fill
                };

                if (size != null)
                {
                    image.Height = size.Height;
                }

                ImageLayout.Children.Add(image);
                Logger.Info("Alert image displayed");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unknown error while generating image : {Message}", ex.Message);
                Close();
            }
        }

        private BitmapImage GetLogo(byte[] logo) 
        {
            if (logo != null)
            {
                return GetBitmapImage(logo);
            }

            return GetBitmapImage(RESOURCES_PATH + "logo.png", UriKind.Absolute);
        }

        /// <summary>
        /// The same Logo bytes serve as both window icon and header logo; only the packaged
        /// fallback resource differs.
        /// </summary>
        private BitmapImage GetIcon(byte[] logo)
        {
            if (logo != null)
            {
                return GetBitmapImage(logo);
            }

            return GetBitmapImage(RESOURCES_PATH + "channels.ico", UriKind.Absolute);
        }

        /// <summary>
        /// Relative is the default kind, so every caller here passes UriKind.Absolute for its pack
        /// URI.
        /// </summary>
        BitmapImage GetBitmapImage(string url, UriKind uriKind = UriKind.Relative)
        {
            var bitmapimage = new BitmapImage();
            bitmapimage.BeginInit();
            bitmapimage.UriSource = new Uri(url, uriKind);
            bitmapimage.EndInit();
            return bitmapimage;
        }

        static BitmapImage GetBitmapImage(byte[] bytes)
        {
            BitmapImage bitmapimage;
            using (var mem = new MemoryStream(bytes))
            {
                bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = mem;
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be
                // disposed right after. Freeze makes the bitmap immutable and shareable across
                // threads.
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();
                bitmapimage.Freeze();
            }
            return bitmapimage;
        }

        Size FitToImage(byte[] bytes)
        {    
            Size size = null;
            // Returns null without resizing when no Alert window is open.
            var current = Application.Current.Windows.OfType<Alert>().FirstOrDefault();
            
            if (current != null)
            {
                try
                {
                    // System.Drawing reads the pixel dimensions, which are fitted into half the
                    // primary screen; the header and footer are added only to the window height.
                    var image = System.Drawing.Image.FromStream(new MemoryStream(bytes));
                    size = ResizeKeepAspect(image.Size, SystemParameters.PrimaryScreenWidth * 0.50, SystemParameters.PrimaryScreenHeight * 0.50);
                    current.Height = size.Height + HEADER_HEIGHT + FOOTER_HEIGHT;
                    current.Width = size.Width;
                    image.Dispose();
                }
                catch (Exception exception)
                {
                    // Any decode or sizing failure is logged and swallowed, leaving size null.
                    Logger.Error(exception, "Unknown error while resizing window : {Message}", exception.Message);
                }
                
            }
            return size;
        }

        private Size ResizeKeepAspect(System.Drawing.Size src, double maxWidth, double maxHeight)
        {
            // Capping the bounds at the source size keeps the ratio at most 1, so an image is only
            // shrunk, never enlarged.
            maxWidth = Math.Min(maxWidth, src.Width);
            maxHeight = Math.Min(maxHeight, src.Height);

            // Taking the smaller scale factor keeps the aspect ratio. A 2000x1000 image in a
            // 960x540 box gives min(0.48, 0.54) = 0.48, so 960x480, while a 400x300 image stays
            // 400x300. A zero dimension makes the decimal division throw DivideByZeroException,
            // which FitToImage catches.
            var ratio = Math.Min((decimal)maxWidth / src.Width, (decimal)maxHeight / src.Height);
            return new Size
            {
                Width = decimal.ToDouble((decimal)src.Width * ratio),
                Height = decimal.ToDouble((decimal)src.Height * ratio), 
            };
        }
    }
}
