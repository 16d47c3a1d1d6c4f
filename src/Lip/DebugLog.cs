/*
 * Routes log messages. Ordinary messages go only to an external callback. Errors are appended with
 * a timestamp to a log file, then passed with the calling method and line to a separate callback.
 * Errors reach the file only after SetLogPath has set UCPath.LogPath. Both callbacks are internal
 * properties, and while one is null its output is skipped.
 */
using System;
using System.IO;
using System.Diagnostics;
using UCUpdater.UCUpdater.Common;

namespace UCUpdater.Lip
{
	/// <summary>
	/// ログを出力する
	/// </summary>
	public static class DebugLog
	{		
		/// <summary>
		/// ロガーの設定、出力先などの設定
		/// </summary>
		/// <param name="path">ログのパス</param>
		public static void SetLogPath(string path)
		{
			if(string.IsNullOrEmpty(path))
				return;
            // The folder and file name are joined without a separator, so the path needs a
            // trailing one; for example "logs/" gives "logs/UCLog.txt".
            UCPath.LogPath = path + LOG_FILE_NAME;
			if(!Directory.Exists(path))
				Directory.CreateDirectory(path);
			if(!File.Exists(UCPath.LogPath))
				File.Create(UCPath.LogPath).Close();
		}
		
		/// <summary>
		/// error以外のログ出力
		/// </summary>
		/// <param name="msg">メッセージ</param>
		public static void Write(string msg)
		{
			if(string.IsNullOrEmpty(msg))
				return;
			if(ExternLogFunc != null)
				ExternLogFunc(msg);
		}
		
		/// <summary>
		/// error出力
		/// </summary>
		/// <param name="msg">メッセージ</param>
		public static void WriteError(string msg)
		{
			// The lock keeps the size check, rotation and append from interleaving across threads;
			// the error callback also runs inside it.
			lock(thisLock)
			{
				if(string.IsNullOrEmpty(msg))
					return;
				try
				{
                    if (UCPath.LogPath != null)
                    {
                        System.IO.FileInfo _logInfo = new System.IO.FileInfo(UCPath.LogPath);
                        // Past 1048576 bytes (Common.MBByte) the log is deleted and recreated
                        // empty, so it restarts instead of growing.
                        if (_logInfo.Length > Common.MBByte)
                        {
                            _logInfo.Delete();
                            _logInfo.Create().Close();
                        }
                        string _log = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss ") + msg;
                        using (StreamWriter _writer = _logInfo.AppendText())
                        {
                            _writer.WriteLine(_log);
                        }
                    }
				}
				catch(Exception e)
				{
					if(e != null)
						string.IsNullOrEmpty(e.Message);
				}
				if(ExternErrorLogFunc != null)
				{	
                    string _log = "Log: " + msg + "  File:";

                    // Frame 1 is the method that called WriteError; the line number is 0 when no
                    // debug symbols are available, giving for example "Log: msg  File:Void Foo()
                    // Line: 0".
                    StackFrame _frame = new StackFrame(1, true);

                    _log += _frame.GetMethod();
                                        
                    _log += "  Line: " + _frame.GetFileLineNumber();
					ExternErrorLogFunc(_log);
				}
			}
		}
		/// <summary>
		/// syncオブジェクト
		/// </summary>
		static object thisLock = new object();

        /// <summary>
        /// ログファイル名
        /// </summary>
        static string LOG_FILE_NAME = "UCLog.txt";

        /// <summary>
        /// ログ関数デリゲート
        /// </summary>
        /// <param name="msg"></param>
        public delegate void LogFunc(string msg);

        /// <summary>
        /// 外部log出力関数
        /// </summary>
        internal static LogFunc ExternLogFunc
        {
            get; set;
        }
        /// <summary>
        /// 外部errorログ関数
        /// </summary>
        internal static LogFunc ExternErrorLogFunc
        {
            get; set;
        }
	}
} // UCUpdater.Lip
