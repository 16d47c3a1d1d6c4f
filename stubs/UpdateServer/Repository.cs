// Part of the stand-in for the game's update server (see Program.cs): publishes a folder of game
// files as an HTTP repository in the layout that FileInfoHandler reads.
using System.Collections.Generic;
using System.IO;
using System.Text;
using UCUpdater.Lip;

namespace UpdateServer
{
    public class PublishOptions
    {
        /// <summary>A packed file larger than this is published as .z01, .z02, ... parts; 0: never.</summary>
        public long PartSize { get; set; }
        /// <summary>cdn_cache mode 1: packed files are published as {Version}_{name}.</summary>
        public bool CdnCache { get; set; }
        /// <summary>no_diff_no_compress: files are stored unpacked under their .zip names.</summary>
        public bool NoCompress { get; set; }
    }

    public static class Repository
    {
        /// <summary>
        /// Publishes every file below source as {root}/{gameId}/{version}/Patch/ and returns the
        /// SHA-1 of the unpacked file list, the hash the update server sends.
        /// </summary>
        public static string Publish(string source, string root, string gameId, int version, PublishOptions options)
        {
            string patch = Path.Combine(root, gameId, version.ToString(), "Patch") + "/";
            if (Directory.Exists(patch))
                Directory.Delete(patch, true);
            Directory.CreateDirectory(patch + "Zip");
            var fileList = new StringBuilder();
            var patchList = new StringBuilder();
            string sourceRoot = Path.GetFullPath(source).TrimEnd('/') + "/";
            var files = new List<string>(Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories));
            files.Sort(System.StringComparer.Ordinal);
            foreach (string file in files)
            {
                string relative = file.Substring(sourceRoot.Length).Replace('\\', '/');
                byte[] data = File.ReadAllBytes(file);
                fileList.AppendLine(relative + ":" + data.Length + ":" + Hash(data) + ":1");

                byte[] packed = options.NoCompress ? data : Pack(data);
                string zipDir = Path.GetDirectoryName(patch + "Zip/" + relative) + "/";
                string name = Path.GetFileName(relative);
                string prefix = options.CdnCache ? version + "_" : "";
                Directory.CreateDirectory(zipDir);
                if (options.PartSize <= 0 || packed.Length <= options.PartSize)
                {
                    File.WriteAllBytes(zipDir + prefix + name + ".zip", packed);
                    patchList.AppendLine("Zip/" + relative + ".zip:" + packed.Length + ":" + Hash(packed) + ":1");
                    continue;
                }
                for (int part = 1; (part - 1) * options.PartSize < packed.Length; part++)
                {
                    long offset = (part - 1) * options.PartSize;
                    byte[] piece = new byte[System.Math.Min(options.PartSize, packed.Length - offset)];
                    System.Array.Copy(packed, offset, piece, 0, piece.Length);
                    string partName = name + string.Format(".z{0:D2}", part);
                    File.WriteAllBytes(zipDir + prefix + partName, piece);
                    patchList.AppendLine("Zip/" + relative.Substring(0, relative.Length - name.Length) + partName + ":" + piece.Length + ":" + Hash(piece) + ":1");
                }
            }

            byte[] fileListBytes = Encoding.Unicode.GetBytes(fileList.ToString());
            File.WriteAllBytes(patch + string.Format("FileInfoMap_{0}_{1}.dat.zip", gameId, version), Pack(fileListBytes));
            File.WriteAllBytes(patch + string.Format("PatchFileInfo_{0}_{1}.dat.zip", gameId, version), Pack(Encoding.Unicode.GetBytes(patchList.ToString())));
            return Hash(fileListBytes);
        }

        public static byte[] Pack(byte[] data)
        {
            using (var input = new MemoryStream(data))
            using (var output = new MemoryStream())
            {
                CompressHandler.Encoding(input, output);
                return output.ToArray();
            }
        }

        private static string Hash(byte[] data)
        {
            return Crypto.ComputeHash(new MemoryStream(data));
        }
    }
}
