/*
 * Checks whether a file on disk matches an expected byte length and, if asked, an expected hash.
 * It returns false as soon as the file is missing or its length differs.
 */
using System.IO;

namespace UCUpdater
{
    static class FileChecker
    {
        public static bool Check(string path, long fileSize, bool isHashCheck, string hashCode)
        {
            if(!File.Exists(path))
            {
                return false;
            }

            System.IO.FileInfo info = new System.IO.FileInfo(path);
            if(info.Length != fileSize)
            {
                return false;
            }

            // With hashing off, a matching length alone counts as a pass.
            if(false==isHashCheck)
            {
                return true;
            }

            using(FileStream openStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                return Lip.Crypto.CompareHash(hashCode, openStream);
            }
        }
    }
} //!< namespace UCUpdater
