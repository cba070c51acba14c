using System;
using System.IO;

namespace Common.Files
{
    /// <summary>
    /// Storage units: named root folders. This machine's root is the local unit, named after
    /// OsIdentifier; the Dropbox and Google Drive folders, where they exist, are the units "DROPBOX"
    /// and "GDRIVE". A file is stored as (unit name, path relative to that unit).
    /// </summary>
    public class FileManagement
    {
        public const string DropboxStorageUnitName = "DROPBOX";
        public const string GoogleDriveStorageUnitName = "GDRIVE";

        /// <summary>
        /// A stable id of this machine, sent at login and used as the local storage unit's name.
        /// </summary>
        public static string OsIdentifier
        {
            get { return Environment.MachineName; }
        }

        private string _localRootPath;
        public string DropboxFolderPath { get; private set; }
        public string GoogleDriveFolderPath { get; private set; }

        public FileManagement(string localRootPath, string dropboxFolderPath, string googleDriveFolderPath)
        {
            Initialize(localRootPath, dropboxFolderPath, googleDriveFolderPath);
        }

        /// <summary>
        /// A null path is looked up on this machine; a cloud folder that does not exist is left
        /// null.
        /// </summary>
        public void Initialize(string localRootPath, string dropboxFolderPath, string googleDriveFolderPath)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            _localRootPath = localRootPath ?? Path.GetPathRoot(home);
            DropboxFolderPath = dropboxFolderPath ?? ExistingFolder(Path.Combine(home, "Dropbox"));
            GoogleDriveFolderPath = googleDriveFolderPath ?? ExistingFolder(Path.Combine(home, "Google Drive"));
        }

        private static string ExistingFolder(string path)
        {
            return Directory.Exists(path) ? path : null;
        }

        /// <summary>
        /// Returns (storage unit name, path relative to it), or null when the path is under no
        /// known unit. The cloud units are tried before the local root that holds them.
        /// </summary>
        public Tuple<string, string> GetRelativePath(string absolutePath)
        {
            string fullPath = Path.GetFullPath(absolutePath);
            foreach (var unit in new[] { DropboxStorageUnitName, GoogleDriveStorageUnitName, OsIdentifier })
            {
                string root = GetStorageUnitPathByName(unit);
                if (string.IsNullOrEmpty(root)) continue;

                root = Path.GetFullPath(root);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
                if (fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return new Tuple<string, string>(unit, fullPath.Substring(root.Length));
            }
            return null;
        }

        /// <summary>
        /// The local folder of a storage unit, or null when this machine does not have it.
        /// </summary>
        public string GetStorageUnitPathByName(string storageUnitName)
        {
            if (storageUnitName == OsIdentifier) return _localRootPath;
            if (storageUnitName == DropboxStorageUnitName) return DropboxFolderPath;
            if (storageUnitName == GoogleDriveStorageUnitName) return GoogleDriveFolderPath;
            return null;
        }
    }
}
