/*
 * Adapts a cloud storage backend, obtained from ProviderFactory by Guid, to the search-provider
 * framework. CloudProvider resolves folder paths of the form "<guid>:<id>", builds result items,
 * downloads files to a cached local path and deletes items. Sign-in runs through ShowAuth, which
 * publishes SignInUri and IsSigningIn for the UI. OnNavigated passes each navigated Uri to Login,
 * and SetAuthenticated creates the sync manager and swaps in the real root folder. IsSignedIn is
 * simply whether SyncManager is set, and the refresh token is persisted in the credential store
 * under a key built from Title. CloudSearch walks its scope folder, adding matching subfolders
 * first, sorted by title, and then files that pass the extension lists and RegularExp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Controls.Primitives;

using Providers;
using Cyrofen.Utilities;
using PeldavelInterop.CloudStorage;
using Providers.Helpers;
using System.ComponentModel;

namespace SearchCloudStorage
{
    /// <summary>
    /// Abstract base; the Guid passed to the constructor both selects the backend and forms the
    /// path prefix used by PathToID and IDToPath.
    /// </summary>
    public abstract class CloudProvider : BaseWebProvider, IAuthHandler, ISignInController
    {
        private Guid m_id;
        private PeldavelInterop.CloudStorage.Provider m_CloudProvider;
        private String _RefreshToken;

        public CloudProvider(Guid providerId)
        {
            m_id = providerId;
            // This instance is handed to the factory along with the Guid; it implements
            // IAuthHandler, whose ShowAuth is defined below.
            m_CloudProvider = ProviderFactory.GetProvider(providerId, this);
            m_CloudProvider.SetUICulture(AppBoxInfo.GetInstance().AppUICulture);
            // A placeholder root is used until sign-in; UpdateRootFolder replaces it.
            RootFolder = new UnloadedRootCloudFolder(this);
            SignInController = this;
            SignInUri = null;
            IsSigningIn = false;
            // Routes navigation events raised during sign-in back into Login via OnNavigated.
            Navigated = OnNavigated;
        }

        public override Guid Guid
        {
            get { return m_id; }
        }

        public override bool IsDefaultChecked
        {
            get { return false; }
        }

        public override string FeatureID
        {
            // Empty whenever CheckAvailability fails, and Title and CredentialStoreKey derive from
            // this, so an unavailable provider has the key "Connect/".
            get { return CheckAvailability() ? m_CloudProvider.Name : ""; }
        }

        public override string Title
        {
            get { return FeatureID; }
        }

        public override string LandingPageUnavailableTooltip
        {
            get { return String.Format(Resources.LandingPageUnavailableTooltip, LandingPageTitle); }
        }

        public override bool CanInvert
        {
            get { return true; }
        }

        public override bool RequiresSignInToActivate
        {
            get { return true; }
        }

        public override bool IsRevokeable
        {
            get { return false; }
        }

        public override bool IsAlwaysVisible
        {
            get { return true; }
            // Assignments are ignored; the getter always returns true.
            set { }
        }

        public override bool SupportsChildFolders
        {
            get { return true; }
        }

        public override bool SupportsFixedNumberOfResults
        {
            get { return false; }
        }

        public override ISearchFolder RootFolder { get; protected set; }

        public override bool SupportsTraySync
        {
            get { return true; }
        }

        public override bool CheckAvailability()
        {
            // Available only when the backend exists and reports no error message (null or empty).
            return m_CloudProvider != null && String.IsNullOrEmpty(m_CloudProvider.LastErrorMessage);
        }

        public override ISearch NewSearch(ISearchFolder searchScope)
        {
            return new CloudSearch(this, searchScope);
        }

        public override ISearchFolder GetFolder(string path)
        {
            // The root is matched by its title; every other path must carry PathPrefix, e.g.
            // "<guid>:abc" yields id "abc" and a CloudFolder if the backend knows that id.
            if (path == this.RootFolder.Title)
                return this.RootFolder;

            string id = PathToID(path);
            if (!String.IsNullOrEmpty(id))
            {
                Folder folder = m_CloudProvider.GetFolderByID(id);
                if (folder != null)
                    return new CloudFolder(this, folder);
            }

            return null;
        }

        /// <summary>
        /// Called after every sign-in state change so bindings on RootFolder refresh;
        /// KnownFolderNone is used as the signed-in root.
        /// </summary>
        protected void UpdateRootFolder()
        {
            if (IsSignedIn)
            {
                Folder folder = m_CloudProvider.GetKnownFolder(KnownFolder.KnownFolderNone);
                RootFolder = new CloudFolder(this, folder);
                NotifyPropertyChanged("RootFolder");
            }
            else
            {
                RootFolder = new UnloadedRootCloudFolder(this);
                NotifyPropertyChanged("RootFolder");
            }
        }

        public override ISearchResultViewModel ConstructItem(string providerItemID, string name, AssetType assetType, string description, string websiteUrl, string badgeId, bool bIsComp, string smallImageUrl, string largeImageUrl, List<Tuple<string, string>> unknownAttributes)
        {
            // Returns null when the backend has no file for the id; of the descriptive arguments
            // only unknownAttributes is carried onto the item.
            File file = m_CloudProvider.GetFileByID(providerItemID);
            if (file == null)
                return null;

            ISearchResultViewModel item =  new WebItemViewModel(this, new CloudFile(this, file));
            item.Model.UnknownAttributes = unknownAttributes;
            return item;
        }

        public override string GetLocalPath(ISearchResultViewModel item, bool bQuery, Func<long,long,bool> progressCallback)
        {
            // With bQuery the cached path is returned without downloading. Otherwise the file is
            // downloaded into that path, and any failure (unknown id, DownloadFile returning
            // false, or an exception) turns the result into an empty string. An empty cached path
            // is returned unchanged.
            string sCachedPath = base.GetLocalPathInfo(item);
            if (bQuery)
                return sCachedPath;

            if (!String.IsNullOrEmpty(sCachedPath))
            {
                bool bSuccessful = false;
                PeldavelInterop.CloudStorage.File file = m_CloudProvider.GetFileByID(item.Model.ProviderItemID);
                if (file != null)
                {
                    try
                    {
                        if (CloudContentUtils.DownloadFile(sCachedPath, file, false, progressCallback))
                        {
                            // Downloaded copies are temporary and are removed at shutdown.
                            FileUtils.AddToDeleteOnShutdownList(sCachedPath);
                            bSuccessful = true;
                        }
                    }
                    catch { }
                }
                if (!bSuccessful)
                {
                    sCachedPath = string.Empty;
                }
            }
            return sCachedPath;
        }

        public bool IsSignedIn
        {
            // SyncManager is assigned in SetAuthenticated only when a refresh token is held, and
            // cleared in Signout, so a successful login without a token does not count as signed
            // in.
            get { return SyncManager != null; }
        }

        public bool SignIn(IntPtr hWndParent)
        {
            if (!CheckAvailability())
                return false;

            // Interactive login without a Uri; any status other than Successful just returns
            // false.
            LoginStatus status = m_CloudProvider.Login();
            if (status == LoginStatus.Successful)
                SetAuthenticated();
            return status == LoginStatus.Successful;
        }

        public bool Signout(IntPtr hWndParent)
        {
            // Clears the sign-in UI state and the sync manager but leaves RefreshToken and the
            // stored credential as they are; the result is true once SyncManager is null.
            m_CloudProvider.Logout();

            SignInUri = null;
            IsSigningIn = false;
            SyncManager = null;
            NotifyPropertyChanged("IsSigningIn");
            NotifyPropertyChanged("SignInUri");
            NotifyPropertyChanged("IsSignedIn");
            UpdateRootFolder();

            return !IsSignedIn;
        }

        public void Reauthenticate()
        {
            // Silent sign-in from the stored credential; with no stored token nothing happens.
            _RefreshToken = CredUtils.ReadCredential(CredentialStoreKey);
            if (_RefreshToken != null)
            {
                // Authenticate runs on a task, so SetAuthenticated and its property notifications
                // run there rather than on the caller's thread.
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    try
                    {
                        if (m_CloudProvider != null && m_CloudProvider.Authenticate(_RefreshToken))
                        {
                            SetAuthenticated();
                        }
                    }
                    catch (Exception ex)
                    {
                        String[] errs = CloudContentUtils.GetErrorList(ex);
                        // Any exception from authentication marks the provider unavailable.
                        IsAvailable = false;
                    }
                });
            }
        }

        public void OnNavigated(NavigationEventArgs e)
        {
            // Each navigation Uri is offered to Login; Successful finishes sign-in, Failure resets
            // the sign-in UI, and any other status leaves the sign-in page open for the next
            // navigation.
            LoginStatus status = m_CloudProvider.Login(e.Uri);
            if (status == LoginStatus.Successful)
            {
                SetAuthenticated();
            }
            else if (status == LoginStatus.Failure)
            {
                NotifyPropertyChanged("IsSignedIn");

                SignInUri = null;
                NotifyPropertyChanged("SignInUri");
                IsSigningIn = false;
                NotifyPropertyChanged("IsSigningIn");
                UpdateRootFolder();
            }
        }

        public void SetAuthenticated()
        {
            // The sync manager needs the refresh token, which is expected to arrive through the
            // RefreshToken setter during login.
            if (_RefreshToken != null)
            {
                UserAccountInfo info = m_CloudProvider.UserAccount;
                // Display name falls back from userName to userEmail to the literal "User".
                String sName = info.userName;
                if (String.IsNullOrEmpty(sName))
                    sName = info.userEmail;
                if (String.IsNullOrEmpty(sName))
                    sName = "User";
                SyncManager = new CloudSyncManager(Title, sName, m_CloudProvider);
            }

            // Notifications and the root-folder swap happen even when no token was present.
            NotifyPropertyChanged("IsSignedIn");

            SignInUri = null;
            NotifyPropertyChanged("SignInUri");
            IsSigningIn = false;
            NotifyPropertyChanged("IsSigningIn");
            UpdateRootFolder();
        }

        public PeldavelInterop.CloudStorage.AuthStatus.Result ShowAuth(Uri uri, Int32 width, Int32 height, Func<AuthStatus, AuthStatus.Result> callback)
        {
            // No window is opened here; the Uri and IsSigningIn flag are published for the UI,
            // which reports navigation back through Navigated, and RESULT_CONTINUE lets the
            // backend's flow go on.
            SignInUri = uri;
            NotifyPropertyChanged("SignInUri");
            IsSigningIn = true;
            NotifyPropertyChanged("IsSigningIn");

            return PeldavelInterop.CloudStorage.AuthStatus.Result.RESULT_CONTINUE;
        }

        public virtual string RefreshToken
        {
            get
            {
                return _RefreshToken;
            }
            set
            {
                // A non-empty token is written to the credential store, while null or empty
                // deletes it; the field is updated in both cases. The key depends on Title, so it
                // changes when availability does.
                if (!String.IsNullOrEmpty(value))
                {
                    CredUtils.WriteCredential(this.CredentialStoreKey, value);
                }
                else
                {
                    CredUtils.DeleteCredential(this.CredentialStoreKey);
                }
                _RefreshToken = value;
            }
        }

        internal string PathPrefix
        {
            get
            {
                // Guid.ToString() gives the hyphenated 36-character form, so the prefix is 37
                // characters including the colon.
                return m_id.ToString() + ":";
            }
        }
        internal string PathToID(string path)
        {
            String prefix = PathPrefix;
            // Returns null for paths without this provider's prefix, which GetFolder treats as not
            // found.
            if (path.StartsWith(prefix))
                return path.Substring(prefix.Length);
            else
                return null;
        }
        internal string IDToPath(string id)
        {
            return PathPrefix + id;
        }

        public string CredentialStoreKey
        {
            get
            {
                return "Connect/" + Title;
            }
        }
        public bool IsSigningIn { get; set; }
        public Uri SignInUri { get; set; }
        public Providers.SignInEvent Navigated { get; set; }
        public override bool ShowProgressDialog { get { return true; } }
        public override bool AllowSignOut { get { return true; } }

        public override int DeleteItems(SearchList<ISearchResultViewModel> items)
        {
            // Only items whose provider Guid matches this one are deleted and counted. The first
            // exception ends the whole loop, so the return value is the number deleted before that
            // point; a lookup that yields null or a non-FileSystemObject also throws into the
            // catch.
            int count = 0;
            try
            {
                foreach (var item in items)
                {
                    if (item.Provider.Guid == this.Guid)
                    {
                        FileSystemObject obj = m_CloudProvider.GetObjectByID(item.Model.ProviderItemID) as FileSystemObject;
                        obj.Delete();
                        count++;
                    }
                }
            }
            catch (Exception) { }
            return count;
        }
    }

    /// <summary>
    /// Runs one search over a single CloudFolder scope through the ThreadedSearch handlers, with
    /// paging enabled.
    /// </summary>
    class CloudSearch : ThreadedSearch
    {
        CloudProvider m_Provider;
        CloudFolder m_SearchScope;
        int m_nTotalFolders;
        List<string> m_includeFilterList;
        List<string> m_includeIfNotFilterList;

        public CloudSearch(CloudProvider provider, ISearchFolder searchScope)
        {
            m_Provider = provider;
            // The scope is expected to be a CloudFolder; any other type becomes null here.
            m_SearchScope = searchScope as CloudFolder;
            IncludeNonBrowsable = false;
            SupportsPaging = true;
            // Counts every folder and file added to Results across the run.
            TotalNumberResultsAvail = 0;
        }

        public override void ListenForChanges(bool bListen)
        {
            if (bListen)
            {
                // While listening, any change to the scope folder clears the results and restarts
                // the search through the base class's StartSearch.
                m_SearchScope.CloudFolderChangedEvent += OnSearchScopeContentChanged;
            }
            else
            {
                m_SearchScope.CloudFolderChangedEvent -= OnSearchScopeContentChanged;
            }
        }
        void OnSearchScopeContentChanged(object sender, EventArgs e)
        {
            Results.Clear();
            base.StartSearch(true);
        }
        public override void OnSearch(object sender, DoWorkEventArgs e)
        {
            this.StartSearch();
        }
        /// <summary>
        /// Refresh clears results first, which also lets StartSearch add folders again.
        /// </summary>
        public override void OnRefresh(object sender, DoWorkEventArgs e)
        {
            Results.Clear();
            this.StartSearch();
        }
        private void StartSearch()
        {
            // Nothing runs once cancelled or when there are no search tokens.
            if (CancellationPending) return;
            if (Tokens == null) return;

            this.Progress = 20;

            // Cached contents are dropped so the listing is re-read, and both extension lists are
            // rebuilt for each run.
            m_SearchScope.ClearCache();
            m_includeFilterList = GetFilterListByFileExtensions();
            m_includeIfNotFilterList = GetFilterIfNotTheseListByFileExtensions();
            if (this.IncludeFolders && this.m_SearchScope.Path != null)
            {
                // Folders are added only into an empty result list, so they come before files and
                // are not duplicated on a non-refresh rerun.
                if (this.Results.Count == 0)
                {
                    this.FindFolders(this.Recursive);
                    this.Progress = 50;

                    if (CancellationPending) return;
                }
            }

            this.Search(this.Recursive);
            this.Progress = 100;
        }

        private void SearchFile(PeldavelInterop.CloudStorage.Object entry, bool bRecursive)
        {
            // Folders are descended only in recursive mode, and nested calls take this.Recursive
            // rather than bRecursive; in non-recursive mode folders are skipped here because
            // FindFolders handles them.
            if (bRecursive && entry.Type == PeldavelInterop.CloudStorage.Object.ObjectType.Folder)
            {
                List<PeldavelInterop.CloudStorage.Object> folderContents = (entry as Folder).Objects;
                foreach (PeldavelInterop.CloudStorage.Object obj in folderContents)
                {
                    SearchFile(obj, this.Recursive);
                }
            }
            else if (entry.Type == PeldavelInterop.CloudStorage.Object.ObjectType.File)
            {
                File file_entry = entry as File;
                // A file needs an accepted extension and a RegularExp match on its name to be
                // added.
                if (this.CheckExtension(file_entry.Name))
                {
                    if (!this.RegularExp.Match(file_entry.Name).Success)
                        return;

                    this.Results.Add(new WebItemViewModel(m_Provider, new CloudFile(m_Provider, file_entry)));
                    TotalNumberResultsAvail++;
                }
            }
        }

        private void Search(bool bRecursive)
        {
            if (this.CancellationPending)
                return;

            try
            {
                // An exception anywhere in enumeration abandons the remaining entries, and results
                // already added are kept.
                List<PeldavelInterop.CloudStorage.Object> contents = m_SearchScope.Contents;
                foreach (PeldavelInterop.CloudStorage.Object obj in contents)
                {
                    SearchFile(obj, bRecursive);
                }
            }
            catch (Exception) { }
        }

        private Boolean CheckExtension(String filename)
        {
            // Compared case-insensitively, with the dot included. With include [".jpg"] and
            // exclude-if-not [".tmp"]: "a.jpg" passes via include, "b.png" passes because it is
            // not ".tmp", and "c.tmp" fails. When the second list is empty, only the include list
            // decides.
            Boolean bret = false;
            if (filename != null)
            {
                String ext = System.IO.Path.GetExtension(filename);
                bret = m_includeFilterList.Contains(ext, StringComparer.InvariantCultureIgnoreCase);
                if (m_includeIfNotFilterList.Count > 0 && !bret)
                {
                     bret = !m_includeIfNotFilterList.Contains(ext, StringComparer.InvariantCultureIgnoreCase);
                }
            }
            return bret;
        }

        private void FindFolders(bool bRecursive)
        {
            SearchList<ISearchFolder> folderList = new SearchList<ISearchFolder>();

            SearchSubfolders(bRecursive, m_SearchScope, ref folderList);

            // The folder count is taken after sorting and before the folders are appended as
            // results.
            folderList.Sort(new SortFoldersByTitle());

            m_nTotalFolders = folderList.Count;
            foreach (CloudFolder result in folderList)
            {
                Results.Add(new WebItemViewModel(m_Provider, result));
                TotalNumberResultsAvail++;
            }
        }
        private void SearchSubfolders(bool bRecursive, ISearchFolder searchFolder, ref SearchList<ISearchFolder> folderList)
        {
            if (searchFolder.Subfolders == null)
                return;

            // Non-recursive "*.*" takes the scope's Subfolders list as is, replacing folderList,
            // which is why it is passed by ref. Otherwise each title is matched against RegularExp
            // (no matches if it is null), and recursion visits every subfolder whether or not it
            // matched.
            if (!bRecursive && Keywords == "*.*")
            {
                folderList = searchFolder.Subfolders;
            }
            else
            {
                foreach (CloudFolder folder in searchFolder.Subfolders)
                {
                    // Cancellation stops only the current level's loop; outer levels check again
                    // on their next folder.
                    if (CancellationPending)
                    {
                        break;
                    }
                    if (RegularExp != null && RegularExp.Match(folder.Title).Success)
                    {
                        folderList.Add(folder);
                    }
                    if (bRecursive)
                    {
                        SearchSubfolders(bRecursive, folder, ref folderList);
                    }
                }
            }
        }


        public override bool CanAcceptFileDrops
        {
            get { return true; }
        }
        public override bool CanAcceptFolderDrops
        {
            get { return true; }
        }

        public override ISearchFolder Scope
        {
            get
            {
                return m_SearchScope;
            }
        }
    }
}
