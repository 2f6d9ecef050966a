// Working replacement of the cloud storage library (namespace PeldavelInterop.CloudStorage): the
// account's files and folders. The OneDrive service cannot be reached here: a folder of this machine
// stands in for it. An item's ID is its path inside that folder ("/", "/Docs", "/Docs/a.png"), names
// are matched ignoring case as on the service, times are UTC, and listings are read afresh from the
// folder on every call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PeldavelInterop.CloudStorage
{
    public class Object
    {
        public enum ObjectType
        {
            File,
            Folder
        }

        internal Provider m_Provider;

        internal Object(Provider provider, string id, ObjectType type)
        {
            m_Provider = provider;
            ID = id;
            Type = type;
        }

        public ObjectType Type { get; private set; }
        public string ID { get; protected set; }

        /// <summary>
        /// The root folder carries the service's name.
        /// </summary>
        public string Name
        {
            get { return ID == "/" ? m_Provider.Name : ID.Substring(ID.LastIndexOf('/') + 1); }
        }

        internal string LocalPath
        {
            get { return m_Provider.LocalPath(ID); }
        }

        internal static string ChildID(string parentID, string name)
        {
            return parentID.TrimEnd('/') + "/" + name;
        }
    }

    public abstract class FileSystemObject : Object
    {
        internal FileSystemObject(Provider provider, string id, ObjectType type)
            : base(provider, id, type)
        {
        }

        protected abstract FileSystemInfo Info { get; }

        /// <summary>
        /// Null for the root.
        /// </summary>
        public string ParentID
        {
            get
            {
                if (ID == "/")
                    return null;
                int lastSlash = ID.LastIndexOf('/');
                return lastSlash == 0 ? "/" : ID.Substring(0, lastSlash);
            }
        }

        public Folder Parent
        {
            get { return ParentID == null ? null : new Folder(m_Provider, ParentID); }
        }

        public Uri Link
        {
            get { return new Uri(LocalPath); }
        }

        public DateTime CreationTime
        {
            get { return Info.CreationTimeUtc; }
        }

        public DateTime ModificationTime
        {
            get { return Info.LastWriteTimeUtc; }
        }

        /// <summary>
        /// Fails when the name is taken; the root cannot be renamed.
        /// </summary>
        public void Rename(string newName)
        {
            if (ParentID == null)
                throw new InvalidOperationException("The root folder cannot be renamed.");
            string newID = ChildID(ParentID, newName);
            if (Type == ObjectType.Folder)
                Directory.Move(LocalPath, m_Provider.LocalPath(newID));
            else
                System.IO.File.Move(LocalPath, m_Provider.LocalPath(newID));
            ID = newID;
        }

        public void Delete()
        {
            if (ParentID == null)
                throw new InvalidOperationException("The root folder cannot be deleted.");
            if (Type == ObjectType.Folder)
                Directory.Delete(LocalPath, true);
            else
                System.IO.File.Delete(LocalPath);
        }
    }

    public class Folder : FileSystemObject
    {
        internal Folder(Provider provider, string id)
            : base(provider, id, ObjectType.Folder)
        {
        }

        protected override FileSystemInfo Info
        {
            get { return new DirectoryInfo(LocalPath); }
        }

        public bool IsRoot
        {
            get { return ID == "/"; }
        }

        #region listings

        public int ObjectCount
        {
            get { return Directory.Exists(LocalPath) ? Directory.GetFileSystemEntries(LocalPath).Length : 0; }
        }

        public List<Folder> Folders
        {
            get { return Names(Directory.GetDirectories(LocalPath)).Select(name => new Folder(m_Provider, ChildID(ID, name))).ToList(); }
        }

        public List<File> Files
        {
            get { return Names(Directory.GetFiles(LocalPath)).Select(name => new File(m_Provider, ChildID(ID, name))).ToList(); }
        }

        public List<Object> Objects
        {
            get { return Folders.Concat<Object>(Files).ToList(); }
        }

        public List<Object> GetObjectsByName(string name)
        {
            return Objects.Where(obj => String.Equals(obj.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public List<Folder> GetFoldersByName(string name)
        {
            return Folders.Where(folder => String.Equals(folder.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static IEnumerable<string> Names(string[] paths)
        {
            return paths.Select(Path.GetFileName).OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Listings are read afresh on every call, so there is nothing to drop.
        /// </summary>
        public void ClearCache()
        {
        }

        #endregion

        #region changes

        public Folder CreateFolder(string name)
        {
            Directory.CreateDirectory(Path.Combine(LocalPath, name));
            return new Folder(m_Provider, ChildID(ID, name));
        }

        /// <summary>
        /// Replaces a file of that name. progress(pos, length) is asked before each read; when it
        /// answers false the upload stops, nothing is written and null is returned.
        /// </summary>
        public File Upload(string name, long length, Stream stream, Func<long, long, bool> progress)
        {
            List<Object> existing = GetObjectsByName(name);
            string id = ChildID(ID, existing.Count > 0 ? existing[0].Name : name);
            string temp = Path.GetTempFileName();
            try
            {
                bool bContinue;
                long pos = 0;
                int count;
                using (FileStream dest = System.IO.File.Create(temp))
                {
                    byte[] buffer = new byte[65536];
                    while ((bContinue = progress == null || progress(pos, length)) && (count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        dest.Write(buffer, 0, count);
                        pos += count;
                    }
                }
                if (!bContinue)
                    return null;
                System.IO.File.Move(temp, m_Provider.LocalPath(id), true);
                return new File(m_Provider, id);
            }
            finally
            {
                System.IO.File.Delete(temp);
            }
        }

        #endregion
    }

    public class File : FileSystemObject
    {
        internal File(Provider provider, string id)
            : base(provider, id, ObjectType.File)
        {
        }

        protected override FileSystemInfo Info
        {
            get { return new FileInfo(LocalPath); }
        }

        public long Size
        {
            get { return new FileInfo(LocalPath).Length; }
        }

        public string Description
        {
            get { return ""; }
        }

        public Uri Preview
        {
            get { return null; }
        }

        public Uri Thumbnail
        {
            get { return null; }
        }

        public Stream Download()
        {
            return System.IO.File.OpenRead(LocalPath);
        }
    }
}
