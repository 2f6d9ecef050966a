/*
 * Moves file bytes between local disk and cloud folders, and flattens exceptions into lists of
 * messages. An upload opens the local file and passes its length and stream to the folder's
 * Upload. A download copies the cloud stream in chunks, and the progress callback can stop the
 * loop. It can go through a side file that is copied over the target only after a complete read.
 * GetErrorList walks nested AggregateExceptions recursively and keeps each distinct message once.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;

using PeldavelInterop.CloudStorage;
namespace SearchCloudStorage
{
    public class CloudContentUtils
    {
        /// <summary>
        /// Uses the local file's own name as the cloud name, so "C:\pics\a.png" uploads as "a.png".
        /// </summary>
        public static bool UploadFile(string localFilePath, PeldavelInterop.CloudStorage.Folder cloudFolder, Func<long, long, bool> progressCallback = null)
        {   
            return UploadFile(Path.GetFileName(localFilePath), localFilePath, cloudFolder, progressCallback);
        }

        public static bool UploadFile(string fileName, string localFilePath, PeldavelInterop.CloudStorage.Folder cloudFolder, Func<long, long, bool> progressCallback = null)
        {
            // The stream is disposed whether Upload returns or throws, and its Length is the byte
            // count passed to Upload. Success means only that Upload returned a non-null object.
            using (FileStream source = System.IO.File.OpenRead(localFilePath))
            {
                return cloudFolder.Upload(fileName, source.Length, source, progressCallback) != null;
            }
        }

        public static bool DownloadFile(string localFilePath, PeldavelInterop.CloudStorage.File cloudFile, bool useBackup /*Save as*/, Func<long, long, bool> progressCallback = null)
        {
            bool success = true;
            // With useBackup the data goes to "<target>.download~", so a failed or cancelled
            // download leaves an existing target untouched; for example "x.jpg" is first written
            // as "x.jpg.download~".
            string filePath = useBackup ? localFilePath + ".download~" : localFilePath;
            try
            {
                using (FileStream dest = System.IO.File.Create(filePath))
                {
                    using (Stream source = cloudFile.Download())
                    {
                        // No stream is a failed download, so an empty side file never replaces the
                        // target.
                        success = (source != null);
                        if (source != null)
                        {
                            byte[] buffer = new byte[4096];
                            long pos = 0;
                            long size = cloudFile.Size;
                            // The callback runs before every read with the bytes written so far
                            // and the size the cloud reports. Returning false ends the loop and
                            // leaves success false. A zero-length read breaks out while success
                            // still holds the callback's true.
                            while ((success = (progressCallback == null || progressCallback(pos, size))))
                            {
                                int count = source.Read(buffer, 0, buffer.Length);
                                if (count == 0)
                                    break; // done!
                                dest.Write(buffer, 0, count);
                                pos += count;
                            }
                        }
                    }
                }

                // check if the resulting file is the same!
                if (useBackup)
                {
                    FileInfo backupInfo = new FileInfo(filePath);
                    // The copy over the target runs only after a successful loop. A copy whose
                    // length differs from the side file's length counts as a failure.
                    if (backupInfo.Exists && success) // copy backup back!
                    {
                        var copy = backupInfo.CopyTo(localFilePath, true);
                        success = (copy.Length == backupInfo.Length);
                    }
                }
            }
            finally
            {
                // The side file is removed whether the download succeeded, failed or threw.
                // Without useBackup the target itself keeps whatever was written, even a partial
                // file.
                if (useBackup && System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }
            }
            return success;
        }

        private static void AddErrors(Exception ex, ref List<string> errors)
        {
            // Recursion flattens AggregateException nesting of any depth, and only non-aggregate
            // exceptions add messages. Messages are compared as exact strings and kept in
            // first-seen order.
            if (ex is AggregateException)
            {
                var agE = ex as AggregateException;
                foreach (var subEx in agE.InnerExceptions)
                {
                    AddErrors(subEx, ref errors);
                }
            }
            else if (!errors.Contains(ex.Message))
            {
                errors.Add (ex.Message);
            }
        }

        /// <summary>
        /// For example, an AggregateException wrapping two exceptions that both say "Timeout"
        /// yields a one-entry array. An AggregateException with no inner exceptions yields an empty
        /// array.
        /// </summary>
        public static string[] GetErrorList(Exception ex)
        {
            var errorList = new List<string>();
            AddErrors(ex, ref errorList);
            return errorList.ToArray();
        }
    }
}
