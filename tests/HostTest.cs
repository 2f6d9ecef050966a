using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Cyrofen.Utilities;
using Providers;
using SearchCloudStorage;
using Xunit;

// The tests share the storage folder and application data settings of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts as the host does, on a storage folder and application data of its own.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected readonly string m_Dir;
    protected readonly string m_Root;
    protected readonly string m_Local;

    static HostTest()
    {
        // a WPF host registers the pack scheme of the providers' images
        UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
    }

    protected HostTest()
    {
        m_Dir = Directory.CreateTempSubdirectory("cloud-tests").FullName;
        m_Root = Path.Combine(m_Dir, "root");
        m_Local = Path.Combine(m_Dir, "local");
        Environment.SetEnvironmentVariable("CLOUD_STORAGE_ROOT", m_Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(m_Dir, "appdata"));
        AppBoxInfo.GetInstance().CanUseInternet = true;
    }

    public void Dispose()
    {
        Directory.Delete(m_Dir, true);
    }

    /// <summary>
    /// The host finds the provider by its attribute and creates it.
    /// </summary>
    protected static BaseWebProvider CreateProvider()
    {
        Type type = typeof(CloudProvider).Assembly.GetTypes().Single(t => t.GetCustomAttribute<SearchProviderAttribute>() != null);
        return (BaseWebProvider)Activator.CreateInstance(type);
    }

    protected static BaseWebProvider SignedIn()
    {
        BaseWebProvider provider = CreateProvider();
        Assert.True(provider.SignInController.SignIn(IntPtr.Zero));
        return provider;
    }

    /// <summary>
    /// Writes a file under a folder, making the folders on the way.
    /// </summary>
    protected static string Write(string folder, string relativePath, string text)
    {
        string path = Path.Combine(folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    protected static ISearchFolder Folder(BaseWebProvider provider, string id)
    {
        return provider.GetFolder(provider.Guid + ":" + id);
    }

    protected static ISearchResultViewModel Item(BaseWebProvider provider, string id)
    {
        return provider.ConstructItem(id, null, AssetType.Unknown, null, null, null, false, null, null, null);
    }

    /// <summary>
    /// Records a folder's change events as "changed" and its property changes by name.
    /// </summary>
    protected static List<string> Changes(ISearchFolder folder)
    {
        List<string> changes = new List<string>();
        folder.GetType().GetEvent("CloudFolderChangedEvent").AddEventHandler(folder, new EventHandler((s, e) => changes.Add("changed")));
        ((INotifyPropertyChanged)folder).PropertyChanged += (s, e) => changes.Add(e.PropertyName);
        return changes;
    }
}

/// <summary>
/// The host's side of a transfer: answers name conflicts through Answer and records errors.
/// </summary>
class TestTransferContext : ITransferContext
{
    public Func<string, string> Answer = suggested => suggested;
    public List<string> Errors = new List<string>();

    public bool Progress(ITransferTarget target, ISearchResultItem item, long pos, long size)
    {
        return true;
    }

    public string GetNameConflictResolution(ITransferTarget target, ISearchResultItem existing, ISearchResultItem src, string suggestedName)
    {
        return Answer(suggestedName);
    }

    public void OnError(string message)
    {
        Errors.Add(message);
    }

    public bool CancellationPending { get; set; }
    public bool IsPreparing { get; set; }
}
