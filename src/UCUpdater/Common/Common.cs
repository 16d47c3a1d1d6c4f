using UCUpdater.Lip;

namespace UCUpdater.UCUpdater.Common
{
	/// <summary>
	/// 共通クラス
	/// </summary>
	internal class Common
	{	
		//一MBのバイト数
		public static long MBByte = 1048576;
		//ログのファイル名
		public static string LOG_FILE_NAME = "UCLog.txt";
	}
} // UCUpdater.UCUpdater.Common
