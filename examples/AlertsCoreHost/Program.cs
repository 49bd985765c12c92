// The platform head's part for the alert page (009), on the stand-in platform: it installs the
// platform, registers the close, open-link and image-fit services, builds App from its arguments,
// prints the page, drives the countdown once a second and prints the page again when it changes.
// It ends when the page closes, or when the countdown is over and closing is not allowed.
// Usage: AlertsCoreHost <alert.xml> [--can-close]; while it runs, "close" clicks the close button
// when it is shown and "link <n>" taps the n-th link.
using Privaro.Channels.Agent.Alerts.Core;
using Privaro.Channels.Agent.Alerts.Core.Controls;
using Privaro.Channels.Agent.Alerts.Core.Models;
using Privaro.Channels.Agent.Core.Compat;
using Xamarin.Forms;
using XamarinForms.StandIn;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: AlertsCoreHost <alert.xml> [--can-close]");
    return 2;
}

var canClose = args.Contains("--can-close");
var closed = new ManualResetEventSlim();
PlatformServices.Install();
DependencyService.RegisterSingleton<ICloseApplication>(new HostClose(closed));
DependencyService.RegisterSingleton<IOpenUri>(new HostOpenUri());
DependencyService.RegisterSingleton<IFitToImage>(new HostFitToImage());

var app = new App(args[0], canClose);
if (closed.IsSet || app.MainPage is not MainPage page)
{
    return 1;
}

var shown = TextRenderer.Render(page);
Console.WriteLine(shown);
var commands = new System.Collections.Concurrent.ConcurrentQueue<string>();
_ = Task.Run(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        commands.Enqueue(line.Trim());
    }
});

while (!closed.IsSet)
{
    closed.Wait(TimeSpan.FromSeconds(1));
    while (!closed.IsSet && commands.TryDequeue(out var command))
    {
        if (command == "close")
        {
            var closeButton = page.FindByName<Button>("CloseButton");
            if (closeButton.IsVisible)
            {
                ((IButtonController)closeButton).SendClicked();
            }
            else
            {
                Console.WriteLine("The close button is not shown.");
            }
        }
        else if (command.StartsWith("link ") && int.TryParse(command.Substring(5), out var index))
        {
            var link = page.FindByName<StackLayout>("ContentLayout").Children.OfType<HyperlinkLabel>().ElementAtOrDefault(index - 1);
            link?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault()?.SendTapped(link);
        }
    }
    if (closed.IsSet)
    {
        break;
    }

    var countdownOver = page.delayCountdown <= 0;
    page.CountdownTimer_Tick(null, EventArgs.Empty);
    var now = TextRenderer.Render(page);
    if (now != shown)
    {
        Console.WriteLine(now);
        shown = now;
    }
    if (countdownOver && !canClose)
    {
        break;
    }
}
Console.WriteLine(closed.IsSet ? "Alert closed." : "Countdown over; the alert cannot be closed by the user.");
return 0;

class HostClose(ManualResetEventSlim closed) : ICloseApplication
{
    public void CloseApplication() => closed.Set();
}

class HostOpenUri : IOpenUri
{
    public void Open(string uri)
    {
        Console.WriteLine($"Opening {uri}");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true })?.WaitForExit();
    }
}

/// <summary>
/// As the WPF alert's FitToImage: the image fitted to half the screen, never enlarged.
/// </summary>
class HostFitToImage : IFitToImage
{
    public Privaro.Channels.Agent.Alerts.Core.Models.Size FitToImage(byte[] bytes)
    {
        using var image = System.Drawing.Image.FromStream(new MemoryStream(bytes));
        var screen = new UserSystemMetricsWin32();
        var maxWidth = Math.Min(screen.GetScreenWidth() * 0.50, image.Width);
        var maxHeight = Math.Min(screen.GetScreenHeight() * 0.50, image.Height);
        var ratio = Math.Min((decimal)maxWidth / image.Width, (decimal)maxHeight / image.Height);
        return new Privaro.Channels.Agent.Alerts.Core.Models.Size
        {
            Width = decimal.ToDouble(image.Width * ratio),
            Height = decimal.ToDouble(image.Height * ratio)
        };
    }
}
