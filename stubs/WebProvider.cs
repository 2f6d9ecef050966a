// Stand-in for the host program's plug-in framework (namespace Providers): the base classes of a web
// search provider and of its items and folders. The host itself is not here; these hold only what
// src/ and the example host call, and do for real the parts that src/ hands its work to: a file's
// transfer, a rename through the properties panel and the host's download cache.
using System;
using System.Collections.Generic;
using System.IO;
using Cyrofen.Utilities;
using Providers.Helpers;

namespace Providers
{
    public abstract class BaseWebProvider : PropertyChangeNotifier
    {
        private bool m_bIsAvailable = true;

        #region identity and landing page

        public abstract Guid Guid { get; }
        public abstract string FeatureID { get; }
        public abstract string Title { get; }
        public abstract Uri Icon { get; }
        public abstract Uri Logo { get; }
        public abstract string LandingPageShortText { get; }
        public abstract string LandingPageLongText { get; }
        public abstract string LandingPageUnavailableTooltip { get; }
        public abstract string TermsOfUse { get; }

        public string LandingPageTitle
        {
            get { return Title; }
        }

        #endregion

        #region flags

        public abstract bool IsDefaultChecked { get; }
        public abstract bool CanInvert { get; }
        public abstract bool RequiresSignInToActivate { get; }
        public abstract bool IsRevokeable { get; }
        public abstract bool IsAlwaysVisible { get; set; }
        public abstract bool SupportsChildFolders { get; }
        public abstract bool SupportsFixedNumberOfResults { get; }
        public abstract bool SupportsTraySync { get; }
        public abstract bool ShowProgressDialog { get; }
        public abstract bool AllowSignOut { get; }
        public abstract bool AllowItemsModification { get; }
        public abstract bool AllowListingItemProperties { get; }
        public abstract bool AllowAddingItemsToFavorites { get; }
        public abstract bool AllowFoldersDrag { get; }

        #endregion

        #region availability, sign-in and sync

        public ISignInController SignInController { get; protected set; }
        public ISyncManager SyncManager { get; protected set; }

        public bool IsAvailable
        {
            get { return m_bIsAvailable; }
            set
            {
                m_bIsAvailable = value;
                NotifyPropertyChanged("IsAvailable");
            }
        }

        public abstract bool CheckAvailability();

        public void ResetIsAvailable()
        {
            IsAvailable = CheckAvailability();
        }

        #endregion

        #region folders, searches and items

        public abstract ISearchFolder RootFolder { get; protected set; }
        public abstract ISearch NewSearch(ISearchFolder searchScope);
        public abstract ISearchFolder GetFolder(string path);
        public abstract ISearchResultViewModel ConstructItem(string providerItemID, string name, AssetType assetType, string description, string websiteUrl, string badgeId, bool bIsComp, string smallImageUrl, string largeImageUrl, List<Tuple<string, string>> unknownAttributes);
        public abstract string GetLocalPath(ISearchResultViewModel item, bool bQuery, Func<long, long, bool> progressCallback);
        public abstract int DeleteItems(SearchList<ISearchResultViewModel> items);

        /// <summary>
        /// The path that the item's file takes in the host's download cache.
        /// </summary>
        public string GetLocalPathInfo(ISearchResultViewModel item)
        {
            string cacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                AppBoxInfo.GetInstance().AppUserPathDir, "Download Cache");
            Directory.CreateDirectory(cacheFolder);
            return Path.Combine(cacheFolder, item.Model.FileName);
        }

