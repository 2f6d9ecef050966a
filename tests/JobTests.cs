/*
 * Tests the cloud storage provider through the calls the host makes, one job per test: identity,
 * sign-in and sign-out, browsing, searching, renaming, opening, deleting, dropping, transferring
 * and tray sync. HostTest gives each test its own temporary folder. Files written under m_Root
 * stand for the cloud storage, because CLOUD_STORAGE_ROOT points there, and m_Local stands for the
 * user's disk. Most tests start from SignedIn, since only a signed-in provider has a root with a
 * Manipulator and a SyncManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using Cyrofen.Utilities;
using Providers;
using Providers.Helpers;
using SearchCloudStorage;
using Xunit;

/// <summary>
/// One test a job, from where the host starts.
/// </summary>
public class JobTests : HostTest
{
    /// <summary>
    /// The key under which sign-in keeps its credential in CredUtils; SignIn expects it written,
    /// SignOut expects it gone, and SignInAgainAtStart overwrites it with a bad token.
    /// </summary>
    private const string CredentialKey = "Connect/OneDrive";

    [Fact]
    public void ProviderIdentity()
    {
        BaseWebProvider provider = CreateProvider();

        Assert.Equal(new Guid("15baa3d5-b06b-462a-8a8b-3568a5069ba7"), provider.Guid);
        Assert.Equal("OneDrive", provider.Title);
        Assert.Equal("OneDrive", provider.FeatureID);
        Assert.Equal("Manage and search your documents on your OneDrive", provider.LandingPageShortText);
        Assert.Equal("View and download your documents from your OneDrive in your Find files and content window.", provider.LandingPageLongText);
        Assert.Equal("OneDrive is currently unavailable.", provider.LandingPageUnavailableTooltip);
        Assert.Equal("pack://application:,,,/SearchCloudStorage;component/OneDriveIcon.ico", provider.Icon.OriginalString);
        Assert.Equal("pack://application:,,,/SearchCloudStorage;component/OneDriveLogo.png", provider.Logo.OriginalString);
        // the pack URIs name parts of the assembly
        using (ResourceReader reader = new ResourceReader(typeof(CloudProvider).Assembly.GetManifestResourceStream("SearchCloudStorage.g.resources")))
        {
            // The pack URIs must match the entries of the assembly's g.resources stream; the keys
            // are compared in lower case and sorted, so the order of the resources does not
            // matter.
            Assert.Equal(new[] { "onedriveicon.ico", "onedrivelogo.png" }, reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).OrderBy(key => key));
        }
        Assert.True(provider.AllowItemsModification && provider.AllowListingItemProperties && provider.AllowAddingItemsToFavorites
            && provider.AllowFoldersDrag && provider.IsRevokeable && provider.AllowSignOut && provider.RequiresSignInToActivate
            && provider.SupportsChildFolders && provider.SupportsTraySync && provider.IsAlwaysVisible);
        Assert.False(provider.IsDefaultChecked || provider.SupportsFixedNumberOfResults);

        // Before sign-in the root is a placeholder named UnloadedRootCloudFolder, titled OneDrive,
        // with no children and no Manipulator, so nothing can be dropped into it.
        ISearchFolder root = provider.RootFolder;
        Assert.Equal("UnloadedRootCloudFolder", root.GetType().Name);
        Assert.Equal("OneDrive", root.Path);
        Assert.False(root.HasChildren);
        Assert.Null(root.Manipulator);
    }

    [Fact]
    public void SignIn()
    {
        BaseWebProvider provider = CreateProvider();
        ISignInController signIn = provider.SignInController;
        List<Uri> shown = new List<Uri>();
        // Records every SignInUri the provider announces, so the test can check that one was shown
        // during sign-in and cleared afterwards.
        provider.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == "SignInUri")
                shown.Add(signIn.SignInUri);
        };

        Assert.True(signIn.SignIn(IntPtr.Zero));

        // The first announced URI is non-null, while the one read after SignIn returns is null.
        Assert.NotNull(shown.First());
        Assert.Null(signIn.SignInUri);
        Assert.True(signIn.IsSignedIn);
        Assert.False(signIn.IsSigningIn);
        Assert.NotNull(CredUtils.ReadCredential(CredentialKey));
        // Sign-in also creates the SyncManager and replaces the root with a loaded folder that has
        // a Manipulator.
        Assert.NotNull(provider.SyncManager);
        Assert.Equal("OneDrive", provider.RootFolder.Title);
        Assert.NotNull(provider.RootFolder.Manipulator);
    }

    [Fact]
    public void SignOut()
    {
        BaseWebProvider provider = SignedIn();

        // Sign-out undoes all of SignIn: the credential, the SyncManager and the loaded root.
        Assert.True(provider.SignInController.Signout(IntPtr.Zero));

        Assert.Null(CredUtils.ReadCredential(CredentialKey));
        Assert.False(provider.SignInController.IsSignedIn);
        Assert.Null(provider.SyncManager);
        Assert.Equal("UnloadedRootCloudFolder", provider.RootFolder.GetType().Name);
    }

    [Fact]
    public void SignInAgainAtStart()
    {
        // Leaves a stored credential for the providers created next in this test.
        SignedIn();

        BaseWebProvider again = CreateProvider();
        // A new provider signs in from the stored credential on its own, and not before the
        // constructor returns, so the test polls for up to 5000 ms.
        Assert.True(SpinWait.SpinUntil(() => again.RootFolder.Manipulator != null, 5000));
        Assert.True(again.SignInController.IsSignedIn);

        // With CanUseInternet false a new provider stays signed out; the 300 ms sleep gives a
        // background attempt time to run.
        AppBoxInfo.GetInstance().CanUseInternet = false;
        BaseWebProvider offline = CreateProvider();
        Thread.Sleep(300);
        Assert.False(offline.SignInController.IsSignedIn);
        // AppBoxInfo is one shared instance, so the flag is restored for the rest of the test and
        // for the tests after it.
        AppBoxInfo.GetInstance().CanUseInternet = true;

        // A stored token that cannot be used makes the start-up sign-in fail, which shows as
        // IsAvailable turning false.
        CredUtils.WriteCredential(CredentialKey, "not a token");
        BaseWebProvider failing = CreateProvider();
        Assert.True(SpinWait.SpinUntil(() => !failing.IsAvailable, 5000));
        Assert.False(failing.SignInController.IsSignedIn);
    }

    [Fact]
    public void BrowseFolders()
    {
        BaseWebProvider provider = SignedIn();
        Directory.CreateDirectory(Path.Combine(m_Root, "b"));
        Directory.CreateDirectory(Path.Combine(m_Root, "A", "Sub"));
        Write(m_Root, "c/f.txt", "f");
        ISearchFolder root = provider.RootFolder;

        // The folders were made in the order b, A, c but are listed sorted by name.
        Assert.Equal(new[] { "A", "b", "c" }, root.Subfolders.Select(folder => folder.Title));
        // c holds only a file yet reports children, while the empty b does not, so files count
        // towards HasChildren.
        Assert.Equal(new[] { true, false, true }, root.Subfolders.Select(folder => folder.HasChildren));
        ISearchFolder sub = root.FindSubfolder("A").FindSubfolder("Sub");
        // FullDisplayName joins titles with backslashes under the provider title, while Path is
        // the provider Guid, a colon and a slash path, e.g. "<guid>:/A/Sub".
        Assert.Equal("OneDrive\\A\\Sub", sub.FullDisplayName);
        Assert.Equal(provider.Guid + ":/A/Sub", sub.Path);
        // GetFolder accepts the root's title and returns the same root instance; for deeper
        // folders it takes the Path form.
        Assert.Same(root, provider.GetFolder("OneDrive"));
        Assert.Equal("OneDrive\\A\\Sub", provider.GetFolder(sub.Path).FullDisplayName);
        Assert.Equal(provider.Icon, root.Icon);
    }

    [Fact]
    public void SearchFolder()
    {
        BaseWebProvider provider = SignedIn();
        Write(m_Root, "a.png", "a");
        Write(m_Root, "b.txt", "b");
        Write(m_Root, "Docs/c.png", "c");
        string local = Write(m_Local, "d.png", "d");

        // "*.png" contains a wildcard, so it must match the whole name. Recursive reaches
        // Docs/c.png, and b.txt is left out.
        ISearch search = provider.NewSearch(provider.RootFolder);
        search.Keywords = "*.png";
        search.Recursive = true;
        search.FileTypeFilter = new List<string> { ".png" };
        search.StartSearch(false);
        search.WaitForCompletion();
        // Results are sorted by title before comparing because the background search fills them in
        // no fixed order.
        Assert.Equal(new[] { "a.png", "c.png" }, search.Results.Select(result => result.Model.Title).OrderBy(title => title));

        // a change in the scope restarts the search
        search.ListenForChanges(true);
        // Copying the local d.png into the scope through its Manipulator uploads it. While the
        // search listens for changes, this restarts the search, and WaitForCompletion then waits
        // for the new pass.
        search.Scope.Manipulator.Copy("d.png", local, false, null);
        search.WaitForCompletion();
        search.ListenForChanges(false);
        Assert.Equal(new[] { "a.png", "c.png", "d.png" }, search.Results.Select(result => result.Model.Title).OrderBy(title => title));
    }

    [Fact]
    public void Rename()
    {
        BaseWebProvider provider = SignedIn();
        Write(m_Root, "Docs/a.txt", "a");

        // Setting Title on an item's model renames the stored file in place, within the same
        // folder.
        Item(provider, "/Docs/a.txt").Model.Title = "b.txt";
        Assert.True(File.Exists(Path.Combine(m_Root, "Docs", "b.txt")));
        Assert.False(File.Exists(Path.Combine(m_Root, "Docs", "a.txt")));

        ISearchFolder docs = Folder(provider, "/Docs");
        // Renaming a folder moves the directory, and its display name and Path follow the new
        // title.
        docs.Title = "Papers";
        Assert.True(Directory.Exists(Path.Combine(m_Root, "Papers")));
        Assert.Equal("OneDrive\\Papers", docs.FullDisplayName);
        Assert.Equal(provider.Guid + ":/Papers", docs.Path);
    }

    [Fact]
    public void OpenFile()
    {
        BaseWebProvider provider = SignedIn();
        Write(m_Root, "Docs/a.txt", "hello");
        ISearchResultViewModel item = Item(provider, "/Docs/a.txt");

        // With bQuery true, GetLocalPath only names the cache path, keeping the item's file name,
        // and downloads nothing.
        string cached = provider.GetLocalPath(item, true, null);
        Assert.Equal("a.txt", Path.GetFileName(cached));
        Assert.False(File.Exists(cached));

        long size = -1;
        // With bQuery false, the same path is returned after the download, and the progress
        // callback receives the file's full length: 5 for "hello".
        Assert.Equal(cached, provider.GetLocalPath(item, false, (pos, length) => { size = length; return true; }));
        Assert.Equal("hello", File.ReadAllText(cached));
        Assert.Equal(5, size);
    }

    [Fact]
    public void Favourites()
    {
        BaseWebProvider provider = SignedIn();
        Write(m_Root, "Docs/a.txt", "a");
        List<Tuple<string, string>> attributes = new List<Tuple<string, string>> { Tuple.Create("tag", "x") };

        // ConstructItem builds a view model whose Model carries the given id and title.
        ISearchResultViewModel item = provider.ConstructItem("/Docs/a.txt", "a.txt", AssetType.Photo, null, null, null, false, null, null, attributes);

        Assert.Same(provider, item.Provider);
        Assert.Equal("/Docs/a.txt", item.Model.ProviderItemID);
        Assert.Equal("a.txt", item.Model.Title);
        // The attribute list is kept as the same instance, not a copy.
        Assert.Same(attributes, item.Model.UnknownAttributes);
        // An id with no stored file gives null instead of an item.
        Assert.Null(Item(provider, "/Docs/none.txt"));
    }

    [Fact]
    public void Delete()
    {
        BaseWebProvider provider = SignedIn();
        string a = Write(m_Root, "a.txt", "a");
        string b = Write(m_Root, "b.txt", "b");
        string c = Write(m_Root, "c.txt", "c");

        SearchList<ISearchResultViewModel> items = new SearchList<ISearchResultViewModel> { Item(provider, "/a.txt"), Item(provider, "/b.txt") };
        // DeleteItems returns how many items it deleted: here both of the two.
        Assert.Equal(2, provider.DeleteItems(items));
        // The manipulator deletes by name within its own folder.
        Assert.True(provider.RootFolder.Manipulator.DeleteItem("c.txt", false));

        Assert.False(File.Exists(a) || File.Exists(b) || File.Exists(c));
    }

    [Fact]
    public void DropFilesAndMakeFolders()
    {
        BaseWebProvider provider = SignedIn();
        string local = Write(m_Local, "a.png", "a");
        ISearchFolderManipulator root = provider.RootFolder.Manipulator;
        List<string> changes = Changes(provider.RootFolder);

        // While frozen, the two copies raise no events; unfreezing delivers a single "changed"
        // event and no property changes.
        root.FreezeUpdateEvents();
        // GetUniqueName returns "a.png" while that name is free; after the first copy it returns
        // "a (2).png", so the second copy does not overwrite the first.
        Assert.True(root.Copy(root.GetUniqueName("a.png"), local, false, null));
        Assert.True(root.Copy(root.GetUniqueName("a.png"), local, false, null));
        Assert.Empty(changes);
        root.UnfreezeUpdateEvents();
        Assert.Equal(new[] { "changed" }, changes);

        Assert.True(File.Exists(Path.Combine(m_Root, "a (2).png")));
        Assert.True(root.ContainsItem("a (2).png"));
        Assert.Equal("a.png", root.GetItem("a.png").FileName);
        // A folder made through the manipulator gets a Path of the same Guid-colon-slash form as
        // browsed folders.
        Assert.Equal(provider.Guid + ":/New", root.CreateFolder("New", false).Path);
        Assert.True(Directory.Exists(Path.Combine(m_Root, "New")));
        // Links cannot be made here; CreateLinkTo returns false.
        Assert.False(root.CreateLinkTo(root.GetItem("a.png"), true));
    }

    [Fact]
    public void Transfer()
    {
        BaseWebProvider provider = SignedIn();
        Write(m_Root, "Docs/a.txt", "a");
        Write(m_Root, "Docs/Sub/b.txt", "b");
        Directory.CreateDirectory(Path.Combine(m_Root, "Out"));
        ITransferTarget target = Folder(provider, "/Out").Manipulator.GetTransferTarget();
        TestTransferContext context = new TestTransferContext();

        Assert.True(target.TransferItemTo(context, Item(provider, "/Docs/a.txt").Model, false));
        // The context answers the name conflict with the suggested name, so the second copy lands
        // as "a (2).txt".
        Assert.True(target.TransferItemTo(context, Item(provider, "/Docs/a.txt").Model, false));
        Assert.Equal("a", File.ReadAllText(Path.Combine(m_Root, "Out", "a (2).txt")));

        // Moving a folder copies its whole tree, including Sub/b.txt, and then removes the source
        // directory.
        Assert.True(target.TransferItemTo(context, Folder(provider, "/Docs").SearchResultItem, true));
        Assert.Equal("b", File.ReadAllText(Path.Combine(m_Root, "Out", "Docs", "Sub", "b.txt")));
        Assert.True(File.Exists(Path.Combine(m_Root, "Out", "Docs", "a.txt")));
        Assert.False(Directory.Exists(Path.Combine(m_Root, "Docs")));

        // With cancellation pending, the transfer returns false, and neither this nor the earlier
        // transfers reported an error.
        context.CancellationPending = true;
        Assert.False(target.TransferItemTo(context, Item(provider, "/Out/Docs/a.txt").Model, false));
        Assert.Empty(context.Errors);
    }

    [Fact]
    public async Task TraySync()
    {
        BaseWebProvider provider = SignedIn();
        ISyncManager sync = provider.SyncManager;
        string l = Write(m_Local, "l.txt", "local");
        Write(m_Local, "Sub/s.txt", "sub");
        Write(m_Local, "x.txt", "local x");
        Write(m_Root, "Tray/c.txt", "cloud");
        Write(m_Root, "Tray/x.txt", "cloud x");
        List<string> statuses = new List<string>();
        // The list is locked in case the status callback runs on more than one thread.
        sync.NotifySyncStatusEvent = (path, status) => { lock (statuses) statuses.Add(Path.GetFileName(path) + " " + status); };

        await sync.SyncFolderAsync(m_Local, "Tray");

        Assert.Equal("sub", File.ReadAllText(Path.Combine(m_Root, "Tray", "Sub", "s.txt")));
        Assert.Equal("cloud", File.ReadAllText(Path.Combine(m_Local, "c.txt")));
        Assert.Equal("local x", File.ReadAllText(Path.Combine(m_Root, "Tray", "x.txt")));
        Assert.Equal("cloud x", File.ReadAllText(Path.Combine(m_Local, "x(2).txt")));
        Assert.Equal(SyncStatus.Synced, sync.GetSyncStatus(l));
        // Each file is reported as Syncing and then Synced; only l.txt's reports are checked.
        Assert.Equal(new[] { "l.txt Syncing", "l.txt Synced" }, statuses.Where(status => status.StartsWith("l.txt")));

        // deleted locally, unchanged in the cloud: deleted in the cloud
        File.Delete(l);
        await sync.SyncFolderAsync(m_Local, "Tray");
        Assert.False(File.Exists(Path.Combine(m_Root, "Tray", "l.txt")));

        string n = Write(m_Local, "n.txt", "n");
        // SyncFileAsync uploads a single file into the given cloud folder.
        await sync.SyncFileAsync(n, "Tray");
        Assert.Equal("n", File.ReadAllText(Path.Combine(m_Root, "Tray", "n.txt")));

        // a missing cloud root clears the markers: the next timed pass uploads again, deleting nothing
        Directory.Delete(Path.Combine(m_Root, "Tray"), true);
        // Starts timed passes with 100 as the interval. The test polls for up to 10000 ms until
        // both the top-level and the nested files are back in the cloud.
        sync.MonitorChanges(m_Local, "Tray", true, 100);
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(m_Root, "Tray", "n.txt"))
            && File.Exists(Path.Combine(m_Root, "Tray", "Sub", "s.txt")), 10000));
        sync.MonitorChanges(m_Local, "Tray", false, 100);
        // The local file survives the pass even though the cloud copy had been deleted, because
        // the cleared markers make the pass upload instead of delete.
        Assert.True(File.Exists(n));
    }
}
