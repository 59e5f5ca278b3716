using Outreach.Local.Core.Push;
using Outreach.Local.Core.Update;
using Xunit;

namespace Outreach.Tests.Cloud;

[Collection("cloud")]
public class HelpAndUpdateTests(CloudStandIn cloud)
{
    [Fact]
    public async Task PostsAQuestionToTheHelpDesk()
    {
        // No username or password is set for the help desk.
        var help = new HelpDeskClient(new ServerPushSettings { ServerUrl = cloud.Url });
        var state = new HelpStatePayload("Outreach Local", "10K", true, "Finish",
            [new HelpBoxStatePayload("Box 3", "Finish", Connected: false, Reading: false, null)], 0, 0, 0, 0, 0);

        var answer = await help.AskAsync("Why no reads?", state);

        // The problem the help desk names comes from the box marked not connected in the state
        // that was sent.
        Assert.Equal("Box 3 (Finish) is not connected.", answer.Problem);
        Assert.Contains("Why no reads?", answer.Answer);

        // A page that answers success with no JSON, such as a Wi-Fi sign-in page, gives the fallback.
        var portal = new HelpDeskClient(new ServerPushSettings { ServerUrl = cloud.Url }, new HttpClient(new PlainPage()));
        Assert.StartsWith("The timing server could not be reached", (await portal.AskAsync("Why no reads?", state)).Problem);
    }

    /// <summary>
    /// Answers every request with 200 and an HTML body, so the client gets a success that holds no
    /// JSON.
    /// </summary>
    private sealed class PlainPage : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("<html>Sign in</html>") });
    }

    [Fact]
    public async Task AsksWhetherANewerReleaseIsOut()
    {
        using var client = new HttpClient();

        var notice = await UpdateCheck.LookAsync(new Version(2, 3), client, UpdateCheck.Routes.GarvoTix, cloud.Url);
        Assert.Equal(new Version(2, 4, 0), notice!.Version);
        Assert.EndsWith("garvotix-2.4.0.zip", notice.DownloadUrl);

        // Nothing newer than 1.2.0 is offered on this route, so the result is null.
        Assert.Null(await UpdateCheck.LookAsync(new Version(1, 2, 0), client, UpdateCheck.Routes.PodiumMobile, cloud.Url));
        Assert.Null(await UpdateCheck.LookAsync(new Version(1, 0), client, "/api/nightly/latest", cloud.Url));
    }
}
