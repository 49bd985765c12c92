using Privaro.Channels.Agent.Alerts.Core;
using Privaro.Channels.Agent.Alerts.Core.Controls;
using Privaro.Channels.Agent.Alerts.Core.Models;
using Xamarin.Forms;
using XamarinForms.StandIn;
using Xunit;

namespace Channels.Tests;

[CollectionDefinition("Alerts", DisableParallelization = true)]
public class AlertsCollection
{
}

/// <summary>
/// X1: the alert page built through App on the stand-in platform, with the services a platform
/// head registers.
/// </summary>
[Collection("Alerts")]
public class AlertsCoreTests : ICloseApplication, IOpenUri, IFitToImage
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the close count and the opened links start
    /// empty every time.
    /// </summary>
    private int closed;
    private readonly List<string> opened = new List<string>();

    /// <summary>
    /// Registering this instance as the platform services means App's page calls back into the
    /// test. Each test registers again, replacing the previous singletons.
    /// </summary>
    public AlertsCoreTests()
    {
        PlatformServices.Install();
        DependencyService.RegisterSingleton<ICloseApplication>(this);
        DependencyService.RegisterSingleton<IOpenUri>(this);
        DependencyService.RegisterSingleton<IFitToImage>(this);
    }

    public void CloseApplication() => closed++;
    public void Open(string uri) => opened.Add(uri);
    /// <summary>
    /// The size is fixed so the image height is predictable: 123 shows up as the image's
    /// HeightRequest.
    /// </summary>
    public Privaro.Channels.Agent.Alerts.Core.Models.Size FitToImage(byte[] bytes) => new Privaro.Channels.Agent.Alerts.Core.Models.Size { Width = 300, Height = 123 };

    private static MainPage Page(string xml, bool canClose)
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "alert.xml");
        File.WriteAllText(file, xml);
        // The alert is read from a file, so each call writes the XML into a fresh folder first.
        // canClose decides whether the close button may appear once the countdown ends.
        return (MainPage)new App(file, canClose).MainPage;
    }

    private static string Sample(string name) =>
        File.ReadAllText(Path.Combine(TestEnvironment.RepositoryRoot, "examples", "ServerContent", "resources", "alerts", name));

    private static T Named<T>(MainPage page, string name) where T : Element => page.FindByName<T>(name);

    [Fact]
    public void X1_a_text_alert_gives_its_styled_paragraphs_with_the_text_before_its_link()
    {
        var page = Page(Sample("text-alert.xml"), canClose: false);

        var children = Named<StackLayout>(page, "ContentLayout").Children;
        // The four children are the title, the text, its link and the closing paragraph. The text
        // comes before its link.
        Assert.Equal(4, children.Count);
        var title = Assert.IsType<Label>(children[0]).FormattedText.Spans.Single();
        Assert.Equal(("Planned maintenance", 20d, FontAttributes.Bold, Color.FromHex("#1E50C8")), (title.Text, title.FontSize, title.FontAttributes, title.TextColor));
        Assert.Equal(TextAlignment.Center, ((Label)children[0]).HorizontalTextAlignment);
        // The trailing space of the paragraph is kept.
        Assert.Equal("The mail service stops tonight at 22:00. ", Assert.IsType<Label>(children[1]).FormattedText.Spans.Single().Text);
        var link = Assert.IsType<HyperlinkLabel>(children[2]);
        Assert.Equal(("Read more", TextDecorations.Underline, Color.FromHex("#0000ff")), (link.Text, link.TextDecorations, link.TextColor));
        var last = Assert.IsType<Label>(children[3]);
        Assert.Equal((TextAlignment.End, FontAttributes.Italic, 12d), (last.HorizontalTextAlignment, last.FormattedText.Spans.Single().FontAttributes, last.FormattedText.Spans.Single().FontSize));
        Assert.Equal(Color.FromHex("#1E50C8"), Named<StackLayout>(page, "Header").BackgroundColor);
        Assert.True(Named<ScrollView>(page, "TextContainer").IsVisible);
        Assert.False(Named<StackLayout>(page, "ImageContainer").IsVisible);

        // A missing file asks the application to close and leaves the page empty.
        var empty = (MainPage)new App(Path.Combine(TestEnvironment.NewFolder(), "missing.xml")).MainPage;
        Assert.Empty(Named<StackLayout>(empty, "ContentLayout").Children);
        // The missing file alone accounts for the single close request.
        Assert.Equal(1, closed);
    }

    [Fact]
    public void X1_an_image_alert_shows_the_image_at_the_fitted_height()
    {
        var page = Page(Sample("image-alert.xml"), canClose: true);

        Assert.True(Named<StackLayout>(page, "ImageContainer").IsVisible);
        Assert.False(Named<ScrollView>(page, "TextContainer").IsVisible);
        Assert.Equal(123, Named<Image>(page, "ConvertedImage").HeightRequest);
        Assert.True(Named<Button>(page, "CloseButton").IsVisible);

        // An image that is not valid base64 asks the application to close and leaves the image
        // container hidden.
        var broken = Page("<AlertMessage><BorderColor>#000000</BorderColor><Image>not base64!</Image></AlertMessage>", canClose: true);
        Assert.Equal(1, closed);
        Assert.False(Named<StackLayout>(broken, "ImageContainer").IsVisible);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void X1_the_countdown_runs_out_then_shows_the_close_button_when_closing_is_allowed(bool canClose)
    {
        var page = Page("<AlertMessage><ClosingDelay>2</ClosingDelay><BorderColor>#000000</BorderColor><Texts><AlertMessageText><Value>Hi</Value></AlertMessageText></Texts></AlertMessage>", canClose);
        var countdown = Named<Label>(page, "CountdownLabel");
        var close = Named<Button>(page, "CloseButton");

        // With a delay of 2, the label reads "2" at first. It still reads "1" after two ticks and
        // disappears on the third. The close button stays hidden while the countdown shows.
        Assert.Equal(("2", false), (countdown.Text, close.IsVisible));
        page.CountdownTimer_Tick(null, EventArgs.Empty);
        page.CountdownTimer_Tick(null, EventArgs.Empty);
        Assert.Equal(("1", true, false), (countdown.Text, countdown.IsVisible, close.IsVisible));
        page.CountdownTimer_Tick(null, EventArgs.Empty);

        Assert.False(countdown.IsVisible);
        Assert.Equal(canClose, close.IsVisible);
        ((IButtonController)close).SendClicked();
        Assert.Equal(1, closed);
    }

    [Fact]
    public void X1_a_link_is_ignored_during_the_countdown_then_opens_and_closes()
    {
        var page = Page(Sample("text-alert.xml"), canClose: false);
        var link = Named<StackLayout>(page, "ContentLayout").Children.OfType<HyperlinkLabel>().Single();
        void Tap() => link.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(link);

        // A tap during the countdown opens nothing.
        Tap();
        Assert.Empty(opened);
        // Three ticks end this sample's countdown. After that, a tap opens the link.
        for (var tick = 0; tick < 3; tick++)
        {
            page.CountdownTimer_Tick(null, EventArgs.Empty);
        }
        Tap();

        Assert.Equal(new[] { "https://intranet.example/alerts/maintenance" }, opened);
        // Opening a link also closes the alert, even when canClose is false.
        Assert.Equal(1, closed);
    }
}
