/*
 * Keeps local folders and files in step with folders in a cloud store, and records each item's
 * sync state as marker files under a folder for each service and user in application data. Callers
 * register pairs of local and cloud paths with MonitorChanges, or start one-off syncs with
 * SyncFileAsync and SyncFolderAsync; a shared timer then walks every monitored pair again and
 * again. For each item, GetSyncAction compares local presence and times with the cloud object and
 * the last-sync marker to pick an action, which SyncFile or SyncFolder carries out, recursing
 * through SyncChildren and turning to CollisionResolution on clashes. FileSystemSyncStatus owns
 * the marker files, and its exclusive .syncing file stops two threads from syncing the same item
 * at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Cyrofen.Utilities;
using PeldavelInterop.CloudStorage;
using Providers;
using File = System.IO.File;
using Object = PeldavelInterop.CloudStorage.Object;

namespace SearchCloudStorage
{
    public class CloudSyncManager : PropertyChangeNotifier, ISyncManager
    {
        /// <summary>
        /// The outcome GetSyncAction picks for one item; SyncFile and SyncFolder each map it to
        /// concrete local or cloud operations, and SyncFolder turns Download and Upload into
        /// SyncChildren after creating the missing folder.
        /// </summary>
        private enum SyncAction
        {
            DoNothing,
            SyncChildren,
            Download,
            Upload,
            DeleteLocal,
            DeleteRemote,
            ResolveCollision
        }

        /// <summary>
        /// Root under which marker files mirror the cloud-side path of each synced item; set once
        /// in the constructor.
        /// </summary>
        private string m_SyncStatusLocation = "";
        // When folders are synced, we don't know the cloudPath. Hence keep the map of known mapings.
        // For instance:
        // Sync folder "Downloads" will have map: "SomeFolderWhereUserKeepsBulkOfPhotos" -> "Downloads"
        // When user add a folder inside "downloads", we shall be able to get the image of the right sync icon.
        // e.g:  "SomeFolderWhereUserKeepsBulkOfPhotos\testfolder" -> "Downloads\testfolder"
        // Do not remove them, we need them when sort of changes happen when the app is running in background
        // (we don't change the map, we only add to it)
        // The bool part of the tuple is whether to sync files / folders or not, (Sync folders only for now)
        // Concurrent, as sync requests add to it while timer passes read it on worker threads.
        private ConcurrentDictionary<string, Tuple<string, bool>> m_LocalToCloudPathMap = new ConcurrentDictionary<string, Tuple<string, bool>>();
        /// <summary>
        /// One timer shared by all mapped folders; MonitorTimer is the only place that starts it,
        /// stops it or attaches its handler.
        /// </summary>
        private Timer m_UpdateTimer = new Timer();
        /// <summary>
        /// 1 while OnTimer runs a pass, so a tick from a timer that MonitorChanges restarted
        /// meanwhile is dropped.
        /// </summary>
        private int m_PassRunning = 0;
        private PeldavelInterop.CloudStorage.Provider m_CloudProvider = null;
        /// <summary>
        /// Interval in milliseconds applied the next time MonitorTimer starts the timer; zero or
        /// less keeps the timer stopped.
        /// </summary>
        private int m_SyncFrequency = 5000; // 5 seconds

        public CloudSyncManager(string cloudServiceName, string userName, PeldavelInterop.CloudStorage.Provider cloudProvider)
        {
            m_CloudProvider = cloudProvider;
            string localFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppBoxInfo.GetInstance().AppUserPathDir);
            // Marker files for one account live under ApplicationData, the app's user folder,
            // Connect.SyncStatus, the service name and the user name, so each service and user
            // pair keeps its own sync state.
            m_SyncStatusLocation = Path.Combine(Path.Combine(Path.Combine(localFolderPath, "Connect.SyncStatus"), cloudServiceName), userName);

            if (!Directory.Exists(m_SyncStatusLocation))
            {
                Directory.CreateDirectory(m_SyncStatusLocation);
            }
        }

        /// <summary>
        /// Stops the timer and detaches OnTimer when the object is finalized.
        /// </summary>
        ~CloudSyncManager()
        {
            MonitorTimer(false);
        }

        /// <summary>
        /// Records or replaces the cloud path and monitor flag for localPath, then starts or stops
        /// the one timer that serves every mapped folder.
        /// </summary>
        public void MonitorChanges(string localPath, string cloudPath, bool bMonitorChanges, int syncFrequency)
        {
            // We also need a map for the non-synced folders to gets the sync images correct
            if (!m_LocalToCloudPathMap.ContainsKey(localPath))
            {
                m_LocalToCloudPathMap.TryAdd(localPath, new Tuple<string, bool>(cloudPath, bMonitorChanges));
            }
            else
            {
                m_LocalToCloudPathMap[localPath] = new Tuple<string, bool>(cloudPath, bMonitorChanges);
            }

            if (bMonitorChanges)
            {
                // We want to sync the local database as soon as possible and only after that if necessary start monitoring the changes
                // (meaning updating at this given intervals specified below) 
                m_SyncFrequency = 1000;
                // The timer is armed with a one-second interval and m_SyncFrequency is restored
                // right after; OnTimer restarts the timer through MonitorTimer once each pass
                // ends, so only the first tick comes after 1 s. Example: syncFrequency 60000 gives
                // a pass about 1 s from now, then one a minute after each pass finishes.
                MonitorTimer(bMonitorChanges);
                m_SyncFrequency = syncFrequency;
            }
            else
            {
                // A pass that is already running restarts the timer when it ends, at this new
                // frequency; zero or less keeps it stopped.
                m_SyncFrequency = syncFrequency;
                MonitorTimer(bMonitorChanges);
            }
        }

        /// <summary>
        /// Optional callback told of each status change; when it is unset, NotifySyncStatus returns
        /// false and raises nothing.
        /// </summary>
        public NotifySyncStatusEvent NotifySyncStatusEvent
        {
            get;
            set;
        }

        /// <summary>
        /// Raises the event with the item's current status; the false result lets callers tell that
        /// the notice was dropped for lack of a subscriber.
        /// </summary>
        public bool NotifySyncStatus(string localPath, SyncStatus status)
        {
            if (NotifySyncStatusEvent == null)
                return false;

            NotifySyncStatusEvent(localPath, status);
            return true;
        }

        /// <summary>
        /// Reads the status from the item's marker files without starting a sync; the order in
        /// which markers win is set by FileSystemSyncStatus.Status.
        /// </summary>
        public SyncStatus GetSyncStatus(string localPath)
        {
            return (SyncStatusFactory(localPath).Status);
        }

        /// <summary>
        /// Starts a background sync of one file into cloudPath and creates cloud folders as needed.
        /// It returns null instead of a Task when the file does not exist, so callers must check
        /// before awaiting.
        /// </summary>
        public System.Threading.Tasks.Task SyncFileAsync(string localFilePath, string cloudPath)
        {
            if (!File.Exists(localFilePath))
            {
                return null;
            }

            string localFolderPath = Path.GetDirectoryName(localFilePath);
            // Maps the file's folder with the monitor flag off, so status lookups for it resolve
            // but the timer never picks it; an existing mapping is left as it is.
            if (!m_LocalToCloudPathMap.ContainsKey(localFolderPath))
            {
                m_LocalToCloudPathMap.TryAdd(localFolderPath, new Tuple<string, bool>(cloudPath, false));
            }

            return Task.Factory.StartNew(() =>
                {
                    // Null when the home folder is unavailable or cloudPath has an empty segment;
                    // the task then ends without syncing.
                    Folder cloudFolder = EnsureCloudPathExists(cloudPath);
                    if (cloudFolder != null)
                    {
                        SyncFile(localFilePath, cloudFolder);
                    }
                });
        }

        /// <summary>
        /// Same as SyncFileAsync but for a folder tree: null when the folder is missing, otherwise
        /// a task that ensures the cloud path and syncs the whole tree.
        /// </summary>
        public System.Threading.Tasks.Task SyncFolderAsync(string localPath, string cloudPath)
        {
            if (!Directory.Exists(localPath))
            {
                return null;
            }

            if (!m_LocalToCloudPathMap.ContainsKey(localPath))
            {
                m_LocalToCloudPathMap.TryAdd(localPath, new Tuple<string, bool>(cloudPath, false));
            }

            return Task.Factory.StartNew(() =>
            {
                Folder cloudFolder = EnsureCloudPathExists(cloudPath);
                if (cloudFolder != null)
                {
                    // The ensured cloud folder exists, so GetSyncAction sees both sides present
                    // and the folder goes straight to SyncChildren; the parent argument is used
                    // only on the Upload path.
                    SyncFolder(localPath, cloudFolder, cloudFolder.Parent);
                }
            });
        }

        /// <summary>
        /// Walks cloudPath from the home folder one segment at a time without creating anything. If
        /// any segment is missing, the whole status tree for the local root is wiped, so the next
        /// sync finds no .synced markers and uploads local items instead of treating them as
        /// deleted in the cloud and removing them locally.
        /// </summary>
        private void ClearSyncStatusIfRootSyncCloudPathMissing(string localPath, string cloudPath)
        {
            // We will clearify the cloudPath based on the m_LocalToCloudPathMap, so we don't need to add new maping
            string[] parts = cloudPath.Trim(new char[] { '\\' }).Split(new char[] { '\\' });
            Folder fldr = m_CloudProvider.GetKnownFolder(PeldavelInterop.CloudStorage.KnownFolder.Home);
            foreach (string part in parts)
            {
                if (fldr == null)
                    break;

                // Takes the first match when several folders share a name; no match ends the walk
                // with null.
                List<PeldavelInterop.CloudStorage.Folder> folders = fldr.GetFoldersByName(part);
                if (folders.Count > 0)
                {
                    fldr = folders[0];
                }
                else
                {
                    fldr = null;
                }
            }

            if (fldr == null)
            {
                FileSystemSyncStatus syncStatus = SyncStatusFactory(localPath);
                syncStatus.DeleteAllSyncStatus(true);
            }
        }

        /// <summary>
        /// Builds the status object for a local path by swapping the mapped local prefix for its
        /// cloud path and placing the result under m_SyncStatusLocation. Example: with "C:\Photos"
        /// mapped to "Downloads", "C:\Photos\trip\a.jpg" becomes "Downloads\trip\a.jpg". A path
        /// that matches no key is used unchanged.
        /// </summary>
        private FileSystemSyncStatus SyncStatusFactory(string localPath)
        {
            string cloudPart = localPath;
            // The first entry found wins when several keys hold the same path. A key matches the
            // path itself or a folder above it, case-sensitively, never a sibling that only starts
            // with its name.
            foreach (var entry in m_LocalToCloudPathMap)
            {
                if (localPath == entry.Key || localPath.StartsWith(entry.Key + Path.DirectorySeparatorChar))
                {
                    cloudPart = entry.Value.Item1 + localPath.Substring(entry.Key.Length);
                    break;
                }
            }

            // Creating the object also creates the marker folder, so each call can write to disk.
            return new FileSystemSyncStatus(Path.Combine(m_SyncStatusLocation, cloudPart));
        }

        /// <summary>
        /// Resolves cloudPath below the home folder and creates missing folders; returns null if
        /// the home folder is unavailable.
        /// </summary>
        private Folder EnsureCloudPathExists(string cloudPath)
        {
            Folder rootFldr = m_CloudProvider.GetKnownFolder(PeldavelInterop.CloudStorage.KnownFolder.Home);
            if (rootFldr == null)
            {
                return null;
            }

            return EnsureCloudPathExists(rootFldr, cloudPath);
        }

        /// <summary>
        /// Handles one backslash-separated segment per call: it takes the first folder with that
        /// name or creates it, then recurses on the rest. Example: "Photos\2020" finds or creates
        /// Photos, then 2020 inside it. An empty segment, as from a leading, doubled or trailing
        /// backslash, makes the result null, though folders created before it remain.
        /// </summary>
        private Folder EnsureCloudPathExists(Folder parentFolder, string path)
        {
            int firstIndexOfSlash = path.IndexOf('\\');
            string folderName = firstIndexOfSlash < 0 ? path : path.Substring(0, firstIndexOfSlash);
            if (folderName == "") // ignore empty folder names
                return null;
            Folder fldr = null;
            List<Folder> existingFolder = parentFolder.GetFoldersByName(folderName);
            if (existingFolder.Count > 0)
            {
                fldr = existingFolder[0];
            }
            else
            {
                fldr = parentFolder.CreateFolder(folderName);
            }

            // A null from CreateFolder stops the descent and the call returns null.
            if (fldr != null && firstIndexOfSlash >= 0)
            {
                fldr = EnsureCloudPathExists(fldr, path.Substring(firstIndexOfSlash + 1));
            }

            return (fldr);
        }

        /// <summary>
        /// Decides one item's action from local and cloud existence and type, and, once the item
        /// has a .synced marker, from timestamps compared with that marker's write time.
        /// </summary>
        private SyncAction GetSyncAction(string localPath, FileSystemObject cloudObject)
        {
            //upon deletion, it would create .dll~ or .exe~, don't want to sync those  see task8002
            if (localPath.EndsWith("~"))
                return SyncAction.DoNothing;

            // Don't sync the TrayOrder.xml file. Task 8098 explains the problem
            if (String.Compare(Path.GetFileName(localPath), "TrayOrder.xml", true) == 0)
                return SyncAction.DoNothing;

            bool localFolderExist = Directory.Exists(localPath);
            bool localFileExist = File.Exists(localPath);
            bool localObjectExist = localFolderExist || localFileExist;
            bool cloudObjectExist = cloudObject != null;
            bool cloudObjectIsFolder = cloudObjectExist && cloudObject.Type == Object.ObjectType.Folder;
            bool cloudObjectIsFile = cloudObjectExist && cloudObject.Type == Object.ObjectType.File;

            if (!localObjectExist && !cloudObjectExist)
            {
                return SyncAction.DoNothing;
            }

            // get syncStatus before hand so that we don't have to do
            // multiple times in if else when we need to check against the 
            // last sync status
            FileSystemSyncStatus syncStatus = SyncStatusFactory(localPath);
            // With no marker, presence alone decides, and every branch inside returns, since the
            // case where neither side exists was handled above; the timestamp checks below
            // therefore run only for items synced before.
            if (!syncStatus.IsSyncedBefore)
            {
                if (localObjectExist && cloudObjectExist)
                {
                    // don't need to check against timestamp since this 
                    // is the first time we are syncing
                    if (localFolderExist && cloudObjectIsFolder)
                    {
                        return SyncAction.SyncChildren;
                    }
                    else
                    {
                        return SyncAction.ResolveCollision;
                    }
                }
                else if (localObjectExist)
                {
                    return SyncAction.Upload;
                }
                else if (cloudObjectExist)
                {
                    return SyncAction.Download;
                }
            }

            // we only need to check against the last sync time stamp 
            // if we were able to sync this object at before
            DateTime lastSyncTime = syncStatus.LastSyncTime;
            FileInfo info = new FileInfo(localPath);
            // Local files count as modified by write time and local folders only by creation time,
            // so adding files inside a folder does not mark the folder itself modified; cloud
            // files use ModificationTime and cloud folders CreationTime. Example: .synced written
            // at 10:00 and a local file written at 10:05 gives a local change.
            bool localObjectHasBeenModified = (localFileExist && info.LastWriteTimeUtc > lastSyncTime) || (localFolderExist && info.CreationTimeUtc > lastSyncTime);
            bool cloudObjectHasBeenModified = (cloudObjectIsFile && cloudObject.ModificationTime > lastSyncTime) || (cloudObjectIsFolder && cloudObject.CreationTime > lastSyncTime);

            // One side is gone after an earlier sync: a change on the surviving side since then
            // means it is new again and is copied over; no change means the other side deleted it,
            // so the deletion is carried over.
            if (localObjectExist && cloudObjectExist == false)
            {
                if (localObjectHasBeenModified)
                {
                    return SyncAction.Upload;
                }
                else
                {
                    return SyncAction.DeleteLocal;
                }
            }
            else if (cloudObjectExist && localObjectExist == false)
            {
                if (cloudObjectHasBeenModified)
                {
                    return SyncAction.Download;
                }
                else
                {
                    return SyncAction.DeleteRemote;
                }
            }
            else // both local and cloud objects exist
            {
                // A file on one side facing a folder on the other always collides; two folders
                // always recurse whatever their times; two files both changed since the last sync
                // collide, and otherwise the one changed side wins.
                if ((localFolderExist && cloudObjectIsFolder == false) || (localFileExist && cloudObjectIsFile == false))
                {
                    return SyncAction.ResolveCollision;
                }
                else if (localFolderExist && cloudObjectIsFolder)
                {
                    return SyncAction.SyncChildren;
                }
                else if (localObjectHasBeenModified && cloudObjectHasBeenModified)
                {
                    return SyncAction.ResolveCollision;
                }
                else if (localObjectHasBeenModified)
                {
                    return SyncAction.Upload;
                }
                else if (cloudObjectHasBeenModified)
                {
                    return SyncAction.Download;
                }
            }

            // Reached when both files exist and neither changed since the last sync.
            return SyncAction.DoNothing;
        }

        /// <summary>
        /// Uses the first cloud object with the file's name in cloudFolder; a missing object, or
        /// one that is not a FileSystemObject, is passed as null and reads as absent in the cloud.
        /// </summary>
        private void SyncFile(string localFilePath, Folder cloudFolder)
        {
            string fileName = Path.GetFileName(localFilePath);
            List<Object> cloudObjects = cloudFolder.GetObjectsByName(fileName);
            Object cloudObject = cloudObjects.Count > 0 ? cloudObjects[0] : null;
            SyncFile(localFilePath, cloudObject as FileSystemObject, cloudFolder);
        }

        /// <summary>
        /// Syncs one folder under its status lock, so a second concurrent sync of the same path
        /// returns at once. Download and Upload are reduced to creating the missing side and then
        /// recursing, so SyncChildren does all the per-item work. Errors are written to .syncError
        /// and rethrown; the finally block releases the lock and reports the final status.
        /// </summary>
        private void SyncFolder(string localFolderPath, FileSystemObject cloudObject, Folder parentCloudFolder)
        {
            //upon deletion, it would create .dll~ or .exe~, don't want to sync those  see task8002
            if (localFolderPath.EndsWith("~"))
                return;


            FileSystemSyncStatus syncStatus = SyncStatusFactory(localFolderPath);
            // False when another thread holds the .syncing marker or the marker cannot be created;
            // the folder is skipped for this pass.
            if (syncStatus.SetAsSyncing() == false)
                return;

            NotifySyncStatus(localFolderPath, syncStatus.Status);

            try
            {
                SyncAction action = GetSyncAction(localFolderPath, cloudObject);
                // DoNothing, SyncChildren, Download, Upload, DeleteLocal, DeleteRemote, ResolveCollision

                // convert the actions to make them easier to write
                if (action == SyncAction.Download)
                {
                    Directory.CreateDirectory(localFolderPath);
                    action = SyncAction.SyncChildren;
                }

                // convert the actions to make them easier to write
                if (action == SyncAction.Upload)
                {
                    cloudObject = parentCloudFolder.CreateFolder(Path.GetFileName(localFolderPath));
                    action = SyncAction.SyncChildren;
                }

                switch (action)
                {
                    case SyncAction.DeleteLocal:

                        // this function will move the folder and all of its files to the recycle bin
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(localFolderPath,
                                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin,
                                    Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
                        break;
                    case SyncAction.DeleteRemote:
                        // Reached only when the cloud folder is unchanged since the last sync
                        // while the local one is gone, so the local deletion is mirrored in the
                        // cloud.
                        cloudObject.Delete();
                        break;
                    case SyncAction.ResolveCollision:
                        // The collision is resolved in the cloud object's own parent, not in
                        // parentCloudFolder.
                        CollisionResolution(localFolderPath, cloudObject, cloudObject.Parent);
                        break;
                    case SyncAction.SyncChildren:
                        Folder fldr = cloudObject as Folder;
                        if (fldr != null)
                        {
                            SyncChildren(localFolderPath, fldr);
                        }
                        break;
                    case SyncAction.DoNothing:
                        break;
                }

                // Even If the folder doesn't exist anymore, we call it synced but remove its exterior.
                // If a folder get download or get created or if there is sort of sync conflict and 
                // we guessed wrong, sync should fix it and then mark it as synced.
                if (Directory.Exists(localFolderPath))
                {
                    syncStatus.SetAsSynced();
                }
                else
                {
                    // Passing true also removes the status folder that holds the markers of every
                    // child.
                    syncStatus.DeleteAllSyncStatus(true);
                }

            }
            catch (Exception e)
            {
                syncStatus.SetAsSyncError(e);
                throw;
            }
            finally
            {
                syncStatus.Cleanup();
                NotifySyncStatus(localFolderPath, syncStatus.Status);
            }
        }

        /// <summary>
        /// Syncs a folder's contents in two phases. The first walks local files and subfolders in
        /// parallel and matches each with the first cloud object of the same name; the second walks
        /// cloud files and subfolders and handles only names with no local file or folder. The
        /// phases run one after the other, so items uploaded in the first are found locally and
        /// skipped in the second. A failure in any item comes out of Parallel as an
        /// AggregateException.
        /// </summary>
        private void SyncChildren(string localFolderPath, Folder cloudFolder)
        {
            Parallel.Invoke(() =>
                   {
                       // sync files
                       string[] files = Directory.GetFiles(localFolderPath);
                       Parallel.ForEach(files, @file =>
                           {
                               SyncFile(@file, cloudFolder);
                           });
                   },
               () =>
                   {
                       // sync folders
                       string[] folders = Directory.GetDirectories(localFolderPath);
                       Parallel.ForEach(folders, folder =>
                           {
                               // A cloud file that shares a local folder's name is passed as well,
                               // and GetSyncAction turns the type mismatch into a collision.
                               List<Object> cloudObjects = cloudFolder.GetObjectsByName(Path.GetFileName(folder));
                               FileSystemObject fldr = cloudObjects.Count > 0 ? cloudObjects[0] as FileSystemObject : null;
                               SyncFolder(folder, fldr, cloudFolder);
                           });
                   });

            Parallel.Invoke(() =>
                   {
                       // Go through cloud folder to sync files
                       List<PeldavelInterop.CloudStorage.File> cloudFiles = cloudFolder.Files;
                       Parallel.ForEach(cloudFiles, cloudFile =>
                           {
                               string filePath = Path.Combine(localFolderPath, cloudFile.Name);
                               if (File.Exists(filePath) == false && Directory.Exists(filePath) == false)
                               {
                                   SyncFile(filePath, cloudFile, cloudFolder);
                               }
                           });
                   },
               () =>
                   {
                       // Go through cloud folder to sync sub-folders
                       List<Folder> cloudSubFolders = cloudFolder.Folders;
                       Parallel.ForEach(cloudSubFolders, cloudSubFolder =>
                           {
                               string folderPath = Path.Combine(localFolderPath, cloudSubFolder.Name);
                               if (File.Exists(folderPath) == false && Directory.Exists(folderPath) == false)
                               {
                                   SyncFolder(folderPath, cloudSubFolder, cloudFolder);
                               }
                           });
                   });
        }

        /// <summary>
        /// Syncs one file under the same .syncing lock as SyncFolder and maps the action to one
        /// operation: upload into cloudFolder, download over the local path, deletion to the
        /// recycle bin, cloud deletion or collision handling. SyncChildren never arises for a file
        /// and is ignored.
        /// </summary>
        private void SyncFile(string localFilePath, FileSystemObject cloudObject, Folder cloudFolder)
        {
            // exceptions will bubble up
            FileSystemSyncStatus syncStatus = SyncStatusFactory(localFilePath);
            if (syncStatus.SetAsSyncing() == false)
                return;

            NotifySyncStatus(localFilePath, syncStatus.Status);

            try
            {
                SyncAction action = GetSyncAction(localFilePath, cloudObject);
                switch (action)
                {
                    case SyncAction.Upload:
                        CloudContentUtils.UploadFile(localFilePath, cloudFolder, null);
                        break;
                    case SyncAction.Download:
                        CloudContentUtils.DownloadFile(localFilePath, cloudObject as PeldavelInterop.CloudStorage.File, true);
                        break;
                    case SyncAction.DeleteLocal:
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(localFilePath,
                                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin,
                                    Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
                        break;
                    case SyncAction.DeleteRemote:
                        cloudObject.Delete();
                        break;
                    case SyncAction.ResolveCollision:
                        CollisionResolution(localFilePath, cloudObject, cloudFolder);
                        break;
                    case SyncAction.DoNothing:
                        break;
                    case SyncAction.SyncChildren:
                        break;
                }

                // A file that still exists is marked synced, which resets LastSyncTime to now; a
                // removed file loses its markers, so a later file with the same name starts as
                // never synced.
                if (File.Exists(localFilePath))
                {
                    syncStatus.SetAsSynced();
                }
                else
                {
                    syncStatus.DeleteAllSyncStatus(false);
                }
            }
            catch (Exception e)
            {
                syncStatus.SetAsSyncError(e);
                throw;
            }
            finally
            {
                syncStatus.Cleanup();
                NotifySyncStatus(localFilePath, syncStatus.Status);
            }
        }

        /// <summary>
        /// Keeps both sides of a clash by renaming the cloud object to the first free
        /// "name(n).ext", then syncing the local item up under the original name and bringing the
        /// renamed cloud item down under the new name. Example: for report.txt, if report(2).txt
        /// already exists in the cloud folder, the cloud copy becomes report(3).txt.
        /// </summary>
        private void CollisionResolution(string localFilePath, FileSystemObject cloudObject, Folder cloudFolder)
        {
            bool localObjectIsFolder = Directory.Exists(localFilePath);
            bool cloudObjectIsFolder = cloudObject.Type == Object.ObjectType.Folder;
            // A snapshot of the folder taken once before the loop; the loop checks cloud names
            // without regard to case, checks the local side through File.Exists, and starts
            // numbering at 2.
            List<Object> cloudObjects = cloudFolder.Objects;

            // Create non-colliding name for the less recently modified object
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(localFilePath);

            int duplicateCount = 1;
            string newName = null;
            string newPath = null;
            do
            {
                duplicateCount++;

                // name will use the format: fileName(2).ext
                newName = fileNameWithoutExtension + "(" + duplicateCount.ToString() + ")" + Path.GetExtension(localFilePath);
                newPath = Path.Combine(Path.GetDirectoryName(localFilePath), newName);
            }
            while (cloudObjects.Exists(obj => string.Equals(obj.Name, newName, StringComparison.OrdinalIgnoreCase))
                        || File.Exists(newPath));

            cloudObject.Rename(newName);

            // Since the local or the cloud is more recent than the one that is being renamed, sync the one that
            // wasn't renamed using the original name
            if (localObjectIsFolder)
            {
                // A local folder gets a new cloud folder with the original name, filled from the
                // local tree.
                Folder fldr = cloudFolder.CreateFolder(Path.GetFileName(localFilePath));
                SyncChildren(localFilePath, fldr);
            }
            else
            {
                CloudContentUtils.UploadFile(localFilePath, cloudFolder, null);
            }

            if (cloudObjectIsFolder)
            {
                // it's the newPath which is using the non-colliding name
                SyncFolder(newPath, cloudObject as Folder, cloudFolder);
            }
            else
            {
                // Files are downloaded directly under their own status lock; unlike in SyncFile, a
                // download error is written to .syncError but not rethrown.
                FileSystemSyncStatus syncStatus = SyncStatusFactory(newPath);
                if (syncStatus.SetAsSyncing())
                {
                    try
                    {
                        CloudContentUtils.DownloadFile(newPath, cloudObject as PeldavelInterop.CloudStorage.File, true);
                        syncStatus.SetAsSynced();
                    }
                    catch (Exception ex)
                    {
                        syncStatus.SetAsSyncError(ex);
                    }
                    finally
                    {
                        syncStatus.Cleanup();
                        NotifySyncStatus(newPath, syncStatus.Status);
                    }
                }
            }
        }

        /// <summary>
        /// Always stops the timer and removes OnTimer first, so the handler is never attached
        /// twice; the timer restarts only when asked and the interval is positive, using the
        /// current m_SyncFrequency.
        /// </summary>
        private void MonitorTimer(bool bStart)
        {
            m_UpdateTimer.Stop();
            m_UpdateTimer.Elapsed -= OnTimer;
            if (bStart && m_SyncFrequency > 0)
            {
                m_UpdateTimer.Interval = m_SyncFrequency;
                m_UpdateTimer.Elapsed += OnTimer;
                m_UpdateTimer.Start();
            }
        }

        /// <summary>
        /// Runs one pass over every mapping whose monitor flag is set. The timer is stopped for the
        /// whole pass and restarted at the end, so the next pass starts m_SyncFrequency after this
        /// one ends rather than on a fixed beat.
        /// </summary>
        private void OnTimer(object sender, EventArgs e)
        {
            if (System.Threading.Interlocked.Exchange(ref m_PassRunning, 1) == 1)
                return;
            MonitorTimer(false);
            try
            {
                // This is one way sync only
                Parallel.ForEach(m_LocalToCloudPathMap,
                    entry =>
                        {
                            if (entry.Value.Item2 == true)
                            {
                                // Must run before EnsureCloudPathExists, which would recreate the
                                // missing cloud folders and hide that they were gone.
                                ClearSyncStatusIfRootSyncCloudPathMissing(entry.Key, entry.Value.Item1);

                                Folder cloudFolder = EnsureCloudPathExists(entry.Value.Item1);
                                if (cloudFolder != null)
                                {
                                    SyncFolder(entry.Key, cloudFolder, cloudFolder.Parent);
                                }
                            }
                        });
            }
            catch (Exception ex)
            {
                // An item failure can end the pass before every mapping is done; the exception
                // goes no further, and the timer is restarted below.
                string[] errors = CloudContentUtils.GetErrorList(ex);
            }
            m_PassRunning = 0;
            MonitorTimer(true);
        }
    }

    /// <summary>
    /// Sync state of one item, kept as marker files at its mapped path plus a suffix: .syncing
    /// exists only while a sync holds its handle open, the write time of .synced is the last
    /// successful sync, and .syncError holds the last error text. One instance serves one attempt:
    /// SetAsSyncing, then SetAsSynced or SetAsSyncError, then Cleanup.
    /// </summary>
    class FileSystemSyncStatus
    {
        private string m_LocalPath;
        /// <summary>
        /// Open handle on the .syncing marker; set by a successful SetAsSyncing and required by
        /// SetAsSynced and SetAsSyncError.
        /// </summary>
        private FileStream m_SyncStatusFS = null;

        /// <summary>
        /// Creates only the folder that will hold the markers, not the markers themselves.
        /// </summary>
        public FileSystemSyncStatus(string localPath)
        {
            string syncStatusPath = Path.GetDirectoryName(localPath);
            if (!Directory.Exists(syncStatusPath))
            {
                Directory.CreateDirectory(syncStatusPath);
            }
            m_LocalPath = localPath;
        }

        ~FileSystemSyncStatus()
        {
            Cleanup();
        }

        public SyncStatus Status
        {
            get
            {
                // In-progress wins over error and error wins over success, since .synced stays in
                // place when an error is recorded.
                if (File.Exists(m_LocalPath + ".syncing"))
                {
                    return (SyncStatus.Syncing);
                }
                else if (File.Exists(m_LocalPath + ".syncError"))
                {
                    return (SyncStatus.SyncError);
                }
                else if (File.Exists(m_LocalPath + ".synced"))
                {
                    return (SyncStatus.Synced);
                }
                else
                {
                    return (SyncStatus.NotSynced);
                }
            }
        }

        public bool IsSyncedBefore
        {
            get { return File.Exists(m_LocalPath + ".synced"); }
        }

        public DateTime LastSyncTime
        {
            get
            {
                // Callers check IsSyncedBefore first; for a missing marker FileInfo reports a
                // fixed placeholder time instead of throwing.
                FileInfo info = new FileInfo(m_LocalPath + ".synced");
                return info.LastWriteTimeUtc;
            }
        }

        public bool SetAsSyncing()
        {
            // file will be deleted after the handle is closed
            try
            {
                // File.Create opens with no sharing, so while this handle is open another attempt
                // on the same path throws and returns false; the marker acts as a lock for each
                // item, and DeleteOnClose removes it once Cleanup closes the handle.
                m_SyncStatusFS = File.Create(m_LocalPath + ".syncing", 64, FileOptions.DeleteOnClose);
                return (m_SyncStatusFS != null);
            }
            catch (Exception)
            {
                // no syncStatus directory, probably because the .syncing,
                // .syncError or .synced were deleted 
            }

            return false;
        }

        /// <summary>
        /// Does nothing unless this instance holds the .syncing lock. It recreates .synced so its
        /// write time becomes the new LastSyncTime, removes any .syncError, then releases the lock;
        /// failures are swallowed and show only as a false result.
        /// </summary>
        public bool SetAsSynced()
        {
            bool result = false;

            try
            {
                if (m_SyncStatusFS != null)
                {
                    FileInfo info = new FileInfo(m_LocalPath + ".synced");
                    info.Delete();
                    using (info.Create())
                    {
                        File.Delete(m_LocalPath + ".syncError");
                        result = true;
                    }
                }
            }
            catch (Exception)
            {
                // no syncStatus directory, probably because the .syncing,
                // .syncError or .synced were deleted 
            }

            Cleanup();
            return result;
        }

        /// <summary>
        /// Same lock rule as SetAsSynced; it rewrites .syncError with the error messages one per
        /// line and leaves .synced alone, so LastSyncTime still points at the last success.
        /// </summary>
        public bool SetAsSyncError(Exception e)
        {
            string[] errors = CloudContentUtils.GetErrorList(e);

            bool result = false;

            try
            {
                if (m_SyncStatusFS != null)
                {
                    FileInfo info = new FileInfo(m_LocalPath + ".syncError");
                    info.Delete();
                    using (StreamWriter errorStream = info.CreateText())
                    {
                        errorStream.WriteLine(String.Join("\r\n", errors));
                        result = true;
                    }
                }
            }
            catch (Exception)
            {
                // no syncStatus directory, probably because the .syncing,
                // .syncError or .synced were deleted 
            }

            Cleanup();
            return result;
        }

        /// <summary>
        /// Closing the handle deletes the .syncing marker; closing an already closed FileStream
        /// does no harm, so SetAsSynced and the callers' finally blocks can both call this.
        /// </summary>
        public void Cleanup()
        {
            if (m_SyncStatusFS != null)
            {
                m_SyncStatusFS.Close();
            }
        }

        /// <summary>
        /// Removes the success and error markers; with bFolder it also deletes the folder named
        /// after the item, which holds the markers of everything inside it, so the whole tree goes
        /// back to never synced.
        /// </summary>
        public void DeleteAllSyncStatus(bool bFolder)
        {
            File.Delete(m_LocalPath + ".syncError");
            File.Delete(m_LocalPath + ".synced");
            if (bFolder && Directory.Exists(m_LocalPath))
            {
                Directory.Delete(m_LocalPath, true);
            }
        }
    }
}
