/*
 * Holds shared path settings: three locations set at run time, plus fixed names and composite
 * format patterns for the updater's data and version files, filled in with string.Format.
 */
namespace UCUpdater
{
    public class UCPath
    {
        public static string CommonPath { get; set; }
        public static string FileInfoPath { get; set; }
        public static string LogPath { get; set; }

        public static string ResPath { get { return "UCUpdater/"; } }
        public static string FileInfoMapZipName { get { return "FileInfoMap_{0:S}_{1:D}.dat.zip"; } }
        /// <summary>
        /// The third placeholder pads to two digits, so part 3 gives an extension ending in z03.
        /// </summary>
        public static string FileInfoMapSplitZipName { get { return "FileInfoMap_{0:S}_{1:D}.dat.z{2:D2}"; } }
        public static string FileInfoMapName { get { return "FileInfoMap_{0:S}_{1:D}.dat"; } }
        public static string GlobalVersionName { get { return "GlobalVersion.ini"; } }

        public static string PatchFileInfoMapZipName { get { return "PatchFileInfo_{0:S}_{1:D}.dat.zip"; } }
        public static string PatchFileInfoMapName { get { return "PatchFileInfo_{0:S}_{1:D}.dat"; } }

        public static string SyncUpdateGameVersion { get { return "SyncUpdateGameVersion.ini"; } }
        public static string UpdatedFileInfoMapName { get { return "UpdatedFileInfoMap.dat"; } }
    }
}
