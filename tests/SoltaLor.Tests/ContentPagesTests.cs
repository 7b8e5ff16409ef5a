/*
 * Checks each content feed page against fixed feed files. The constructor gives the shared
 * NetworkService an HttpClient backed by FeedFolder, so every request the view models make is
 * answered from the TestData/Content folder, and Dispose puts null back. Each test builds a view
 * model (for news, a whole view in a headless window), polls until loading ends, then compares the
 * published list, in order, with the expected fields. The "NetworkService" collection is shared
 * with the install tests, so xUnit runs these tests one at a time and none replaces the shared
 * client while another test is using it.
 */
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SoltaLor.Services;
using SoltaLor.ViewModels;
using SoltaLor.Views;
using Xunit;
using AppResources = SoltaLor.Assets.Resources.Resources;

namespace SoltaLor.Tests;

/// <summary>
/// The feed pages through their view models, with HTTP answered from TestData/Content laid out
/// as host/path, the way the web stand-in serves its data folder.
/// </summary>
[Collection("NetworkService")]
public sealed class ContentPagesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own handler and
    /// entries added to Removed never reach another test.
    /// </summary>
    private readonly FeedFolder _feeds = new();

    public ContentPagesTests()
    {
        // NetworkService.Instance is one object for the whole process, which is why it is swapped
        // here and reset in Dispose.
        NetworkService.Instance.SetHttpClientForTesting(new HttpClient(_feeds));
    }

    public void Dispose()
    {
        NetworkService.Instance.SetHttpClientForTesting(null!);
    }

    [AvaloniaFact]
    public async Task News_ShowsEveryDatedPostNewestFirstWithTheOpenOnesInTheBanner()
    {
        // A real window of fixed size is shown so that layout runs and the news cards exist as
        // visual children to inspect; the view supplies its own view model as DataContext.
        var view = new NewsView();
        var window = new Window { Width = 1200, Height = 800, Content = view };
        window.Show();
        var vm = (NewsViewModel)view.DataContext!;

        // The first wait covers loading the list; the second waits for the first post's image,
        // which is decoded after the list is already set.
        await Until(() => vm.NewsList != null && !vm.IsLoading);
        await Until(() => vm.NewsList!.Single(item => item.Title == "Winter festival begins").ImageBitmap != null);
        // Draining the dispatcher and forcing a layout pass makes sure a card exists for every
        // item before the visual tree is searched.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();

        Assert.False(vm.IsError);
        Assert.Equal(new[]
        {
            "Winter festival begins", "Double experience weekend", "Patch 1.0.0.2", "Weekend sale", "Happy hour",
            "Diamond bonus", "Rotation", "Scheduled maintenance", "Guild siege tournament"
        }, vm.NewsList!.Select(item => item.Title));
        // The banner holds four of the nine posts, in the same newest-first order as the full
        // list.
        Assert.Equal(new[] { "Winter festival begins", "Double experience weekend", "Patch 1.0.0.2", "Happy hour" },
            vm.FeaturedNewsList.Select(item => item.Title));
        // Cards are Buttons with the "news-item" class whose Tag holds the item's link, so
        // comparing tags in order shows that every item is rendered once and in list order.
        var cards = view.GetVisualDescendants().OfType<Button>().Where(button => button.Classes.Contains("news-item")).ToList();
        Assert.Equal(vm.NewsList!.Select(item => item.Link), cards.Select(card => card.Tag));
        // Closing the window and draining its queued jobs lets teardown finish before the next
        // headless test starts.
        window.Close();
        Dispatcher.UIThread.RunJobs();
    }

    [Fact]
    public async Task Promos_ListsTheFeedsPromotions()
    {
        // The view model is disposable, and the using statement releases it when the test ends.
        using var vm = new PromosViewModel();
        await Until(() => !vm.IsLoading);

        Assert.False(vm.IsError);
        // Each row is compared as a tuple of ID, subject, category and link, so one wrong field
        // fails the whole row.
        Assert.Equal(new[] { ("401", "Weekend sale", "64", "https://portal.example/store/401"), ("403", "Diamond bonus", "100", "https://portal.example/store/403") },
            vm.PromoList.Select(promo => (promo.ThreadID, promo.Subject, promo.Category, promo.Link)));
    }

    [Fact]
    public async Task Maintenances_ListsTheFeedsNotices()
    {
        using var vm = new MaintenancesViewModel();
        await Until(() => !vm.IsLoading);

        Assert.False(vm.IsError);
        // The two notices differ in IsResolved, so the test also checks that the flag is read per
        // post rather than defaulted.
        Assert.Equal(new[] { ("Scheduled maintenance", true), ("Emergency restart", false) },
            vm.MaintenanceList.Select(post => (post.Subject, post.IsResolved)));
    }

    // Images are decoded before the list is published, which needs the Avalonia platform.
    [AvaloniaFact]
    public async Task Announcements_ListsTheFeedsPostsWithTheirImagesAndWithoutTheMissingOne()
    {
        using var vm = new AnnouncementsViewModel();
        await Until(() => !vm.IsLoading);

        Assert.False(vm.IsError);
        // The second post's image URL is relative, so that post shows without an image; the feed
        // must list both either way.
        Assert.Equal(new[] { ("201", "Winter festival begins"), ("202", "Server merge completed") },
            vm.AnnouncementsList.Select(item => (item.ID, item.Title)));
        // Only the first post's image is fetched and decoded; the second post keeps a null bitmap
        // and still appears in the list.
        Assert.NotNull(vm.AnnouncementsList[0].ImageBitmap);
        Assert.Null(vm.AnnouncementsList[1].ImageBitmap);
    }

    [Fact]
    public async Task Events_ListsTheFeedsEvents()
    {
        using var vm = new EventsViewModel();
        await Until(() => !vm.IsLoading);

        Assert.False(vm.IsError);
        // An event without an image is listed with an empty string as its ImageUrl, not null.
        Assert.Equal(new[] { ("Double experience weekend", "https://launcher.example/images/event-1.png"), ("Guild siege tournament", "") },
            vm.EventList.Select(item => (item.Subject, item.ImageUrl)));
    }

    [Fact]
    public async Task PatchNotes_ListsTheFeedsNotes()
    {
        // The older note's image URL is relative; the note is listed all the same.
        using var vm = new PatchNotesViewModel();
        await Until(() => !vm.IsLoading);

        Assert.False(vm.IsError);
        Assert.Equal(new[] { ("Patch 1.0.0.2", "Balance and fixes", "Balance changes."), ("Patch 1.0.0.1", "New dungeon", "New dungeon.") },
            vm.PatchNotesList.Select(note => (note.Title, note.Subtitle, note.PatchInfo)));
    }

    [Fact]
    public async Task AFeedTheServerNoLongerHas_ShowsThePagesFetchError()
    {
        // The key uses the same host-plus-path form that FeedFolder builds, with no scheme and no
        // leading slash.
        _feeds.Removed.Add("launcher.example/maintenance_posts_json.php");

        using var vm = new MaintenancesViewModel();
        await Until(() => !vm.IsLoading);

        Assert.True(vm.IsError);
        // The expected text is read from the resources under their current culture, so the assert
        // holds in whatever language the resources resolve to.
        Assert.Equal(AppResources.ResourceManager.GetString("Maintenances_FailedToFetch", AppResources.Culture), vm.ErrorMessage);
    }

    /// <summary>
    /// Polls every 20 ms and fails after about 10 seconds of delays. The waited counter counts only
    /// the delays, so slow condition checks make the real wait longer.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 10_000, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Answers GET https://host/path from TestData/Content/host/path; a missing or removed file is
    /// a 404.
    /// </summary>
    private sealed class FeedFolder : HttpMessageHandler
    {
        /// <summary>
        /// Resolved against the test output folder, so the feed files are read from the build
        /// output rather than from the source tree.
        /// </summary>
        private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "TestData", "Content");

        public HashSet<string> Removed { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var relative = request.RequestUri!.Host + request.RequestUri.AbsolutePath;
            var file = Path.Combine(Root, relative);
            var response = Removed.Contains(relative) || !File.Exists(file)
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(file)) };
            // Attaching the request matches what HttpClient sets on a real response, for code that
            // reads the request back from the response.
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }
}