        #endregion
    }

    public class WebItem : PropertyChangeNotifier, ISearchResultItem, ITransferSource
    {
        private BaseWebProvider m_Provider;
        private string m_Title;

        public WebItem(BaseWebProvider provider, string id, string name, AssetType assetType, string description, string link, string previewUrl, string thumbnailUrl, string fileName)
        {
            m_Provider = provider;
            m_Title = name;
            ProviderItemID = id;
            AssetType = assetType;
            FileName = fileName;
        }

        #region data retrieval

        public Guid ProviderID
        {
            get { return m_Provider.Guid; }
        }

        public string ProviderItemID { get; private set; }
        public string FileName { get; private set; }
        public AssetType AssetType { get; private set; }
        public List<Tuple<string, string>> UnknownAttributes { get; set; }

        public virtual long FileSize
        {
            get { return 0; }
        }

        public virtual string Title
        {
            get { return m_Title; }
            set
            {
                m_Title = value;
                NotifyPropertyChanged("Title");
            }
        }

        #endregion

        #region properties panel

        public virtual void GetProperties(ref ItemProperties props)
        {
            props.Title = Title;
        }

        public virtual bool ModifyProperties(ItemProperties props)
        {
            return false;
        }

        /// <summary>
        /// A changed title renames the item through Title; false when the rename fails.
        /// </summary>
        protected bool CommonModifyProperties(ItemProperties props)
        {
            try
            {
                if (props.Title != null && props.Title != Title)
                    Title = props.Title;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region transfers

        protected virtual bool Download(string path, Func<long, long, bool> progress = null)
        {
            return false;
        }

        protected virtual bool Delete()
        {
            return false;
        }

        /// <summary>
        /// A file goes through the host's download cache: it is downloaded there, with progress
        /// reported to the context, and handed to the target. A move deletes the source afterwards,
        /// but not while the context is only preparing.
        /// </summary>
        public virtual bool OnTransfer(ITransferContext context, ITransferTarget target, bool bMove)
        {
            if (context.CancellationPending)
                return false;

            bool success = false;
            try
            {
                string cache = m_Provider.GetLocalPathInfo(new WebItemViewModel(m_Provider, this));
                FileUtils.AddToDeleteOnShutdownList(cache);
                success = Download(cache, (pos, size) => context.Progress(target, this, pos, size))
                    && target.OnTransferFile(context, this, cache);
                if (success && bMove && !context.IsPreparing)
                    success = Delete();
            }
            catch (Exception ex)
            {
                context.OnError(ex.Message);
                success = false;
            }
            return success;
        }

        #endregion
    }

    public class WebItemFolder : WebItem, ISearchFolder
    {
        protected SearchList<ISearchFolder> m_subFolders = new SearchList<ISearchFolder>();

        /// <summary>
        /// The folder's name is also its FileName, by which a transfer target looks it up.
        /// </summary>
        public WebItemFolder(BaseWebProvider provider, string id, string name, string description, string link, string previewUrl, string thumbnailUrl)
            : base(provider, id, name, AssetType.Unknown, description, link, previewUrl, thumbnailUrl, name)
        {
        }

        #region ISearchFolder Members

        public bool AreChildrenLoaded { get; set; }

        public virtual bool LoadChildrenOnDemand
        {
            get { return true; }
        }

        public virtual bool HasChildren
        {
            get { return Subfolders.Count > 0; }
        }

        public virtual SearchList<ISearchFolder> Subfolders
        {
            get { return m_subFolders; }
        }

        public virtual object Icon
        {
            get { return null; }
        }

        public virtual bool CanInvert
        {
            get { return false; }
        }

        public virtual string FullDisplayName
        {
            get { return Title; }
        }

        public virtual string Path
        {
            get { return Title; }
        }

        public virtual ISearchFolder FindSubfolder(string pathToFind)
        {
            return null;
        }

        public virtual ISearchFolderManipulator Manipulator
        {
            get { return null; }
        }

        public virtual bool CanAcceptFileDrops
        {
            get { return false; }
        }

        public virtual bool CanAcceptFolderDrops
        {
            get { return false; }
        }

        public virtual bool IsReadOnly
        {
            get { return true; }
        }

        public ISearchResultItem SearchResultItem
        {
            get { return this; }
        }

        #endregion
    }
}
