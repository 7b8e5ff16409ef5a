/*
 * Fetches the news feed through NetworkService.Instance and compares the answer with the file that
 * the WebServicesFixture serves for that URL from its data directory.
 */
using Newtonsoft.Json.Linq;
using SoltaLor.Services;
using Xunit;

namespace SoltaLor.Tests;

[Collection("NetworkService")]
public class NetworkServiceTests(WebServicesFixture webServices)
{
    [Fact]
    public async Task NewsFeed_ComesFromTheWebServicesThroughTheProxy()
    {
        // Back to the real pipeline, in case a test before left its own client in the singleton.
        NetworkService.Instance.SetHttpClientForTesting(null!);

        using var response = await NetworkService.Instance.GetAsync("https://launcher.example/news_posts_json.php");

        response.EnsureSuccessStatusCode();
        var served = JObject.Parse(await response.Content.ReadAsStringAsync());
        var expected = JObject.Parse(File.ReadAllText(Path.Combine(webServices.DataDirectory, "launcher.example", "news_posts_json.php")));
        // Titles are compared first so that a mismatch shows which announcements differ.
        // DeepEquals then checks the whole document.
        Assert.Equal(
            expected["Announcements"]!.Select(item => (string?)item["Title"]),
            served["Announcements"]!.Select(item => (string?)item["Title"]));
        Assert.True(JToken.DeepEquals(expected, served));
    }
}
