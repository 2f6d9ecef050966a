// Stand-in for the host program's utilities (namespaces Cyrofen.Utilities and Providers.Helpers):
// the host's settings, its credential store and its list of files to delete at shutdown. Each does
// its work for real, the credential store in files under application data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Cyrofen.Utilities
{
    public class AppBoxInfo
    {
        private static readonly AppBoxInfo s_Instance = new AppBoxInfo();

        public static AppBoxInfo GetInstance()
        {
            return s_Instance;
        }

        /// <summary>
        /// The host's setting that allows the internet; true unless the host turns it off.
        /// </summary>
        public bool CanUseInternet { get; set; } = true;

        public CultureInfo AppUICulture
        {
            get { return CultureInfo.CurrentUICulture; }
        }

        /// <summary>
        /// The host's folder under application data.
        /// </summary>
        public string AppUserPathDir
        {
            get { return "Cyrofen"; }
        }
    }
}

namespace Providers.Helpers
{
    /// <summary>
    /// Keeps each credential in a file of its own, named by its key.
    /// </summary>
    public static class CredUtils
    {
        private static string CredentialPath(string key)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                Cyrofen.Utilities.AppBoxInfo.GetInstance().AppUserPathDir, "Credentials");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Uri.EscapeDataString(key));
        }

        /// <summary>
        /// Null when nothing is stored under the key.
        /// </summary>
        public static string ReadCredential(string key)
        {
            string path = CredentialPath(key);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public static void WriteCredential(string key, string value)
        {
            File.WriteAllText(CredentialPath(key), value);
        }

        public static void DeleteCredential(string key)
        {
            File.Delete(CredentialPath(key));
        }
    }

    public static class FileUtils
    {
        private static readonly List<string> s_DeleteOnShutdown = new List<string>();

        static FileUtils()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                lock (s_DeleteOnShutdown)
                {
                    foreach (string path in s_DeleteOnShutdown)
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch (Exception)
                        {
                            // a file still open elsewhere stays
                        }
                    }
                }
            };
        }

        public static void AddToDeleteOnShutdownList(string path)
        {
            lock (s_DeleteOnShutdown)
            {
                s_DeleteOnShutdown.Add(path);
            }
        }
    }
}
