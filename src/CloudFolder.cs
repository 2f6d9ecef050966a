/*
 * Presents a cloud storage folder as a browsable search folder, and also as the source and
 * destination of transfers. Subfolders load lazily on first access, are wrapped as CloudFolder
 * objects and sorted by title, while names, counts and contents are read from the wrapped folder.
 * Creates, deletes and uploads change the server, update the cached subfolder list and raise
 * CloudFolderChangedEvent plus property notifications. FreezeUpdateEvents and UnfreezeUpdateEvents
 * nest: while frozen, notifications are collected and replayed once at the outermost unfreeze. To
 * transfer a folder, the target is asked to create a matching subfolder, and then each file and
 * subfolder is transferred into it.
 */
using System;
using System.IO;
using System.Windows;
using Providers;
using PeldavelInterop.CloudStorage;
using System.Collections.Generic;

namespace SearchCloudStorage
{
    class CloudFolder : WebItemFolder, ISearchFolderManipulator, ITransferTarget
    {
        private CloudProvider m_ProviderInstance = null;
        private PeldavelInterop.CloudStorage.Folder m_Folder = null; // filled in in the constructor.
        /// <summary>
        /// Holds the backslash-joined path from the root. It is built on the first FullDisplayName
        /// read and cleared by a rename.
        /// </summary>
        private string m_FullDisplayPath = null; // "My Downloads"
        /// <summary>
        /// Counts nested FreezeUpdateEvents calls; notifications are deferred while this is above
        /// zero.
        /// </summary>
        private int m_FreezeEventsDepth = 0;
        /// <summary>
        /// Set when a folder-changed event was suppressed while frozen, and cleared each time the
        /// event is actually raised.
        /// </summary>
        private bool m_bPendingUpdateEvents = false;
        /// <summary>
        /// Names of property changes deferred while frozen; as a set it holds each name once.
        /// </summary>
        private HashSet<string> m_pendingPropChanges = new HashSet<string>();

        //============================================================

        public CloudFolder(CloudProvider provider, PeldavelInterop.CloudStorage.Folder folder) :
            base(provider, folder.ID, folder.Name, null, 
                  folder.Link.AbsoluteUri, null, null)
        {
            m_ProviderInstance = provider;
            m_Folder = folder;
            // Starting unloaded makes the first Subfolders read fetch from the server.
            AreChildrenLoaded = false;  // load the m_subFolders array when someone asks for it
        }

        #region data retrieval

        public override bool HasChildren
        {
            get
            {
                // A nonzero count returns true without touching Subfolders, so AreChildrenLoaded
                // stays false.
                return (m_Folder.ObjectCount != 0);  // PERFORMANCE: we have this info already available, we dont want to have to load everything just to see if there are objects
            }
        }

        public override SearchList<ISearchFolder> Subfolders
        {
            get
            {
                if (!AreChildrenLoaded)
                {
                    try
                    {
                        // On success the flag is set, and later reads return the cached list. On
                        // any failure the partial list is cleared, the flag stays false so the
                        // next read retries, and the provider's availability is reset.
                        var subfolders = m_Folder.Folders;
                        foreach (var subfolder in subfolders)
                        {
                            CloudFolder sub = new CloudFolder(m_ProviderInstance, subfolder);
                            m_subFolders.Add(sub);
                        }
                        // CreateFolder resorts with the same comparer, so cached order stays by
                        // title after inserts.
                        m_subFolders.Sort(new SortFoldersByTitle());
                        AreChildrenLoaded = true;
                        NotifyPropertyChanged("Subfolders");
                    }
                    // catch error (including "provider needs authentication (401;; (User cancelled)")
                    catch (Exception ex)
                    {
                        m_subFolders.Clear();
                        string[] errors = CloudContentUtils.GetErrorList(ex);
                        m_ProviderInstance.ResetIsAvailable();
                    }    
                }
                return m_subFolders;
            }
        }

        // overridable: for the favorites, this will return thumbnails for content folders
        public override object Icon
        {
            get
            {
                // Only the root shows the provider's icon; other folders fall back to the base
                // icon.
                if(m_Folder.IsRoot) // root folder
                {
                    return m_ProviderInstance.Icon;
                }
                else
                {
                    return base.Icon;
                }
            }
        }

