/*
 * Registers a OneDrive provider with the search host, handing the CloudProvider base a fixed
 * identifier, packed icon and logo resources, localized landing texts and capability flags.
 */
using System;
using Providers;

using Cyrofen.Utilities;

namespace SearchCloudStorage
{
    [SearchProvider]
    public class OneDriveProvider : CloudProvider
    {
        public OneDriveProvider()
            : base(new System.Guid("15baa3d5-b06b-462a-8a8b-3568a5069ba7"))
        {
            // When the app may not use the internet, the constructor skips Reauthenticate.
            if (AppBoxInfo.GetInstance().CanUseInternet)
            {
                Reauthenticate();
            }
        }

        #region overrides

        public override Uri Icon
        {
            get
            {
                // Pack URIs point at resources built into the SearchCloudStorage assembly, so
                // these files must stay there under these names.
                return new Uri("pack://application:,,,/SearchCloudStorage;component/OneDriveIcon.ico", UriKind.Absolute);
            }
        }

        public override Uri Logo
        {
            get
            {
                return new Uri("pack://application:,,,/SearchCloudStorage;component/OneDriveLogo.png", UriKind.Absolute);
            }
        }

        public override string LandingPageShortText
        {
            get
            {
                return Resources.OneDriveLandingPageShortText;
            }
        }

        public override string LandingPageLongText
        {
            get
            {
                return Resources.OneDriveLandingPageLongText;
            }
        }

        public override string TermsOfUse
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Each capability flag here returns true: item changes, property listing, favorites,
        /// folder dragging and revoking.
        /// </summary>
        public override bool AllowItemsModification
        {
            get { return true; }
        }

        public override bool AllowListingItemProperties
        {
            get { return true; }
        }

        public override bool AllowAddingItemsToFavorites
        {
            get { return true; }
        }

        public override bool AllowFoldersDrag
        {
            get { return true; }
        }

        public override bool IsRevokeable
        {
            get { return true; }
        }

        #endregion
    }
}
