// A short host: it creates the plug-in's search providers as the host program does and drives each
// job from one command a line on standard input. It holds none of the plug-in's own logic.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Providers;

namespace Example
{
    /// <summary>
    /// Commands from standard input act on m_Provider; Main fills it while listing the providers,
    /// then hands each tokenized line to Run.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Reassigned for each provider type found, so after the listing only the last one created
        /// receives commands; with none found it stays null and every command prints an error line.
        /// </summary>
        private static BaseWebProvider m_Provider;

        static void Main()
        {
            // A WPF host registers the pack scheme by which the providers name their images.
            UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);

            // A failure to load the plug-in is not caught, so it ends the program before any
            // command is read.
            Assembly plugin = Assembly.Load("SearchCloudStorage");
            // Only types marked with SearchProviderAttribute are created; each needs a public
            // parameterless constructor and must derive from BaseWebProvider, or the creation or
            // the cast throws.
            foreach (Type type in plugin.GetTypes().Where(t => t.GetCustomAttribute<SearchProviderAttribute>() != null))
            {
                m_Provider = (BaseWebProvider)Activator.CreateInstance(type);
                // a stored credential signs the provider in on a background task
                for (int i = 0; i < 10 && !m_Provider.SignInController.IsSignedIn; i++)
                    Thread.Sleep(100);
                // The wait above pauses at most ten times for 100 ms, so a sign-in that takes
                // longer than about a second is reported here as not signed in.
                Console.WriteLine("provider: " + m_Provider.Title + " (" + type.Name + "), available " + m_Provider.IsAvailable
                    + ", signed in " + m_Provider.SignInController.IsSignedIn);
                Console.WriteLine("  " + m_Provider.LandingPageShortText);
                Console.WriteLine("  " + m_Provider.LandingPageLongText);
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A double-quoted run becomes one argument without its quotes, and anything else
                // splits at white space: mkdir Root "New folder" gives mkdir, Root and New folder.
                // A pair of quotes with nothing between gives an empty argument, and an unclosed
                // quote stays part of its word.
                string[] args = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
                if (args.Length == 0)
                    continue;
                Console.WriteLine("> " + line);
                try
                {
                    // Any exception, such as one from a missing argument or a number that does not
                    // parse, prints as an error line, and the next line is then read.
                    Run(args);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A folder is named by its Path, the root by the provider's Title.
        /// </summary>
        private static ISearchFolder Folder(string path)
        {
            ISearchFolder folder = m_Provider.GetFolder(path);
            // A null folder becomes an ArgumentException, so the command prints the path it could
            // not find instead of failing later on a null reference.
            if (folder == null)
                throw new ArgumentException("no folder " + path);
            return folder;
        }

        /// <summary>
        /// A file is named by its ID and rebuilt as the host rebuilds a favourite.
        /// </summary>
        private static ISearchResultViewModel File(string id)
        {
            // Only the ID is passed; every other detail of the item is left empty, unknown or
            // false.
            ISearchResultViewModel item = m_Provider.ConstructItem(id, null, AssetType.Unknown, null, null, null, false, null, null, null);
            if (item == null)
                throw new ArgumentException("no file " + id);
            return item;
        }

        private static ISearchResultItem Item(string name)
        {
            // A name is tried as a folder path first and then as a file ID, so a name that is both
            // gives the folder; a name that is neither throws from File.
            ISearchFolder folder = m_Provider.GetFolder(name);
            return folder != null ? folder.SearchResultItem : File(name).Model;
        }

        /// <summary>
        /// Commands read their arguments by position, so a command given too few throws
        /// IndexOutOfRangeException, which Main prints.
        /// </summary>
        private static void Run(string[] args)
        {
            ISyncManager sync = m_Provider.SyncManager;
            // The status handler is set on the first command and is not replaced once set. A
            // provider without a sync manager gives null here, and the sync commands then end in
            // an error line.
            if (sync != null && sync.NotifySyncStatusEvent == null)
                sync.NotifySyncStatusEvent = (path, status) => Console.WriteLine("  sync status: " + path + " " + status);

            switch (args[0])
            {
                case "signin":
                    Console.WriteLine("signed in: " + m_Provider.SignInController.SignIn(IntPtr.Zero));
                    break;
                case "signout":
                    Console.WriteLine("signed out: " + m_Provider.SignInController.Signout(IntPtr.Zero));
                    break;
                case "folders":
                    // Without a path the root is listed, named by its Title; a folder whose
                    // Subfolders is null lists nothing.
                    ISearchFolder parent = Folder(args.Length > 1 ? args[1] : m_Provider.RootFolder.Title);
                    foreach (ISearchFolder sub in parent.Subfolders ?? new SearchList<ISearchFolder>())
                        Console.WriteLine("  " + sub.Title + "  path " + sub.Path + "  children " + sub.HasChildren + "  " + sub.FullDisplayName);
                    break;
                case "search":
                    Search(args);
                    break;
                case "props":
                    Properties(Item(args[1]));
                    break;
                // The new name is set through the item's Title; the line printed next echoes the
                // argument and does not read the title back.
                case "rename":
                    ((WebItem)Item(args[1])).Title = args[2];
                    Console.WriteLine("renamed: " + args[2]);
                    break;
                case "mkdir":
                    ISearchFolder created = Folder(args[1]).Manipulator.CreateFolder(args[2], true);
                    Console.WriteLine(created != null ? "created: " + created.Path : "not created");
                    break;
                case "put":
                    ISearchFolderManipulator target = Folder(args[1]).Manipulator;
                    // The uploads run between FreezeUpdateEvents and UnfreezeUpdateEvents. Each
                    // local file gets one Copy, under the name GetUniqueName gives for its file
                    // name, with no warning and no progress callback.
                    target.FreezeUpdateEvents();
                    foreach (string local in args.Skip(2))
                    {
                        string name = target.GetUniqueName(Path.GetFileName(local));
                        Console.WriteLine("  " + name + ": " + (target.Copy(name, local, false, null) ? "uploaded" : "failed"));
                    }
                    target.UnfreezeUpdateEvents();
                    break;
                case "get":
                    Console.WriteLine("local path: " + m_Provider.GetLocalPath(File(args[1]), false, null));
                    break;
                case "rm":
                    Console.WriteLine("deleted: " + Folder(args[1]).Manipulator.DeleteItem(args[2], false));
                    break;
                case "delete":
                    SearchList<ISearchResultViewModel> items = new SearchList<ISearchResultViewModel>();
                    // AddRange runs the Select in full, so an ID that cannot be rebuilt throws
                    // before DeleteItems is called, and nothing is deleted.
                    items.AddRange(args.Skip(1).Select(File));
                    Console.WriteLine("deleted: " + m_Provider.DeleteItems(items));
                    break;
                case "copy":
                case "move":
                    // copy and move share this path; they differ only in the bMove flag and in the
                    // check that skips a move into a folder that already holds the item.
                    ISearchResultItem transferItem = Item(args[1]);
                    ISearchFolderManipulator targetFolder = Folder(args[2]).Manipulator;
                    if (args[0] == "move" && targetFolder.ContainsItem(transferItem))
                    {
                        Console.WriteLine("already there: " + args[1]);
                        break;
                    }
                    ITransferTarget transferTarget = targetFolder.GetTransferTarget();
                    Console.WriteLine("transferred: " + transferTarget.TransferItemTo(new TransferContext(), transferItem, args[0] == "move"));
                    break;
                case "sync":
                    // A null task is skipped; Wait blocks until the sync ends and rethrows any
                    // failure as an AggregateException, whose message Main prints.
                    sync.SyncFolderAsync(args[1], args[2])?.Wait();
                    Console.WriteLine("status: " + sync.GetSyncStatus(args[1]));
                    break;
                case "syncfile":
                    sync.SyncFileAsync(args[1], args[2])?.Wait();
                    Console.WriteLine("status: " + sync.GetSyncStatus(args[1]));
                    break;
                case "monitor":
                    sync.MonitorChanges(args[1], args[2], true, int.Parse(args[3]));
                    break;
                case "status":
                    Console.WriteLine("status: " + sync.GetSyncStatus(args[1]));
                    break;
                case "wait":
                    // Pauses the command loop for the given milliseconds so that background work
                    // can run before the next command.
                    Thread.Sleep(int.Parse(args[1]));
                    break;
                default:
                    Console.WriteLine("unknown command " + args[0]);
                    break;
            }
        }

        /// <summary>
        /// search folder keywords [recursive] [folders] [only=.a,.b] [except=.c]. With neither
        /// list, every type is searched: "." is no file's extension.
        /// </summary>
        private static void Search(string[] args)
        {
            ISearch search = m_Provider.NewSearch(Folder(args[1]));
            search.Keywords = args[2];
            // These words are matched against every argument, so a folder or keyword given as
            // exactly recursive or folders also turns the option on.
            search.Recursive = args.Contains("recursive");
            search.IncludeFolders = args.Contains("folders");
            string only = args.FirstOrDefault(a => a.StartsWith("only="));
            string except = args.FirstOrDefault(a => a.StartsWith("except="));
            if (only != null)
                search.FileTypeFilter = only.Substring(5).Split(',').ToList();
            // With only= and no except=, the exclusion list is left as the search had it; with
            // neither, except= defaults to ".", a list of one entry.
            if (except != null || only == null)
                search.FileTypeFilterIfNotThese = (except ?? "except=.").Substring(7).Split(',').ToList();
            search.StartSearch(false);
            // Blocks until the search is done, so Results is read complete rather than as results
            // arrive.
            search.WaitForCompletion();
            foreach (ISearchResultViewModel result in search.Results)
                Console.WriteLine("  " + result.Model.Title + "  " + (result.Model is ISearchFolder ? ((ISearchFolder)result.Model).Path : result.Model.ProviderItemID));
        }

        /// <summary>
        /// On a method of its own: ItemProperties holds a WPF type, which loads only where WPF runs.
        /// </summary>
        private static void Properties(ISearchResultItem item)
        {
            // Passed by ref, so the values printed are those of whatever instance GetProperties
            // leaves in props.
            ItemProperties props = new ItemProperties();
            ((WebItem)item).GetProperties(ref props);
            Console.WriteLine("  " + props.objType + " " + props.Title + " " + props.Path + " size " + props.Size + " modified " + props.Modified);
        }
    }

    /// <summary>
    /// The host's side of a transfer: prints progress and errors, and answers a name conflict with
    /// the suggested unique name.
    /// </summary>
    class TransferContext : ITransferContext
    {
        public bool Progress(ITransferTarget target, ISearchResultItem item, long pos, long size)
        {
            Console.WriteLine("  progress: " + item.FileName + " " + pos + "/" + size);
            return true;
        }

        /// <summary>
        /// Returns the suggested name whether or not there is a conflict, and never an empty one,
        /// so no transfer is cancelled here; a line is printed only when an existing item is given.
        /// </summary>
        public string GetNameConflictResolution(ITransferTarget target, ISearchResultItem existing, ISearchResultItem src, string suggestedName)
        {
            if (existing != null)
                Console.WriteLine("  name conflict: " + src.FileName + " -> " + suggestedName);
            return suggestedName;
        }

        public void OnError(string message)
        {
            Console.WriteLine("  transfer error: " + message);
        }

        /// <summary>
        /// Always false, so this host never asks a transfer to cancel.
        /// </summary>
        public bool CancellationPending
        {
            get { return false; }
        }

        public bool IsPreparing
        {
            get { return false; }
        }
    }
}
