// Stand-in for the host program's plug-in framework (namespace Providers): the attribute, enums,
// delegates and interfaces through which the host finds, drives and is called by a search provider.
// The host itself is not here; these hold only what src/ and the example host call.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Providers
{
    /// <summary>
    /// Marks a class that the host creates as a search provider.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SearchProviderAttribute : Attribute
    {
    }

    public enum AssetType
    {
        Unknown,
        Metadata,
        VectorPattern,
        BitmapPattern,
        PhotoFrame,
        ImageList,
        Vector,
        Photo,
        CovertTemplate,
        Font,
        PhotoObject,
        Fill
    }

    public static class SearchProviders
    {
        /// <summary>
        /// The host's own content provider.
        /// </summary>
        public static readonly Guid kCyrofenContentGuid = new Guid("0b6f3c1e-2d4a-4f5b-9c7d-8e1f2a3b4c5d");
    }

    public class PropertyChangeNotifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    #region sign-in and tray sync

    public enum SyncStatus
    {
        NotSynced,
        Syncing,
        Synced,
        SyncError
    }

    public delegate void NotifySyncStatusEvent(string localPath, SyncStatus status);

    public interface ISyncManager
    {
        void MonitorChanges(string localPath, string cloudPath, bool bMonitorChanges, int syncFrequency);
        NotifySyncStatusEvent NotifySyncStatusEvent { get; set; }
        bool NotifySyncStatus(string localPath, SyncStatus status);
        SyncStatus GetSyncStatus(string localPath);
        System.Threading.Tasks.Task SyncFileAsync(string localFilePath, string cloudPath);
        System.Threading.Tasks.Task SyncFolderAsync(string localPath, string cloudPath);
    }

    public delegate void SignInEvent(System.Windows.Navigation.NavigationEventArgs e);

    public interface ISignInController
    {
        bool SignIn(IntPtr hWndParent);
        bool Signout(IntPtr hWndParent);
        bool IsSignedIn { get; }
        bool IsSigningIn { get; }
        Uri SignInUri { get; }
        SignInEvent Navigated { get; }
    }

    #endregion

    #region folders and items

    public class SearchList<T> : List<T>
    {
    }

    public class SortFoldersByTitle : IComparer<ISearchFolder>
    {
        public int Compare(ISearchFolder x, ISearchFolder y)
        {
            return StringComparer.CurrentCultureIgnoreCase.Compare(x.Title, y.Title);
        }
    }

    public interface ISearchResultItem
    {
        Guid ProviderID { get; }
        string FileName { get; }
    }

    public interface ITransferSource
    {
        bool OnTransfer(ITransferContext context, ITransferTarget target, bool bMove);
    }

    /// <summary>
    /// The host's side of a transfer: progress (false stops it), the answer to a name conflict
    /// (empty cancels), errors and cancellation.
    /// </summary>
    public interface ITransferContext
    {
        bool Progress(ITransferTarget target, ISearchResultItem item, long pos, long size);
        string GetNameConflictResolution(ITransferTarget target, ISearchResultItem existing, ISearchResultItem src, string suggestedName);
        void OnError(string message);
        bool CancellationPending { get; }
        bool IsPreparing { get; }
    }

    public interface ITransferTarget
    {
        ISearchFolder TargetFolder { get; }
        bool CanAcceptItem(ISearchResultItem srcItem, bool bDirectTransferQuery);
        bool TransferItemTo(ITransferContext context, ISearchResultItem srcItem, bool bMove);
        bool OnTransferFile(ITransferContext context, ISearchResultItem srcItem, string cache);
        ITransferTarget OnTransferFolder(ITransferContext context, ISearchResultItem srcItem);
    }

    public interface ISearchFolder
    {
        string Title { get; set; }
        string FullDisplayName { get; }
        string Path { get; }
        object Icon { get; }
        bool LoadChildrenOnDemand { get; }
        bool AreChildrenLoaded { get; }
        bool HasChildren { get; }
        bool CanAcceptFileDrops { get; }
        bool CanAcceptFolderDrops { get; }
        bool IsReadOnly { get; }
        SearchList<ISearchFolder> Subfolders { get; }
        ISearchFolder FindSubfolder(string pathToFind);
        ISearchFolderManipulator Manipulator { get; }
        ISearchResultItem SearchResultItem { get; }
        bool CanInvert { get; }
    }

    public interface ISearchFolderManipulator
    {
        ISearchFolder ManipulatedFolder { get; }
        ITransferTarget GetTransferTarget();
        bool ContainsItem(string name);
        bool ContainsItem(ISearchResultItem item);
        ISearchResultItem GetItem(string name);
        string GetUniqueName(string name);
        bool DeleteItem(string name, bool bWarn);
        bool Copy(string name, string path, bool bWarn, Func<long, long, bool> progressCallback);
        ISearchFolder CreateFolder(string name, bool bCreateUniqueName);
        void FreezeUpdateEvents();
        void UnfreezeUpdateEvents();
        bool CreateLinkTo(ISearchResultItem srcItem, bool bCheckOnly);
    }

    /// <summary>
    /// What the host's properties panel shows of a file or a folder.
    /// </summary>
    public class ItemProperties
    {
        public enum ObjectType
        {
            File,
            Folder
        }

        public ObjectType objType;
        public string Title;
        public string Type;
        public long? Size;
        public DateTime? Created;
        public DateTime? Modified;
        public DateTime? Added;
        public DateTime? DateTaken;
        public string Attribs;
        public string Path;
        public System.Windows.Size Dimensions;
        public int? SubFoldersCount;
        public int? SubFilesCount;
    }

    public interface ISearchResultViewModel
    {
        WebItem Model { get; }
        BaseWebProvider Provider { get; }
    }

    public class WebItemViewModel : ISearchResultViewModel
    {
        public WebItemViewModel(BaseWebProvider provider, WebItem model)
        {
            Provider = provider;
            Model = model;
        }

        public WebItem Model { get; private set; }
        public BaseWebProvider Provider { get; private set; }
    }

    #endregion

    /// <summary>
    /// A search that the host starts in one folder and whose results it shows as they come.
    /// </summary>
    public interface ISearch
    {
        string Keywords { get; set; }
        bool Recursive { get; set; }
        bool IncludeFolders { get; set; }
        List<string> FileTypeFilter { get; set; }
        List<string> FileTypeFilterIfNotThese { get; set; }
        SearchList<ISearchResultViewModel> Results { get; }
        ISearchFolder Scope { get; }
        void StartSearch(bool bRefresh);
        void WaitForCompletion();
        void ListenForChanges(bool bListen);
    }
}