         // overridable; we generally dont want to invert e.g. thumbnails but we do want to invert the "Back" arrow when it's disabled
        public override bool CanInvert
        {
            get { 
                // Only the root folder allows inversion.
                if(m_Folder.IsRoot) // root folder
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        // this renames the folder on the server and in the local cache
        public override String Title
        {
            get
            {
                return m_Folder.Name;
            }
            set
            {
                if (m_Folder != null)
                {
                    m_Folder.Rename(value);
                    // Clearing the cached path makes the next FullDisplayName read rebuild it with
                    // the new name.
                    m_FullDisplayPath = null;
                    NotifyPropertyChanged("Title");
                }
            }
        }

        public override string FullDisplayName
        {
            get
            {
                if (m_FullDisplayPath == null)
                {
                    m_FullDisplayPath = m_Folder.Name;

                    // It'll be Displayed in the tree as "Provider-Name\Folder1\...\FolderN"
                    var folder = m_Folder;
                    // Prepends each ancestor up to the root. For example, "Photos" under "Trips"
                    // under root "Cloud" gives "Cloud\Trips\Photos".
                    while ((folder = folder.Parent) != null)
                    {
                        m_FullDisplayPath = folder.Name + "\\" + m_FullDisplayPath;
                    }
                }
                return m_FullDisplayPath;
            }
        }

        public override string Path
        {
            get
            {
                // The provider maps the folder ID to a path, so the path depends on the ID and not
                // on the title.
                return m_ProviderInstance.IDToPath(m_Folder.ID);
            }
        }

        // This support Save As, where only folders are selectable
        public override ISearchFolder FindSubfolder(string pathToFind)
        {
            // find by relative path to self
        foreach (ISearchFolder subfolder in Subfolders)
        {
            // Compares case-insensitively against this folder's Path joined with the relative
            // path; with Path "X" and "Sub" the target is "X\Sub". Only direct children are
            // checked, and reading Subfolders may load them from the server.
            if (String.Compare(subfolder.Path, System.IO.Path.Combine(Path, pathToFind), true) == 0)
                return subfolder;
        }
            return null;
        }

        private ISearchFolder FindSubfolderByName(string name)
        {
        foreach (ISearchFolder subfolder in Subfolders)
        {
            // The first case-insensitive title match wins. Reading Subfolders may load them from
            // the server.
            if (String.Compare(subfolder.Title, name, true) == 0)
                return subfolder;
        }
            return null;
        }

        private ISearchResultItem FindSubfolderItemByName(string name)
        {
            ISearchFolder folder = FindSubfolderByName(name);
            return folder != null ? folder.SearchResultItem : null;
        }

        public override ISearchFolderManipulator Manipulator { get { return this; } }
        #endregion

        #region commands: functionality purely with the SearchFolder, no transfers

        public ISearchFolder ManipulatedFolder
        {
            get { return this; }
        }

        public ITransferTarget GetTransferTarget()
        {
            return this;
        }

        public virtual bool ContainsItem(string name)
        {
            // Asks the server by name, so both files and folders count.
            List<PeldavelInterop.CloudStorage.Object> items = m_Folder.GetObjectsByName(name);
            return (items != null && items.Count > 0);
        }

        public virtual bool ContainsItem(ISearchResultItem item)
        {
            // An item from another provider never counts as contained.
            if (item.ProviderID != ProviderID)
                return false;

            CloudFile cloudFile = item as CloudFile;
            if (cloudFile != null)
            {
                // Membership is decided by parent ID, so only direct children match. Item types
                // other than CloudFile and CloudFolder return false.
                return cloudFile.File.ParentID == m_Folder.ID;
            }
            else
            {
                CloudFolder cloudFolder = item as CloudFolder;
                if (cloudFolder != null)
                {
                    return cloudFolder.m_Folder.ParentID == m_Folder.ID;
                }
            }

            return false;
        }

        public virtual ISearchResultItem GetItem(string name)
        {
            ISearchResultItem subFolderItem = FindSubfolderItemByName(name);
            if (subFolderItem == null)
            {
                List<PeldavelInterop.CloudStorage.Object> items = m_Folder.GetObjectsByName(name);
                // A cached subfolder takes precedence. Otherwise only the first object with that
                // name is used, and only when it is a file.
                if (items.Count > 0 && items[0].Type == PeldavelInterop.CloudStorage.Object.ObjectType.File)
                {
                    subFolderItem = new CloudFile(m_ProviderInstance, items[0] as PeldavelInterop.CloudStorage.File);
                }
            }
            return subFolderItem;
        }

        public virtual string GetUniqueName(string name)
        {
            // Create a filename that doesn't exist in the collection
            string newRoot = System.IO.Path.GetFileNameWithoutExtension(name);
            string newExt = System.IO.Path.GetExtension(name);
            string newName = name;
            // Starts at 2. If "photo.jpg" is taken it tries "photo (2).jpg", then "photo (3).jpg",
            // until ContainsItem reports the name free; each check is a server lookup.
            for (int duplicateCount = 2; ContainsItem(newName); ++duplicateCount)
            {
                newName = String.Format("{0} ({1}){2}", newRoot, duplicateCount, newExt);
            }
            return newName;
        }

        public virtual bool DeleteItem(string name, bool bWarn)
        {
            var items = m_Folder.GetObjectsByName(name);
            string propName = string.Empty;
            // Every object with the name is deleted, and matching cached subfolders are removed by
            // ID. propName becomes "Subfolders" if any of them was a folder, so that notification
            // also fires. The return value is true when anything matched.
            foreach (var item in items)
            {
                var fso = item as PeldavelInterop.CloudStorage.FileSystemObject;
                if (fso != null)
                {
                    if (fso.Type == PeldavelInterop.CloudStorage.Object.ObjectType.Folder)
                        propName = "Subfolders";
                    fso.Delete();
                    // Casts every cached entry to CloudFolder, so m_subFolders must hold only
                    // CloudFolder objects.
                    m_subFolders.RemoveAll(subfolder => ((CloudFolder)subfolder).m_Folder.ID == fso.ID);
                }
            }
            NotifyCloudFolderChanged(propName);
            return (items.Count > 0);
        }

        public virtual bool Copy(string name, string path, bool bWarn, Func<long, long, bool> progressCallback)
        {
            bool success = false;
            try
            {
                // name is the cloud name and path the local source. Any exception returns false
                // and skips the change notification.
                success = CloudContentUtils.UploadFile(name, path, m_Folder, progressCallback);
                NotifyCloudFolderChanged();
            }
            catch (Exception)
            {
                success = false;
            }

            return success;
        }

        public virtual ISearchFolder CreateFolder(string name, bool bCreateUniqueName)
        {
            ISearchFolder cloudFolder = null;

            try
            {
                // Without bCreateUniqueName, an existing subfolder with that name is returned as
                // is. Otherwise, or when none exists, GetUniqueName picks a free name, so "New"
                // becomes "New (2)" if it is taken.
                if (!bCreateUniqueName)
                    cloudFolder = FindSubfolderByName(name);

                if (cloudFolder == null)
                {
                    name = GetUniqueName(name);
                    var subFolder = m_Folder.CreateFolder(name);
                    if (subFolder != null)
                    {
                        cloudFolder = new CloudFolder(m_ProviderInstance, subFolder);

                        // The cache is updated only if it was already loaded; otherwise the next
                        // Subfolders read fetches the new folder from the server.
                        if (AreChildrenLoaded)
                        {
                            m_subFolders.Add(cloudFolder);
                            m_subFolders.Sort(new SortFoldersByTitle());
                        }
                        NotifyCloudFolderChanged("Subfolders");
                    }
                }
            }
            catch
            {
                // Any exception, whether from lookup, naming or creation, makes the result null.
                cloudFolder = null;
            }
            return cloudFolder;
        }

        public virtual void FreezeUpdateEvents()
        {
            // Each call needs a matching UnfreezeUpdateEvents before notifications resume.
            m_FreezeEventsDepth++;
        }

        public virtual void UnfreezeUpdateEvents()
        {
            // Extra unfreeze calls at depth zero are ignored. Only the call that brings the depth
            // to zero replays pending notifications: the folder change first, then each deferred
            // property name once.
            if (m_FreezeEventsDepth > 0 && --m_FreezeEventsDepth == 0)
            {
                if (m_bPendingUpdateEvents)
                {
                    NotifyCloudFolderChanged();
                }
                foreach (string propertyName in m_pendingPropChanges)
                    NotifyPropertyChanged(propertyName);
                m_pendingPropChanges.Clear();
            }
        }

        public virtual bool CreateLinkTo(ISearchResultItem srcItem, bool bCheckOnly)
        {
            // Links are never supported, whether checking or creating.
            return false;
        }
        #endregion

        #region ITransferTarget

        public virtual ISearchFolder TargetFolder { get { return this; } }

        public virtual bool CanAcceptItem(ISearchResultItem srcItem, bool bDirectTransferQuery)
        {
            // we don't want directories or Cyrofen Content items because they're too hard to transfer.
            return !bDirectTransferQuery && (srcItem is ITransferSource) && srcItem.ProviderID != SearchProviders.kCyrofenContentGuid;
        }

        public virtual bool TransferItemTo(ITransferContext context, ISearchResultItem srcItem, bool bMove)
        {
            if (!CanAcceptItem(srcItem, false))
                return false;
            // The source drives the copy and calls back into this target; a CloudFolder source
            // calls OnTransferFolder.
            return (srcItem as ITransferSource).OnTransfer(context, this, bMove);
        }

        public virtual bool OnTransferFile(ITransferContext context, ISearchResultItem srcItem, string cache)
        {
            // Routes upload progress through the context for this folder and item; a false answer
            // from the context stops the upload.
            Func<long, long, bool> progress = (pos, size) =>
            {
                return context.Progress(this, srcItem, pos, size);
            };
            // Offers the context the existing same-named item and a unique fallback name, and an
            // empty or null answer means cancel. An item already in this folder returns true
            // without copying. Otherwise the local file at cache is uploaded under the chosen
            // name.
            string name = context.GetNameConflictResolution(this, GetItem(srcItem.FileName), srcItem, GetUniqueName(srcItem.FileName));
            if (string.IsNullOrEmpty(name))
                return false; // user cancelled
            else if (ContainsItem(srcItem))
                return true; // no need to transfer if it's already here
            else
                return Copy(name, cache, false, progress);
        }

        public virtual ITransferTarget OnTransferFolder(ITransferContext context, ISearchResultItem srcItem)
        {
            string name = context.GetNameConflictResolution(this, GetItem(srcItem.FileName), srcItem, GetUniqueName(srcItem.FileName));
            if (string.IsNullOrEmpty(name))
                return null; // user cancelled
            else
                return CreateFolder(name, false)?.Manipulator.GetTransferTarget();
        }
        #endregion

        #region Notification

        public event EventHandler CloudFolderChangedEvent;

        private void NotifyCloudFolderChanged(string propName = null)
        {
            // While frozen, nothing is raised; the pending flag and property name are recorded for
            // UnfreezeUpdateEvents.
            if (m_FreezeEventsDepth == 0)
            {
                m_bPendingUpdateEvents = false;
                // The folder event is raised before the property notification.
                CloudFolderChangedEvent?.Invoke(this, new EventArgs());
                if (!string.IsNullOrEmpty(propName))
                    NotifyPropertyChanged(propName);
            }
            else
            {
                m_bPendingUpdateEvents = true;
                if (!string.IsNullOrEmpty(propName))
                    m_pendingPropChanges.Add(propName);
            }
        }
        #endregion

        #region internal helper functions
        public List<PeldavelInterop.CloudStorage.Object> Contents
        {
            get
            {
                // Returns the wrapped folder's object list directly.
                return m_Folder.Objects;
            }
        }

        public void ClearCache()
        {
            // Resets the lazy-load state, so the next Subfolders read rebuilds the list after the
            // wrapped folder's cache is cleared.
            AreChildrenLoaded = false;
            m_Folder.ClearCache();
            m_subFolders.Clear();
        }
        #endregion

        #region overridable folder-specific things

        // overridable: can accept Drops from Explorer
        public override bool CanAcceptFileDrops
        {
            get { return true; }
        }

        // overridable
        public override bool CanAcceptFolderDrops
        {
            get { return true; }
        }

        // overridable: "User" folders are not read-only
        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override bool OnTransfer(ITransferContext context, ITransferTarget target, bool bMove)
        {
            // A cancellation before starting returns false with no progress report.
            if (context.CancellationPending)
                return false;
            
            bool success = false;
            try
            {
                // Progress (0,0) and later (1,1) mark the start and end of this folder's transfer.
                context.Progress(target, this, 0, 0);
                // The target creates or reuses the matching subfolder. A null result from cancel
                // or failure leaves success false, so nothing is copied or deleted.
                var subTarget = target.OnTransferFolder(context, this);
                if (subTarget != null)
                {
                    success = true;
                    foreach (var file in m_Folder.Files)
                    {
                        // Files go first, then subfolders, and each result is ANDed in. One
                        // failure makes the whole transfer false, but the remaining items still
                        // run, and subfolders recurse through this same method.
                        success &= subTarget.TransferItemTo(context, new CloudFile(m_ProviderInstance, file), bMove);
                    }

                    foreach (var subCloudFolder in Subfolders)
                    {
                        success &= subTarget.TransferItemTo(context, subCloudFolder as CloudFolder, bMove);
                    }
                }

                // The source folder is deleted only for a move in which every child succeeded, and
                // not while the context is preparing.
                if (success && bMove && !context.IsPreparing)
                {
                    m_Folder.Delete();
                }

                context.Progress(target, this, 1, 1);
            }
            catch (Exception ex)
            {
                // Any exception is reported to the context as its message and turns the result
                // into false.
                context.OnError(ex.Message);
                success = false;
            }
            return success;
        }

        public override void GetProperties(ref ItemProperties props)
        {
            base.GetProperties(ref props);

            props.objType = ItemProperties.ObjectType.Folder;
            props.Type = null;
            props.Size = null;
            props.SubFoldersCount = m_Folder.Folders.Count;
            props.SubFilesCount = m_Folder.Files.Count;
            props.Created = m_Folder.CreationTime;
            props.Modified = m_Folder.ModificationTime;
            props.Added = null;
            props.Attribs = null;
            props.Path = FullDisplayName.Replace("\\", ">\u200b");
            
            props.Dimensions = System.Windows.Size.Empty;
            props.DateTaken = null;
        }

        public override bool ModifyProperties(ItemProperties props)
        {
            return CommonModifyProperties(props);
        }
        #endregion
    }
}
