/*
 * Keeps file paths with their hashes in a dictionary and in a Unicode text file of 'path:hash'
 * lines at Path. Load replaces the dictionary from the file, and Add and Remove change only the
 * dictionary. Save() rewrites the file from the dictionary, while Save(path, hash) appends one
 * line to the file alone. CheckFileList drops every entry whose path is absent from a patch list
 * or whose hash differs, so what remains agrees with that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using UCUpdater.Lip;


namespace UCUpdater
{
    class UpdatedFileInfoMap
    {
        public UpdatedFileInfoMap()
        {
            mUpdatedFileInfoMap = new Dictionary<string, string>();
        }

        /// <summary>
        /// Clears first, so a missing file leaves the map empty. Only the first two ':' fields are
        /// kept: 'a/b.dat:AB12' maps 'a/b.dat' to 'AB12'. A path repeated in the file makes
        /// Dictionary.Add throw ArgumentException, which is not caught.
        /// </summary>
        public void Load()
        {
            mUpdatedFileInfoMap.Clear();
            string filePath = UpdatedFileInfoMap.Path;
            if (File.Exists(filePath) == false)
                return;
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                using (var reader = new StreamReader(stream, Encoding.Unicode))
                {
                    string readLine;
                    while (reader.EndOfStream == false)
                    {
                        readLine = reader.ReadLine();
                        if (string.IsNullOrEmpty(readLine) == true)
                            continue;

                        var split = readLine.Split(SEPARATOR);
                        if (split.Length >= 2)
                            mUpdatedFileInfoMap.Add(split[0], split[1]);
                    }
                }
            }
        }


        /// <summary>
        /// FileMode.Create truncates any existing file, so afterwards the file holds exactly the
        /// in-memory entries. Exceptions are not caught here.
        /// </summary>
        public void Save()
        {
            using (var stream = new FileStream(Path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using (var writer = new StreamWriter(stream, Encoding.Unicode))
                {
                    foreach (KeyValuePair<string, string> item in mUpdatedFileInfoMap)
                    {
                        writer.WriteLine(string.Format("{0}{1}{2}", item.Key, SEPARATOR, item.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Appends one line, creating the file if absent, and leaves the in-memory map unchanged
        /// until the next Load. Failures are only logged.
        /// </summary>
        public void Save(string path, string hash)
        {
            string filePath = UpdatedFileInfoMap.Path;
            try
            {
                using (var stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.None))
                {
                    using (var writer = new StreamWriter(stream, Encoding.Unicode))
                    {
                        writer.WriteLine(string.Format("{0}{1}{2}", path, SEPARATOR, hash));
                        writer.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                if (e != null && string.IsNullOrEmpty(e.Message) == false)
                {
                    DebugLog.WriteError("UpdatedFileInfoMap Save fail : " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns false for an empty path or one already present, keeping the first hash. A null
        /// hash is stored as an empty string.
        /// </summary>
        public bool Add(string path, string hash)
        {
            if (string.IsNullOrEmpty(path) == true)
                return false;

            if (mUpdatedFileInfoMap.ContainsKey(path) == true)
                return false;

            mUpdatedFileInfoMap.Add(path, hash ?? string.Empty);
            return true;
        }

        public void Remove(string path)
        {
            if (string.IsNullOrEmpty(path) == true)
                return;
            mUpdatedFileInfoMap.Remove(path);
        }

        public bool Contains(string path)
        {
            if (string.IsNullOrEmpty(path) == true)
                return false;
            if (mUpdatedFileInfoMap.ContainsKey(path) == true)
                return true;
            return false;
        }

        /// <summary>
        /// Keys are FilePath + FileName, and hashes are compared ignoring case, so 'ab12' matches
        /// 'AB12'. Removal waits for a second pass because a Dictionary cannot change while it is
        /// enumerated. Two list entries with the same path make Add throw ArgumentException.
        /// </summary>
        public void CheckFileList(List<FileInfo> list)
        {
            Dictionary<string, string> fileInfoMap = new Dictionary<string, string>(list.Count);
            foreach (FileInfo fileInfo in list)
                fileInfoMap.Add(fileInfo.FilePath + fileInfo.FileName, fileInfo.HashCode);

            var removeList = new List<string>();
            foreach (KeyValuePair<string, string> itemPair in mUpdatedFileInfoMap)
            {
                string hash = null;
                if (fileInfoMap.TryGetValue(itemPair.Key, out hash) == false ||
                    string.Equals(itemPair.Value, hash, StringComparison.OrdinalIgnoreCase) == false)
                {
                    removeList.Add(itemPair.Key);
                }
            }

            foreach (string remove in removeList)
            {
                mUpdatedFileInfoMap.Remove(remove);
            }
        }

        public int Count { get { return mUpdatedFileInfoMap.Count; } }

        private const char SEPARATOR = ':';
        private Dictionary<string, string> mUpdatedFileInfoMap;

        public static string Path { get { return UCPath.FileInfoPath + UCPath.UpdatedFileInfoMapName; } }

    }
}
