/*
 * Keeps a per-user registry list of temporary files and directories so that any left behind can be
 * deleted on a later run. Tracking calls append a path to a multi-string value under the
 * current-user key. The delete-and-untrack calls try the deletion and drop the entry only if it
 * succeeded or the path was already gone. CleanupPendingItems retries every tracked path and
 * rewrites each value with just the ones still failing. Temp file streams bypass the registry and
 * rely on Windows deleting the file when its handle closes.
 */
namespace App
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Microsoft.Win32;
    using GaltaVan.WinInterop.Kernel;

    static class TempTracker
    {
        /// <summary>
        /// Registry path under HKEY_CURRENT_USER that holds the TempFile and TempDirs multi-string
        /// values used by every tracking method here.
        /// </summary>
        const string MemProfWinRegKey = @"Software\GaltaVan\MemProfiler4";

        /// <summary>
        /// Retries deletion of every tracked file and directory, then rewrites each list to hold
        /// only the paths whose deletion threw; paths that no longer exist are dropped, so the
        /// lists can shrink even when nothing is deleted.
        /// </summary>
        public static void CleanupPendingItems()
        {
            // Opened writable but not created: if the key is missing, nothing is tracked and the
            // method does nothing.
            using( RegistryKey key = Registry.CurrentUser.OpenSubKey(MemProfWinRegKey, true) )
            {
                if (key != null)
                {
                    // A missing value yields an empty array, so the loop runs zero times and the
                    // value is then deleted, which DeleteValue with false tolerates when absent.
                    string[] files = (string[]) key.GetValue( "TempFile", new string[0] );
                    List<string> remainingFileList = new List<string>();

                    foreach( string file in files )
                    {
                        if( File.Exists( file ) )
                        {
                            try
                            {
                                File.Delete( file );
                            }
                            catch( Exception )
                            {
                                // Still locked
                                remainingFileList.Add( file );
                            }
                        }
                    }

                    if( remainingFileList.Count == 0 )
                    {
                        // Removing the value rather than storing an empty array makes "nothing
                        // pending" look the same as "never tracked".
                        key.DeleteValue( "TempFile", false );
                    }
                    else
                    {
                        key.SetValue( "TempFile", remainingFileList.ToArray() );
                    }


                    string[] dirs = (string[]) key.GetValue( "TempDirs", new string[0] );
                    List<string> remainingDirList = new List<string>();
                    foreach( string dir in dirs )
                    {
                        if( Directory.Exists( dir ) )
                        {
                            try
                            {
                                // Recursive, so a directory with an in-use file may be partly
                                // emptied, throw, and stay listed for another attempt.
                                Directory.Delete( dir, true );
                            }
                            catch( Exception )
                            {
                                // Still locked
                                remainingDirList.Add( dir );
                            }
                        }
                    }

                    if( remainingDirList.Count == 0 )
                    {
                        key.DeleteValue( "TempDirs", false );
                    }
                    else
                    {
                        key.SetValue( "TempDirs", remainingDirList.ToArray() );
                    }
                }
            }
        }

        /// <summary>
        /// Appends without checking for an existing entry, so the same path can appear twice; for
        /// example, ["a"] becomes ["a", tempFile]. CreateSubKey makes the key if it is absent.
        /// </summary>
        public static void TrackFileForDeletion( string tempFile )
        {
            using( RegistryKey key = Registry.CurrentUser.CreateSubKey(MemProfWinRegKey) )
            {
                string[] oldFiles = (string[]) key.GetValue( "TempFile", new string[0] );
                string[] newFiles = new string[oldFiles.Length + 1];
                oldFiles.CopyTo( newFiles, 0 );
                newFiles[oldFiles.Length] = tempFile;
                key.SetValue( "TempFile", newFiles );
            }
        }

        public static void DeleteFileAndUntrack(string tempFile)
        {
            // Despite the name, true means deletion threw; the entry is then left tracked so
            // CleanupPendingItems can retry it.
            bool removeFile = false;
            if (File.Exists(tempFile))
            {
                try
                {
                    File.Delete(tempFile);
                }
                catch (Exception)
                {
                    removeFile = true;
                }
            }

            if (!removeFile)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MemProfWinRegKey))
                {
                    string[] files = (string[])key.GetValue("TempFile", new string[0]);

                    if (files.Length > 0)
                    {
                        ArrayHelper.RemoveFirst(ref files, tempFile);
                    }

                    // Length is checked again after the removal so that dropping the last entry
                    // deletes the value instead of writing an empty array.
                    if (files.Length > 0)
                    {
                        key.SetValue("TempFile", files);
                    }
                    else
                    {
                        key.DeleteValue("TempFile", false);
                    }
                }
            }
        }

        internal static string CreateTrackedDirectory(string parentDir)
        {
            // The GUID suffix gives a fresh name, and CreateDirectory also creates any missing
            // parent folders.
            DirectoryInfo tempDir = Directory.CreateDirectory(Path.Combine(parentDir,
                "MemProf" + Guid.NewGuid().ToString()));

            // Tracked only after creation succeeds, storing the full path, which
            // DeleteTrackedDirectory must later receive to find the entry.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MemProfWinRegKey))
            {
                string[] oldDirs = (string[])key.GetValue("TempDirs", new string[0]);
                string[] newDirs = new string[oldDirs.Length + 1];
                oldDirs.CopyTo(newDirs, 0);
                newDirs[oldDirs.Length] = tempDir.FullName;
                key.SetValue("TempDirs", newDirs);
            }
            
            return tempDir.FullName;
        }

        internal static string CreateTrackedDirectory()
        {
            return CreateTrackedDirectory( Path.GetTempPath() );
        }

        /// <summary>
        /// Directory counterpart of DeleteFileAndUntrack: recursive delete, with the entry kept if
        /// the delete throws.
        /// </summary>
        internal static void DeleteTrackedDirectory(string tempDir)
        {
            bool removeDir = false;
            if (Directory.Exists(tempDir))
            {
                try
                {
                    Directory.Delete(tempDir, true);
                }
                catch (Exception)
                {
                    removeDir = true;
                }
            }

            if (!removeDir)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MemProfWinRegKey))
                {
                    string[] dirs = (string[])key.GetValue("TempDirs", new string[0]);

                    if (dirs.Length > 0)
                    {
                        ArrayHelper.RemoveFirst(ref dirs, tempDir);
                    }

                    if (dirs.Length > 0)
                    {
                        key.SetValue("TempDirs", dirs);
                    }
                    else
                    {
                        key.DeleteValue("TempDirs", false);
                    }
                }
            }
        }

        /// <summary>
        /// Not registry-tracked: FILE_FLAG_DELETE_ON_CLOSE makes Windows delete the file once its
        /// last handle closes, including when the process exits, so the stream owns the file's
        /// lifetime.
        /// </summary>
        internal static Stream CreateTempFileStream(out string tempPath)
        {
            string path = Path.GetTempPath();
            string fileName = Path.GetRandomFileName();

            tempPath = Path.Combine(path, fileName);
            // Other openers may read or share deletion but not write, and CREATE_ALWAYS overwrites
            // any existing file with the same random name.
            var handle = UnsafeNativeMethods.CreateFile(tempPath, AccessRights.GENERIC_READ | AccessRights.GENERIC_WRITE, FileShare.Read | FileShare.Delete, IntPtr.Zero,
                CreateDisposition.CREATE_ALWAYS, CreateFileFlags.FILE_FLAG_DELETE_ON_CLOSE, IntPtr.Zero);
            if (handle.IsInvalid)
                throw new IOException(Res.TempCleanupError);

            // The FileStream takes over the handle, so disposing the stream closes it and triggers
            // the deletion.
            return new FileStream(handle, FileAccess.ReadWrite);
        }

        /// <summary>
        /// Overload for callers that do not need the file's path.
        /// </summary>
        internal static Stream CreateTempFileStream()
        {
            string temPath;
            return CreateTempFileStream(out temPath);
        }
    }
}
