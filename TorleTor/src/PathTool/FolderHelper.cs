/*
 * Copies one folder tree into another recursively, descending into every subfolder before copying
 * the files at its own level, with an optional extension filter and overwrite flag. Failures come
 * back as an exception message string instead of a thrown exception, and an empty string means
 * success.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Interop;

namespace TorleTor.PathTool
{
    /// <summary>
    /// Used for copy files and folders
    /// </summary>
    public static class FolderHelper
    {
        #region Public Function

        /// <summary>
        /// Stops at the first failure, so files and folders copied before it stay in place. Only
        /// subfolders are created here; the top destination must already exist for its own files to
        /// copy.
        /// </summary>
        public static string CopyFun(string sourceFolderName, string destFolderName, bool overwrite = false, string[] arrExtenion = null)
        {
            try
            {
                string[] folderNames = Directory.GetDirectories(sourceFolderName);
                if (folderNames != null && folderNames.Length > 0)
                {
                    foreach (string sNextFolder in folderNames)
                    {
                        // Takes the last path segment as the subfolder name, so the destination
                        // mirrors the source layout one level at a time.
                        string sFolderName = Path.GetFileName(sNextFolder);
                        string destSubFolderName = Path.Combine(destFolderName, sFolderName);
                        if (!Directory.Exists(destSubFolderName))
                        {
                            Directory.CreateDirectory(destSubFolderName);
                        }
                        string strSubError = CopyFun(sNextFolder, destSubFolderName, overwrite, arrExtenion);
                        if (strSubError != "")
                        {
                            return strSubError;
                        }
                    }
                }
                string[] fileNames = Directory.GetFiles(sourceFolderName);

                if (fileNames != null && fileNames.Length > 0)
                {
                    foreach (string sourceFileName in fileNames)
                    {
                        // Extensions keep their leading dot and are lowercased, so filter entries
                        // must look like ".rvt"; a null filter copies every file and an empty
                        // array copies none.
                        string extension = Path.GetExtension(sourceFileName).ToLower();

                        if (arrExtenion != null)
                        {
                            if (!arrExtenion.Contains(extension))
                            {
                                continue;
                            }
                        }
                        string strName = Path.GetFileName(sourceFileName);
                        // With overwrite false an existing destination file throws, and its
                        // message is what the method returns.
                        File.Copy(sourceFileName, Path.Combine(destFolderName, strName), overwrite);
                    }
                }
            }
            catch (Exception ex)
            {
                string strError = ex.Message;
                return strError;
            }
            return "";
        }

        #endregion
    }
}
