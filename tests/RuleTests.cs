/*
 * Checks, one xUnit fact per area, the rules that the sync manager, search, folder manipulator,
 * content utilities and provider keep. Each fact writes files straight into m_Root (the account's
 * storage) and m_Local (the machine side), calls the provider through the host's interfaces, then
 * reads the outcome back from disk or from the returned items. Most facts start from SignedIn(),
 * which goes through the provider's sign-in controller. ContentUtils instead takes the storage
 * Provider from ProviderFactory and signs it in with Login().
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PeldavelInterop.CloudStorage;
using File = System.IO.File;
using Providers;
using SearchCloudStorage;
using Xunit;

/// <summary>
/// A provider of another service that reaches the same storage.
/// </summary>
class OtherProvider : OneDriveProvider
{
    public override Guid Guid
    {
        // A new Guid object is built on each get, but its value never changes, so Guid comparisons
        // against it stay stable.
        get { return new Guid("7f1f0b0e-5c3a-4d9e-8b6a-2e4c1d0a9f31"); }
    }
}

/// <summary>
/// The rules that the jobs rest on.
/// </summary>
public class RuleTests : HostTest
{
    #region CloudSyncManager

    /// <summary>
    /// The sync-status marker of a cloud path lies under the test's own application data (HostTest
    /// points XDG_CONFIG_HOME there), in Connect.SyncStatus/OneDrive/&lt;user&gt;, mirroring the
    /// cloud path; the tests add a .synced, .syncError or .syncing suffix to it.
    /// </summary>
    private string Marker(string cloudPath)
    {
        return Path.Combine(m_Dir, "appdata", "Cyrofen", "Connect.SyncStatus", "OneDrive", Environment.UserName, cloudPath);
    }

    [Fact]
    public async Task SyncDecisions()
    {
        ISyncManager sync = SignedIn().SyncManager;
        // up, down and both exist only locally before the first sync, so that sync is expected to
        // carry all three to the cloud; each side also holds a Shared folder with a different
        // file.
        string up = Write(m_Local, "up.txt", "1");
        string down = Write(m_Local, "down.txt", "1");
        string both = Write(m_Local, "both.txt", "1");
        Write(m_Local, "Shared/s.txt", "s");
        Write(m_Root, "Tray/Shared/t.txt", "t");

        // first sync: two folders of one name are merged
        await sync.SyncFolderAsync(m_Local, "Tray");
        Assert.Equal("t", File.ReadAllText(Path.Combine(m_Local, "Shared", "t.txt")));
        Assert.Equal("s", File.ReadAllText(Path.Combine(m_Root, "Tray", "Shared", "s.txt")));

        // later syncs go by the time of the last sync
        DateTime later = DateTime.UtcNow.AddMinutes(1);
        // Each changed copy is stamped a minute ahead, so it is newer than the time the first sync
        // recorded.
        File.SetLastWriteTimeUtc(Write(m_Local, "up.txt", "local"), later);
        File.SetLastWriteTimeUtc(Write(m_Root, "Tray/down.txt", "cloud"), later);
        File.SetLastWriteTimeUtc(Write(m_Local, "both.txt", "local"), later);
        File.SetLastWriteTimeUtc(Write(m_Root, "Tray/both.txt", "cloud"), later);
        await sync.SyncFolderAsync(m_Local, "Tray");

        // up.txt changed only locally and goes up; down.txt changed only in the cloud and comes
        // down.
        Assert.Equal("local", File.ReadAllText(Path.Combine(m_Root, "Tray", "up.txt")));
        Assert.Equal("cloud", File.ReadAllText(down));
        // both.txt changed on both sides: the local copy keeps the name, and the cloud copy is
        // kept beside it as both(2).txt, with no space, on both sides.
        Assert.Equal("local", File.ReadAllText(Path.Combine(m_Root, "Tray", "both.txt")));
        Assert.Equal("cloud", File.ReadAllText(Path.Combine(m_Root, "Tray", "both(2).txt")));
        Assert.Equal("cloud", File.ReadAllText(Path.Combine(m_Local, "both(2).txt")));
    }

    [Fact]
    public async Task SyncMarkers()
    {
        ISyncManager sync = SignedIn().SyncManager;
        string l = Write(m_Local, "l.txt", "l");
        await sync.SyncFileAsync(l, "Tray");
        string marker = Marker("Tray/l.txt");

        // the markers' order: Syncing, SyncError, Synced, NotSynced
        Assert.Equal(SyncStatus.Synced, sync.GetSyncStatus(l));
        // A .syncError marker beside .synced is expected to win over it.
        File.WriteAllText(marker + ".syncError", "error");
        Assert.Equal(SyncStatus.SyncError, sync.GetSyncStatus(l));
        // FileShare.None keeps the .syncing marker busy for the block, and DeleteOnClose removes
        // it when the block ends.
        using (new FileStream(marker + ".syncing", FileMode.Create, FileAccess.ReadWrite, FileShare.None, 64, FileOptions.DeleteOnClose))
        {
            Assert.Equal(SyncStatus.Syncing, sync.GetSyncStatus(l));

            // a busy marker turns a second sync away
            File.SetLastWriteTimeUtc(Write(m_Local, "l.txt", "changed"), DateTime.UtcNow.AddMinutes(1));
            // While the marker is held, this sync must leave the cloud copy at "l" even though the
            // local file is newer.
            await sync.SyncFileAsync(l, "Tray");
            Assert.Equal("l", File.ReadAllText(Path.Combine(m_Root, "Tray", "l.txt")));
        }
        // With every marker gone, the file reads as NotSynced.
        File.Delete(marker + ".syncError");
        File.Delete(marker + ".synced");
        Assert.Equal(SyncStatus.NotSynced, sync.GetSyncStatus(l));

        // a cloud path with an empty segment is not synced
        string other = Write(Path.Combine(m_Dir, "other"), "o.txt", "o");
        // The C# literal is A\\B, two backslashes, so the cloud path splits into A, an empty
        // segment and B; o.txt must appear nowhere in the storage.
        await sync.SyncFolderAsync(Path.GetDirectoryName(other), "A\\\\B");
        Assert.Empty(Directory.GetFiles(m_Root, "o.txt", SearchOption.AllDirectories));

        // a root beside another whose name starts with its name keeps its own markers
        await sync.SyncFolderAsync(Path.GetDirectoryName(Write(m_Local + "2", "two.txt", "2")), "Two");
        Assert.True(File.Exists(Marker("Two/two.txt") + ".synced"));

        // folders mapped on another thread while a sync looks its items up in the map
        for (int i = 0; i < 20000; i++)
            sync.MonitorChanges(Path.Combine(m_Dir, "mapped" + i), "Mapped" + i, false, 5000);
        // The 20000 mappings already in place make the map large, so the sync's lookups run while
        // the thread below still adds to it.
        string many = Path.Combine(m_Dir, "many");
        for (int i = 0; i < 20; i++)
            Write(many, i + ".txt", "x");
        Task pass = sync.SyncFolderAsync(many, "Many");
        Thread mapping = new Thread(() =>
        {
            // Mappings keep being added until the sync task completes, with a one-millisecond
            // pause every tenth, so the sync gets time to run alongside.
            for (int i = 20000; !pass.IsCompleted; i++)
            {
                sync.MonitorChanges(Path.Combine(m_Dir, "mapped" + i), "Mapped" + i, false, 5000);
                if (i % 10 == 0)
                    Thread.Sleep(1);
            }
        });
        mapping.Start();
        await pass;
        mapping.Join();
        // All 20 files must reach the cloud despite the concurrent mapping.
        Assert.Equal(20, Directory.GetFiles(Path.Combine(m_Root, "Many")).Length);
    }

    #endregion

    #region CloudSearch

    /// <summary>
    /// Runs one search from the root and blocks until it finishes, then returns the result titles
    /// sorted so that assertions do not rest on listing order.
    /// </summary>
    private static List<string> Search(BaseWebProvider provider, string keywords, bool bRecursive, bool bFolders, string[] include, string[] includeIfNotThese)
    {
        ISearch search = provider.NewSearch(provider.RootFolder);
        search.Keywords = keywords;
        search.Recursive = bRecursive;
        search.IncludeFolders = bFolders;
        search.FileTypeFilter = include.ToList();
        search.FileTypeFilterIfNotThese = includeIfNotThese.ToList();
        search.StartSearch(false);
        search.WaitForCompletion();
        return search.Results.Select(result => result.Model.Title).OrderBy(title => title).ToList();
    }

    [Fact]
    public void SearchRules()
    {
        BaseWebProvider provider = SignedIn();
        Write(m_Root, "a.psd", "a");
        Write(m_Root, "a.png", "a");
        Write(m_Root, "a.tmp", "a");
        Write(m_Root, "Photos/p.png", "p");
        Write(m_Root, "Docs/inner.png", "i");
        Write(m_Root, "Docs/Photo album/q.txt", "q");

        // the include list wins; the other list includes what it does not name, when it names any
        Assert.Equal(new[] { "a.png", "a.psd" }, Search(provider, "*.*", false, false, new[] { ".psd" }, new[] { ".tmp" }));
        // With .psd included and .tmp excluded, a.png passes for not being .tmp and a.tmp is
        // dropped; with the second list empty, only .psd passes.
        Assert.Equal(new[] { "a.psd" }, Search(provider, "*.*", false, false, new[] { ".psd" }, new string[0]));

        // folders are matched by title; subfolders are searched only with recursion
        Assert.Equal(new[] { "Photo album", "Photos" }, Search(provider, "pho", true, true, new[] { ".png" }, new string[0]));
        // *.png holds a wildcard, so it must match a whole name: without recursion only the root's
        // a.png is found.
        Assert.Equal(new[] { "a.png" }, Search(provider, "*.png", false, false, new[] { ".png" }, new string[0]));
        // With recursion the png files in Photos and Docs are found as well.
        Assert.Equal(new[] { "a.png", "inner.png", "p.png" }, Search(provider, "*.png", true, false, new[] { ".png" }, new string[0]));

        // a follow-up page does not list the folders again
        ISearch search = provider.NewSearch(provider.RootFolder);
        // "o" is a plain word, so it matches any part of a name; without recursion only the root
        // folders Docs and Photos match.
        search.Keywords = "o";
        search.IncludeFolders = true;
        search.StartSearch(false);
        search.WaitForCompletion();
        // A second StartSearch on the same search must not add the two folders again.
        search.StartSearch(false);
        search.WaitForCompletion();
        Assert.Equal(new[] { "Docs", "Photos" }, search.Results.Select(result => result.Model.Title).OrderBy(title => title));
    }

    #endregion

    #region CloudFolder

    [Fact]
    public void FolderRules()
    {
        BaseWebProvider provider = SignedIn();
        ISearchFolder root = provider.RootFolder;
        ISearchFolderManipulator folder = root.Manipulator;
        Write(m_Root, "a.png", "a");
        Write(m_Root, "a (2).png", "a");
        string cache = Write(m_Local, "d.png", "d");

        // a.png and a (2).png are taken, so the next free name is a (3).png; a free name comes
        // back as it is.
        Assert.Equal("a (3).png", folder.GetUniqueName("a.png"));
        Assert.Equal("b.png", folder.GetUniqueName("b.png"));

        // CreateFolder reuses a folder of the name unless asked for a unique one
        ISearchFolder docs = folder.CreateFolder("Docs", false);
        Assert.Equal(docs.Path, folder.CreateFolder("Docs", false).Path);
        Assert.Equal("Docs (2)", folder.CreateFolder("Docs", true).Title);

        // DeleteItem: the result, and the change events
        List<string> changes = Changes(root);
        // A name that is not there gives false yet still raises the change event; deleting a real
        // folder also reports Subfolders.
        Assert.False(folder.DeleteItem("none", false));
        Assert.Equal(new[] { "changed" }, changes);
        changes.Clear();
        Assert.True(folder.DeleteItem("Docs (2)", false));
        Assert.Equal(new[] { "changed", "Subfolders" }, changes);
        Assert.DoesNotContain("Docs (2)", root.Subfolders.Select(sub => sub.Title));

        // nested freezes replay each change once, at the outermost unfreeze
        changes.Clear();
        folder.FreezeUpdateEvents();
        folder.FreezeUpdateEvents();
        folder.CreateFolder("X", true);
        folder.CreateFolder("Y", true);
        folder.DeleteItem("a.png", false);
        folder.UnfreezeUpdateEvents();
        Assert.Empty(changes);
        folder.UnfreezeUpdateEvents();
        // Three changes made inside the two freezes come out only at the outer unfreeze, as a
        // single changed and a single Subfolders.
        Assert.Equal(new[] { "changed", "Subfolders" }, changes);

        // ContainsItem: an item of this folder, of another folder, of another provider
        Write(m_Root, "Docs/d.png", "d");
        OtherProvider other = new OtherProvider();
        // IsSignedIn is polled for up to five seconds, as it need not hold right after
        // construction.
        Assert.True(SpinWait.SpinUntil(() => other.IsSignedIn, 5000));
        // Only an item of this folder and of this provider counts; a nested item, or the same path
        // under another provider, does not.
        Assert.True(folder.ContainsItem(Item(provider, "/a (2).png").Model));
        Assert.False(folder.ContainsItem(Item(provider, "/Docs/d.png").Model));
        Assert.False(folder.ContainsItem(Item(other, "/a (2).png").Model));

        // OnTransferFile: an empty answer cancels; an item already here is not copied again
        ITransferTarget target = folder.GetTransferTarget();
        TestTransferContext context = new TestTransferContext { Answer = suggested => "" };
        // An empty answer to the name conflict cancels the transfer.
        Assert.False(target.OnTransferFile(context, Item(provider, "/Docs/d.png").Model, cache));
        context.Answer = suggested => suggested;
        // a (2).png already lies here, so the transfer succeeds without a copy; a.png was deleted
        // during the freeze, leaving only a (2).png at the root.
        Assert.True(target.OnTransferFile(context, Item(provider, "/a (2).png").Model, cache));
        Assert.Equal(new[] { "a (2).png" }, Directory.GetFiles(m_Root).Select(Path.GetFileName));
    }

    #endregion

    #region CloudContentUtils

    [Fact]
    public void ContentUtils()
    {
        BaseWebProvider provider = CreateProvider();
        PeldavelInterop.CloudStorage.Provider storage = ProviderFactory.GetProvider(provider.Guid, (IAuthHandler)provider);
        // GetFileByID throws while the storage is signed out, so Login must come first; with the
        // provider as handler it continues and signs in.
        storage.Login();
        Write(m_Root, "a.txt", "new");
        string target = Write(m_Local, "a.txt", "old");
        PeldavelInterop.CloudStorage.File file = storage.GetFileByID("/a.txt");

        // backup mode: the target is untouched when progress cancels, and the side file always goes
        Assert.False(CloudContentUtils.DownloadFile(target, file, true, (pos, size) => pos == 0));
        Assert.Equal("old", File.ReadAllText(target));
        Assert.False(File.Exists(target + ".download~"));
        Assert.True(CloudContentUtils.DownloadFile(target, file, true));
        Assert.Equal("new", File.ReadAllText(target));
        // With the cloud copy deleted, the download must throw an IOException kind and still leave
        // no .download~ file.
        file.Delete();
        Assert.ThrowsAny<IOException>(() => CloudContentUtils.DownloadFile(target, file, true));
        Assert.False(File.Exists(target + ".download~"));

        Folder root = storage.GetKnownFolder(KnownFolder.Home);
        // The upload keeps the local file's name, putting a.txt back at the root with the content
        // "new".
        Assert.True(CloudContentUtils.UploadFile(target, root));
        Assert.Equal("new", File.ReadAllText(Path.Combine(m_Root, "a.txt")));
        // A progress callback that refuses at once cancels the named upload, and no b.txt is left.
        Assert.False(CloudContentUtils.UploadFile("b.txt", target, root, (pos, size) => false));
        Assert.False(File.Exists(Path.Combine(m_Root, "b.txt")));

        // Nested AggregateExceptions flatten to their inner messages with duplicates dropped: a,
        // b, a gives a, b.
        Exception error = new AggregateException(new Exception("a"), new AggregateException(new Exception("b"), new Exception("a")));
        Assert.Equal(new[] { "a", "b" }, CloudContentUtils.GetErrorList(error));
    }

    #endregion

    #region CloudProvider

    [Fact]
    public void ProviderRules()
    {
        BaseWebProvider provider = SignedIn();
        Write(m_Root, "Docs/a.txt", "a");
        string a = Write(m_Root, "a.txt", "a");
        string b = Write(m_Root, "b.txt", "b");
        string d = Write(m_Root, "d.txt", "d");

        // folder paths carry the provider's prefix
        Assert.Null(provider.GetFolder("/Docs"));
        Assert.Equal("Docs", Folder(provider, "/Docs").Title);

        // DeleteItems skips other providers' items and stops at the first failure
        ISearchResultViewModel othersItem = new WebItemViewModel(new OtherProvider(), Item(provider, "/a.txt").Model);
        Write(m_Root, "c.txt", "c");
        // The item is built while c.txt exists and the file is deleted afterwards, so deleting it
        // must fail.
        ISearchResultViewModel missing = Item(provider, "/c.txt");
        File.Delete(Path.Combine(m_Root, "c.txt"));
        SearchList<ISearchResultViewModel> items = new SearchList<ISearchResultViewModel> { othersItem, Item(provider, "/b.txt"), missing, Item(provider, "/d.txt") };
        // The other provider's item is skipped, b.txt is deleted, the missing item fails and stops
        // the run, so d.txt is never reached and the count is 1.
        Assert.Equal(1, provider.DeleteItems(items));
        Assert.True(File.Exists(a) && File.Exists(d));
        Assert.False(File.Exists(b));

        // a failed download gives no path
        ISearchResultViewModel item = Item(provider, "/Docs/a.txt");
        File.Delete(Path.Combine(m_Root, "Docs", "a.txt"));
        // The download fails because the file is gone, and the path comes back as an empty string
        // rather than null.
        Assert.Equal("", provider.GetLocalPath(item, false, null));

        // a storage that cannot be reached leaves the provider without a title, and it cannot sign in
        Directory.Delete(m_Root, true);
        Assert.Equal("", provider.FeatureID);
        Assert.Equal("", provider.Title);
        Assert.False(provider.SignInController.SignIn(IntPtr.Zero));
    }

    #endregion
}
