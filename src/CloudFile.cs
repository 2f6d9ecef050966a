/*
 * Wraps a cloud file object as a search result item, so result views can show, rename, download
 * and delete it. The constructor hands the file's ID, name, description, link, preview and
 * thumbnail URIs to the WebItem base, always with AssetType.Photo. Size, title and properties are
 * read live from the wrapped file. Renames, downloads and deletes go straight to the file, and a
 * download writes directly to the target path through CloudContentUtils.
 */
using System;
using Providers;
using PeldavelInterop.CloudStorage;

namespace SearchCloudStorage
{
    class CloudFile : WebItem
    {
        private CloudProvider m_ProviderInstance = null;
        /// <summary>
        /// The wrapped cloud file. Every getter and command here reads it or acts on it.
        /// </summary>
        private PeldavelInterop.CloudStorage.File m_File = null;
        //============================================================

        public CloudFile(CloudProvider provider, PeldavelInterop.CloudStorage.File file) :
            base(provider, file.ID, file.Name, AssetType.Photo, file.Description,
            file.Link.ToString(),
            (file.Preview != null ? file.Preview.ToString() : null),
            (file.Thumbnail != null ? file.Thumbnail.ToString() : null), 
            file.Name)
        {
            m_ProviderInstance = provider;
            m_File = file;
        }

        #region data retrieval

        public override long FileSize
        {
            get
            {
                // Read from the cloud object on each access, not cached by this item.
                return m_File.Size;
            }
        }



        // this will cause the result page to rename the file in the cache as well as on the server
        public override string Title
        {
            get
            {
                return m_File.Name;
            }
            set
            {
                // The server rename happens first, and the notification is raised only after
                // Rename returns. A rename that throws therefore raises no Title change.
                if (m_File != null)
                {
                    m_File.Rename(value);
                    NotifyPropertyChanged("Title");
                }
            }
        }

        #endregion

        #region commands

        public override void GetProperties(ref ItemProperties props)
        {
            base.GetProperties(ref props);

            props.objType = ItemProperties.ObjectType.File;
            // Unknown, Metadata and any value not listed all show as "Unknown", and CovertTemplate
            // shows as "Template".
            switch (AssetType)
            {
                default:
                case AssetType.Unknown: props.Type = "Unknown"; break;
                case AssetType.Metadata: props.Type = "Unknown"; break;
                case AssetType.VectorPattern: props.Type = "VectorPattern"; break;
                case AssetType.BitmapPattern: props.Type = "BitmapPattern"; break;
                case AssetType.PhotoFrame: props.Type = "PhotoFrame"; break;
                case AssetType.ImageList: props.Type = "ImageList"; break;
                case AssetType.Vector: props.Type = "Vector"; break;
                case AssetType.Photo: props.Type = "Photo"; break;
                case AssetType.CovertTemplate: props.Type = "Template"; break;
                case AssetType.Font: props.Type = "Font"; break;
                case AssetType.PhotoObject: props.Type = "PhotoObject"; break;
                case AssetType.Fill: props.Type = "Fill"; break;
            }

            props.Size = m_File.Size;
            props.Created = m_File.CreationTime;
            props.Modified = m_File.ModificationTime;
            props.Added = null;
            props.Attribs = null;

            // construct a string of all parent names
            string path = Title;
            for (PeldavelInterop.CloudStorage.Folder parent = m_File.Parent;
                 parent != null;
                 parent = parent.Parent)
            {
                path = parent.Name + ">\u200b" + path;
            }
            props.Path = path;

            props.Dimensions = System.Windows.Size.Empty;
            props.DateTaken = null;
        }

        public override bool ModifyProperties(ItemProperties props)
        {
            return CommonModifyProperties(props);
        }

        // download a file to the given folder
        protected override bool Download(string path, Func<long, long, bool> progress = null)
        {
            // Passing false writes straight to path with no side file, so a cancelled download can
            // leave a partial file there.
            return CloudContentUtils.DownloadFile(path, m_File, false, progress);
        }

        protected override bool Delete()
        {
            // Always reports true once Delete returns; a failure shows up only as an exception
            // from Delete.
            m_File.Delete();
            return true;
        }
        #endregion

        #region internal helper functions
        /// <summary>
        /// Gives CloudFolder access to the wrapped file, for example to compare parent IDs in
        /// ContainsItem.
        /// </summary>
        internal PeldavelInterop.CloudStorage.File File
        {
            get { return m_File; }
        }
        #endregion
    }
}
