using Providers;

namespace SearchCloudStorage
{
    /// <summary>
    /// Stands in for a provider's root before it is loaded; it shows the provider's name and icon
    /// but has no children and cannot be changed.
    /// </summary>
    class UnloadedRootCloudFolder : ISearchFolder
    {
        private CloudProvider m_Provider;
        public UnloadedRootCloudFolder(CloudProvider provider)
        {
            m_Provider = provider;
        }

        #region ISearchFolder Members
        public string Title
        {
            get { return m_Provider.Title; }
            // Renaming is ignored on purpose, because the title always comes from the provider.
            set { }
        }

        public string FullDisplayName
        {
            get { return Path; }
        }

        public string Path
        {
            get { return Title; } // this render at the control root, so no prefix.
        }

        public override string ToString()
        {
            return Title;
        }
        public object Icon
        {
            get { return m_Provider.Icon; }
        }

        public bool LoadChildrenOnDemand
        {
            get { return true; }
        }

        public bool AreChildrenLoaded
        {
            // Reports its children as already loaded, so the tree does not try to load them.
            get { return true; } // don't want to have to load children to know this info
        }

        public bool HasChildren
        {
            get { return false; } // can't drill down to unloaded folders
        }

        public bool CanAcceptFileDrops
        {
            get { return false; }
        }
        public bool CanAcceptFolderDrops
        {
            get { return false; }
        }
        public bool IsReadOnly
        {
            get { return true; }
        }
        public SearchList<ISearchFolder> Subfolders
        {
            // Returns null rather than an empty list, since HasChildren is false and callers are
            // not expected to look here.
            get { return null; }
        }
        public ISearchFolder FindSubfolder(string pathToFind)
        {
            return null;
        }
        public ISearchFolderManipulator Manipulator
        {
            // With no manipulator and IsReadOnly true, nothing can be created or dropped here.
            get { return null; }
        }
        public ISearchResultItem SearchResultItem
        {
            get { return null; }
        }
        #endregion

        #region overridable

        /// <summary>
        /// overridable; we generally don't want to invert e.g. thumbnails but we do want to invert the "Back" arrow when it's disabled
        /// </summary>
        public bool CanInvert { get { return true; } }
        #endregion
    }
}
