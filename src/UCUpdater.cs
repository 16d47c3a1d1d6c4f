using System.Collections.Generic;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using UCUpdater.UCUpdater.Network;
using UCUpdater.Lip;


namespace UCUpdater
{
	/**
	 * @brief 업데이터 처리 결과 코드
	 */
	public enum UC_ERROR_CODE
	{
		UC_ERR_UPDATE_CONNECT,		//서버 연결 오류
		UC_ERR_REPOSIT_CONNECT,		//레포지토리 서버 연결 오류
		UC_ERR_PACKET_ASSEMBLE,		//패킷 어셈블러 오류
		UC_ERR_INIT,
		UC_ERR_OPEN_INFOFILE,		//파일 정보 파일 오픈 에러
		UC_ERR_SAVE_INFOFILE,		//파일 정보 파일 쓰기 에러
		UC_ERR_DOWNLOAD_PATCH,		//패치 다운로드 에러
		UC_ERR_CHANGED_PATCHFILE,	//패치 파일 손상
		UC_ERR_SAVE_VERSION,		//버전 저장 에러
		UC_ERR_WRITE_ATTRIBUTE,		//파일 속성 쓰기 에러
		UC_ERR_FIND_ATTRIBUTE,		//파일 속성 읽기 에러
		UC_ERR_NULL_PARAMETER,
		UC_ERR_FILE_DECOMPRESS,
		UC_ERR_HASH_COMPARE,
		UC_ERR_FILE_WRITE,
		UC_ERR_NOT_EXISTS_UNPATCHED_FILES,
		UC_ERR_PACKET_DISASSEMBLE
	}

	/**
	 * @brief 패치 파일 다운로드 지연 시간  처리 결과 코드
	 */
	public enum UC_DOWNLAOD_STATE_CODE
	{
		UC_HAPPEN_PATCH_DEFLAY,			// 패치하다가 지연 발생
		UC_END_DOWNLOAD_PROGRESS,		//일반적인 다운로드 종료
		UC_START_DOWNLOAD,
		UC_START_DECOMPRESS,
	}

	public enum UC_STATE_CODE
	{
		UC_WAIT,					//대기상태
		UC_CHECKING,				//클라이언트 파일 체크
		UC_DOWNLOADING,				//클라이언트 리소스 다운로드
		UC_COMPLETE,				//패치 완료
		UC_ERROR,					//각종 에러 발생
		UC_CLIENT_VERSION_CHECK,	//클라이언트 버전 체크 실패
	}

	/**
	 * @brief 패치를 위한 주요 함수를 호출하는 인터페이스
	 */
	public class Updater
	{
		/// <summary>
		/// Guarded by no lock: written by the updater thread, by callers of OnPause, OnResume and
		/// Cancel, and read by the download check thread.
		/// </summary>
		private UC_STATE_CODE mStateCode = UC_STATE_CODE.UC_WAIT;
		private UC_ERROR_CODE mErrCode;
		private string mGameID;
		private int mVersion;
		private float mProgress = 0;
		private int mTotalPatchFileCount;
		private int mCurrentProcessedFileCount;
		private long mCurrentTotalDownloadedBytes;
		private int mRealPatchFileCount;
		private string mUpdateLogFileName;
		private Queue<UCMessage> mMsgQueue;
		private VIPManager mNetManager;
		private FileInfoHandler mFileInfoHandler;
		private string mClientLocalVersion;
		private string mClientReleaseVersion;
		private string mClientDownloadURL;
		private Thread mUpdaterThread;
		private int mNetworkExceptionCode;

		private Config mConfig = null;

		private object mMsgLockObject = new object();
		/// <summary>
		/// Static, so every Updater instance shares the flags; ProcessMsg's loop ends once this is
		/// true, and HTTP_DOWNLOADING copies sReadyStopThread into it.
		/// </summary>
		internal static bool sStopThread = false;
		/// <summary>
		/// Requests a stop that takes effect at the next HTTP_DOWNLOADING message, which copies it
		/// into sStopThread.
		/// </summary>
		internal static bool sReadyStopThread = false;
		private Thread mDownloadCheckThread;
		private bool mStopCheckThread = false;
		private bool mCancelFlag = false;

		public static string mErrorMsg { get; internal set; }
		public static string UpdateLogSrvErrorMsg { get; internal set; }	// DEV-5008: 실제 다운로더에서 발생한 에러 사항은 이벤트로그에 보낸다.

		public Updater ()
		{}

		public class Config : ICloneable
		{
			public int UpdateServerConnectTimeoutMs { get; set; }
			public UpdaterInfo UpdaterInfo { get; set; }
			public DebugLog.LogFunc ExternLogFunc { get; set; }
			public DebugLog.LogFunc ExternErrorLogFunc { get; set; }
			public IBeforePatch CheckBeforePatchCallback { get; set; }
			public bool AllowGetCurrentTotalDownloadedBytes { get; set; }
			public IDownloadState DownloadStateCb { get; set; }
			public IChangeUpdaterStateCode ChangeUpdaterStateCode { get; set; }
			public uint DownloadRetryCount { get; set; }
			public String UpdateLogSrvAddr { get; set; }
			public String UpdateLogUniqueKey { get; set; }
			public bool UpdatedFileExistCheck { get; set; }

			public Config()
			{
				// A limit of -1 passes Validate; anything below -1 is rejected.
				this.UpdateServerConnectTimeoutMs = 10000;
				this.UpdaterInfo = null;
				this.ExternLogFunc = null;
				this.ExternErrorLogFunc = null;
				this.CheckBeforePatchCallback = null;
				this.DownloadStateCb = null;
				this.ChangeUpdaterStateCode = null;
				this.AllowGetCurrentTotalDownloadedBytes = false;
				// Copied into HttpDownloader.RetryCount by Init, so the value is process-wide and
				// not per instance.
				this.DownloadRetryCount = 2;
				this.UpdateLogSrvAddr = null;
				this.UpdateLogUniqueKey = null;
				this.UpdatedFileExistCheck = true;
			}

			public object Clone()
			{
				Config clone = new Config();
				clone.UpdateServerConnectTimeoutMs = this.UpdateServerConnectTimeoutMs;
				// Throws if UpdaterInfo is null, so Validate must run before Clone, as Init does.
				clone.UpdaterInfo = (UpdaterInfo)this.UpdaterInfo.Clone();
				clone.ExternLogFunc = this.ExternLogFunc;
				clone.ExternErrorLogFunc = this.ExternErrorLogFunc;
				clone.CheckBeforePatchCallback = this.CheckBeforePatchCallback;
				clone.DownloadStateCb = this.DownloadStateCb;
				clone.ChangeUpdaterStateCode = this.ChangeUpdaterStateCode;
				clone.AllowGetCurrentTotalDownloadedBytes = this.AllowGetCurrentTotalDownloadedBytes;
				clone.DownloadRetryCount = this.DownloadRetryCount;
				clone.UpdateLogSrvAddr = this.UpdateLogSrvAddr;
				clone.UpdateLogUniqueKey = this.UpdateLogUniqueKey;
				clone.UpdatedFileExistCheck = this.UpdatedFileExistCheck;
				return clone;
			}

			internal bool Validate()
			{
				if (this.UpdaterInfo == null)
				{
					DebugLog.WriteError("config invalid: UpdaterInfo is null");
					return false;
				}
				if (this.UpdateServerConnectTimeoutMs < -1)
				{
					DebugLog.WriteError("config invalid: UpdateServerConnectTimeoutMs is smaller than -1");
					return false;
				}

				return true;
			}
		}

		/**
		 * @brief 초기화 함수로 각종 변수를 기본값으로 설정하고 내부 객체들을 생성한다.
		 * @param config 패치 주소 정보, 로그 함수 객체, 각종 콜백 등 초기화에 필요한 설정
		 * @return 초기화에 실패하면 false, 성공하면 true 반환
		 */
		public bool Init (Config config)
		{
			if (config == null)
			{
				DebugLog.WriteError("Init failed: config is null");
				return false;
			}
			if (UCPath.CommonPath == null || UCPath.FileInfoPath == null)
			{
				DebugLog.WriteError("Init failed: UCPath.Path");
				return false;
			}
			// Set before Validate so that configuration errors reach the log directory.
			DebugLog.SetLogPath(UCPath.CommonPath + "UCUpdateLog/");
			if (!config.Validate())
			{
				DebugLog.WriteError("Init failed: config is invalid");
				return false;
			}
			// Works on a copy, so later changes to the caller's config do not affect a running
			// updater; Init itself sets UpdateLogSrvAddr on this copy.
			mConfig = (Config)config.Clone();
			mVersion = 0;
			mProgress = 0;
			mStateCode = UC_STATE_CODE.UC_WAIT;
			mNetworkExceptionCode = 0;
			mNetManager = new VIPManager();
			mFileInfoHandler = new FileInfoHandler();
			mMsgQueue = new Queue<UCMessage>();
			mNetManager.Init(this, mConfig.UpdaterInfo);
			mFileInfoHandler.Init(this);
			sStopThread = false;
			mStopCheckThread = false;
			ExeArgument = string.Empty;
			mClientLocalVersion = mConfig.UpdaterInfo.ClientVersion;
			// A non-empty update server address overrides any UpdateLogSrvAddr the caller
			// supplied, so log records go to the update server.
			if (!string.IsNullOrEmpty(mConfig.UpdaterInfo.UpdateSrvAddress))
			{
				mConfig.UpdateLogSrvAddr = mConfig.UpdaterInfo.UpdateSrvAddress;
			}
			// DEV-5250: 다운로드 재시도 횟수 설정 기능 추가
			HttpDownloader.RetryCount = mConfig.DownloadRetryCount;
			if (mConfig.ExternLogFunc != null)
			{
				DebugLog.ExternLogFunc = mConfig.ExternLogFunc;
			}
			if (mConfig.ExternErrorLogFunc != null)
			{
				DebugLog.ExternErrorLogFunc = mConfig.ExternErrorLogFunc;
			}
			return true;
		}

		/// <summary>
		/// Busy-polls the message queue with no sleep until sStopThread is set; any exception ends
		/// the thread in UC_ERROR and sends an error log record.
		/// </summary>
		private void UpdateThreadFunc()
		{
			try
			{
				do
				{
					ProcessMsg();
				}while(!sStopThread);
			}
			catch(System.Exception exc)
			{
				DebugLog.WriteError("Exception : " + exc.Message);
				DebugLog.WriteError("StackTrace : " + exc.StackTrace);
				setStateCode(UC_STATE_CODE.UC_ERROR);
				UpdateLogSrvErrorMsg = "UpdateThread exception, message : " + exc.Message + "Stack : " + exc.StackTrace;
				RequestSrvLogErrorThread();
			}
		}

		/**
		 * @brief 패치 서버의 파일 정보를 요청하는 패치 시작 함수
		 * @return 패치 쓰레드 또는 패치 체크 시작에 실패하면 false, 성공하면 true 반환
		 */
		public bool Start()
		{
			if (mConfig == null)
			{
				DebugLog.WriteError("Not initialized");
				return false;
			}

			if (mUpdaterThread != null && mUpdaterThread.IsAlive)
			{
				DebugLog.WriteError("update thread is already running");
				return false;
			}

			// The thread is created before the check thread starts, but it is only started after
			// the queue is reset and PacketStartMsg is queued, so the first message it handles is
			// PACKET_START.
			mUpdaterThread = new Thread(new System.Threading.ThreadStart(UpdateThreadFunc));

			// StartCheckDownloadThread always returns true, so this branch is never taken.
			if (!StartCheckDownloadThread())
			{
				DebugLog.WriteError("download check thread is already running");
				return false;
			}

			// Clearing before enqueueing drops messages left over from an earlier run.
			mMsgQueue.Clear();
			ReceiveMsg(new PacketStartMsg());
			sStopThread = false;
			sReadyStopThread = false;
			mStopCheckThread = false;
			mUpdaterThread.Start();
			return true;
		}

		/**
		 * @brief 클라이언트가 다운로드 받길 원하는 파일 목록을 받아들여 해당 파일을 다운로드하는 함수
		 * @param files 다운로드 받길 원하는 파일
		 * @return 패치 쓰레드 또는 패치 체크 시작에 실패하면 false, 성공하면 true 반환
		 */
		public bool StartPatchFiles(List<string> files)
		{
			if (files.Count <= 0)
			{
				DebugLog.WriteError("files argument has no elements");
				return false;
			}

			// mVersion is set only by PACKET_PROCESS and CHECK_START, so Start must have reached
			// one of them first.
			if (mVersion <= 0)
			{
				DebugLog.WriteError(string.Format("version({0}) is wrong. call Updater.Start() first. or check UpdateServer whether version is wrong or not", mVersion));
				return false;
			}

			if (mUpdaterThread != null && mUpdaterThread.IsAlive)
			{
				DebugLog.WriteError("update thread is already running");
				return false;
			}

			mUpdaterThread = new Thread(new System.Threading.ThreadStart(UpdateThreadFunc));
			if (!StartCheckDownloadThread())
			{
				DebugLog.WriteError("download check thread is already running");
				return false;
			}

			setStateCode(UC_STATE_CODE.UC_DOWNLOADING);
			mMsgQueue.Clear();
			// FileInfoHandler is expected to queue the download messages itself, because mMsgQueue
			// is cleared just before this call.
			mFileInfoHandler.StartDownloadFiles(files);

			sReadyStopThread = false;
			sStopThread = false;
			mUpdaterThread.Start();
			return true;
		}

		/**
		 * @brief 업데이터를 종료한다.
		 */
		public void Release()
		{
			// Must come before Join; otherwise the updater thread never leaves its loop and Join
			// blocks forever.
			sStopThread = true;

			if (mUpdaterThread != null && mUpdaterThread.IsAlive)
			{
				mUpdaterThread.Join();
			}

			// Only raises the flag; the check thread can take up to about 4 seconds to notice it
			// and is not joined.
			StopCheckDownloadThread();

			// Dispose
			mFileInfoHandler = null;
			mUpdaterThread = null;

			// Release
			if (mNetManager != null)
			{
				mNetManager.Release();
			}
			mNetManager = null;
			if (mMsgQueue != null)
			{
				mMsgQueue.Clear();
			}
			mMsgQueue = null;
		}

		/**
		 * @brief 패치를 일시 중지한다. OnResume()을 호출하면 다운로드 중이던 패치를 재개할 수 있다.
		 */
		public void OnPause()
		{
			if (mCancelFlag || mStateCode == UC_STATE_CODE.UC_WAIT)
			{
				return;
			}
			// While downloading, both flags stop the loop right away; in any other state only the
			// ready flag is set, and it takes effect at the next HTTP_DOWNLOADING message.
			if (mStateCode == UC_STATE_CODE.UC_DOWNLOADING)
			{
				sStopThread = true;
				sReadyStopThread = true;
			}
			else // 체크하는 경우 에러 처리
			{
				sReadyStopThread = true;
			}
			StopCheckDownloadThread();
		}

		public void OnResume()
		{
			if (mCancelFlag || mStateCode == UC_STATE_CODE.UC_WAIT)
			{
				return;
			}
			sReadyStopThread = false;
			StartCheckDownloadThread();
			// Only a download is restarted here; during checking the updater thread was never
			// stopped, so clearing sReadyStopThread is enough.
			if (mStateCode != UC_STATE_CODE.UC_DOWNLOADING)
			{
				return;
			}
			sStopThread = false;
			if (mUpdaterThread == null || !mUpdaterThread.IsAlive)
			{
				mUpdaterThread = new Thread(new System.Threading.ThreadStart(UpdateThreadFunc));
				mUpdaterThread.Start();
			}
		}

		/**
		 * @brief 패치 작업을 취소함 일단 대기 상태로 돌리고 다시 처음 부터 패치하게 됨
		 */
		public void Cancel()
		{
			mCancelFlag = true;
			if(mStateCode == UC_STATE_CODE.UC_DOWNLOADING)
			{
				sStopThread = true;
				sReadyStopThread = true;
				// Aborts the transfer in progress so that DownloadUpdate returns and
				// HTTP_DOWNLOADING can see mCancelFlag together with sStopThread, then return to
				// UC_WAIT.
				HttpRangeDownload.StopDownload();
			}
			else // 체크하는 경우 다음루프에서 종료되도록 한다.
			{
				sReadyStopThread = true;
			}

			if(mMsgQueue != null)
			{
				lock (mMsgLockObject)
				{
					mMsgQueue.Clear();
				}
			}
			StopCheckDownloadThread();
		}

		/// <summary>
		/// Called from network, file-handler and updater threads; Enqueue, Dequeue and Cancel's
		/// Clear take the same lock.
		/// </summary>
		internal void ReceiveMsg (UCMessage _msg)
		{
			if (mMsgQueue == null || _msg == null)
			{
				DebugLog.WriteError("mMsgQueue is null or _msg is null");
				return;
			}
			DebugLog.Write("ReceiveMsg : " + _msg.GetType());

			lock (mMsgLockObject)
			{
				mMsgQueue.Enqueue(_msg);
			}
		}

		private void ProcessMsg ()
		{
			if (mMsgQueue == null)
			{
				DebugLog.WriteError("mMsgQueue is null !!");
				return;
			}
			UCMessage msg = null;

			// Count is read under the same lock as Dequeue, so a Cancel that clears the queue
			// cannot empty it in between.
			lock (mMsgLockObject)
			{
				if (mMsgQueue.Count <= 0)
				{
					return;
				}
				msg = mMsgQueue.Dequeue();
			}
			if (msg == null)
			{
				DebugLog.WriteError("ProcessMsg msg null !! : " + mMsgQueue.Count);
			}

			DebugLog.Write("ProcessMsg Dequeue : " + msg.GetType());

			EMSG_UC eMsg = msg.MsgType;
	
			switch (eMsg)
			{
			case EMSG_UC.PACKET_START:
				{
					DebugLog.Write("packet start");
					// 로그 파일 이름: 고유 키가 없으면 현재 시간 + 랜덤 값으로 만든다.
					if (!string.IsNullOrEmpty(mConfig.UpdateLogUniqueKey))
				   	{
						mUpdateLogFileName = mConfig.UpdateLogUniqueKey;
					}
					else
					{
						// Example: at 14:05:09 on 3 March 2024 with a random value of 52817, the
						// name is 20240303140509_52817 (24-hour clock).
						Random rand = new Random();
						int randInt = rand.Next(10000, 99999);
						mUpdateLogFileName = DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + randInt;
					}
					mNetManager.Start();
					break;
				}
			case EMSG_UC.PACKET_PROCESS:
				{
					DebugLog.Write("packet process");
					PacketProcMsg procMsg = msg as PacketProcMsg;
					mVersion = procMsg.Info.Version;
					mGameID = procMsg.Info.GameID;
					ReceiveMsg(new CheckStartMsg(procMsg.Info));
					break;
				}
			case EMSG_UC.CHECK_START:
				{
					DebugLog.Write("start check process");
					// Releases the connection to the patch server; everything after this is local
					// checking and HTTP.
					mNetManager.Release();

					CheckStartMsg startMsg = msg as CheckStartMsg;
					mFileInfoHandler.Start(startMsg.Info);
					mVersion = startMsg.Info.Version;

					// 게임 언어별 다운로드 관련 설정
					mFileInfoHandler.GameLangArgParser ();

					setStateCode(UC_STATE_CODE.UC_CHECKING);
					break;
				}
			case EMSG_UC.CHECKING:
				{
					DebugLog.Write("checking");
					CheckingMsg chkingMsg = msg as CheckingMsg;

					mProgress = mFileInfoHandler.Progress;

					mFileInfoHandler.CheckFile(chkingMsg.FileQueue);
					break;
				}
			case EMSG_UC.CHECKED:
				{
					DebugLog.Write("checked");
					CheckedMsg chkedMsg = msg as CheckedMsg;
					Queue<FileInfo> patchQueue = chkedMsg.FileQueue;
					// When the callback declines, every file is marked not to patch. The queue
					// still moves on to HTTP_START, so the run ends with no files downloaded and
					// they are recorded as unpatched.
					if (mConfig.CheckBeforePatchCallback != null
					    && !mConfig.CheckBeforePatchCallback.CheckBeforePatch(chkedMsg.TotalPatchSize, patchQueue))
					{
						foreach (FileInfo info in patchQueue)
						{
							info.WannaPatch = false;
						}
					}

					ReceiveMsg(new HttpStartMsg(chkedMsg.FileQueue));

					break;
				}
			case EMSG_UC.HTTP_START:
				{
					DebugLog.Write ("http start");
					Queue<FileInfo> queue = (msg as HttpStartMsg).FileQueue;
					mTotalPatchFileCount = queue.Count;
					mCurrentTotalDownloadedBytes = 0;
					mCurrentProcessedFileCount = 0;
					mRealPatchFileCount = 0;

					Queue<FileInfo> waitingQueue = new Queue<FileInfo> ();
					foreach (FileInfo info in queue)
					{
						if (info.WannaPatch)
						{
							mRealPatchFileCount++;
							waitingQueue.Enqueue (info);
							continue;
						}
						// 패치 안한 파일 목록 구해주기
						mFileInfoHandler.AddUnPatchedFiles(info);
					}

					// 시작 로그 전송
					RequestSrvLogStartThread();

					ReceiveMsg (new HttpDownloadingMsg (waitingQueue));
					setStateCode (UC_STATE_CODE.UC_DOWNLOADING);
				}
				break;
			case EMSG_UC.HTTP_DOWNLOADING:
				{
					// This is the point where a pause or cancel requested during checking takes
					// effect.
					sStopThread = sReadyStopThread;

					Queue<FileInfo> queue = (msg as HttpDownloadingMsg).FileQueue;
					// Example: with 10 real files and 4 still queued, progress is 0.6. When no
					// file needs patching, progress is 1.0, which avoids a division by zero.
					mProgress = mRealPatchFileCount != 0 ? Math.Min((float)(mRealPatchFileCount - queue.Count) / mRealPatchFileCount, 1.0f) : 1.0f;
					mCurrentProcessedFileCount = (mRealPatchFileCount - queue.Count);
					// The byte callback is attached only when AllowGetCurrentTotalDownloadedBytes
					// is set; otherwise CurrentTotalDownloadedBytes stays 0, and the end log and
					// the stall check never fire.
					mFileInfoHandler.DownloadUpdate (queue, mConfig.AllowGetCurrentTotalDownloadedBytes ? new HttpDownloader.DownloadProgress(HttpDownloadBytes) : null, mConfig.DownloadStateCb);
					if (sStopThread && mCancelFlag)
					{
						setStateCode(UC_STATE_CODE.UC_WAIT);
						mCancelFlag = false;
						return;
					}
				}
				break;
			case EMSG_UC.HTTP_PROCESS:
				{
					DebugLog.Write("Done all process of UCUpdater. ");
					mUpdaterThread = null;
					sStopThread = true;
					mCancelFlag = false;
					StopCheckDownloadThread();
					setStateCode(UC_STATE_CODE.UC_COMPLETE);
					RequestSrvLogEndThread();
					break;
				}
			case EMSG_UC.ERROR_CODE:
				{
					mErrCode = (msg as ErrorMsg).Code;
					mErrorMsg = (msg as ErrorMsg).ErrorMsgContent;
					mNetworkExceptionCode = (msg as ErrorMsg).NetworkExceptionCode;
					// For repository connection errors UpdateLogSrvErrorMsg is not overwritten, so
					// the error log sends whatever message was set last.
					if (UC_ERROR_CODE.UC_ERR_REPOSIT_CONNECT != mErrCode)
					{
						UpdateLogSrvErrorMsg = "ErrorCode : " + mErrCode + " ErrorMessage : " + mErrorMsg + " NetworkExceptionCode : " + mNetworkExceptionCode;
					}
					RequestSrvLogErrorThread();
					DebugLog.WriteError ("UCUpdater : Error Occured. CODE : " + mErrCode + " ErrorMessage : " + mErrorMsg + " NetworkExceptionCode : " + mNetworkExceptionCode);
					sStopThread = true;
					mCancelFlag = false;
					StopCheckDownloadThread();
					setStateCode(UC_STATE_CODE.UC_ERROR);
					break;
				}
			case EMSG_UC.VERSION_ERROR:
				{
					mClientLocalVersion = (msg as VersionErrorMsg).LocalVersion;
					mClientReleaseVersion = (msg as VersionErrorMsg).ReleaseVersion;
					mClientDownloadURL = (msg as VersionErrorMsg).DownloadURL;
					setStateCode(UC_STATE_CODE.UC_CLIENT_VERSION_CHECK);
					UpdateLogSrvErrorMsg = "Failed to check version, LV : " + mClientLocalVersion + " RV : " + mClientReleaseVersion;
					RequestSrvLogErrorThread();
					DebugLog.WriteError("UCUpdater : Client Version check. ");
					sStopThread = true;
					mCancelFlag = false;
					StopCheckDownloadThread();
					break;
				}
			default:
				DebugLog.Write ("UCMessage Type was not founds. TYPE : " + msg.MsgType);
				break;
			}
		}

		private void HttpDownloadBytes(long downloadBytes)
		{
			// Runs on the download thread; the += is not atomic, and other threads read the total.
			mCurrentTotalDownloadedBytes += downloadBytes;
			if (mConfig.DownloadStateCb != null)
			{
				// Invoked asynchronously so that a slow callback does not hold up the download.
				new HttpDownloader.DownloadProgress(mConfig.DownloadStateCb.Downloading).BeginInvoke(downloadBytes, null, null);
			}
		}

		/// <summary>
		/// The callback runs on whichever thread changes the state.
		/// </summary>
		private void setStateCode(UC_STATE_CODE _code)
		{
			mStateCode = _code;

			if(mConfig.ChangeUpdaterStateCode != null)
			{
				mConfig.ChangeUpdaterStateCode.ChangeUpdaterState(mStateCode);
			}
		}
		/**
		 * @brief 문자열 text를 UpdaterInfo 객체로 변환해 반환한다.
		 * @param text 업데이트 정보가 들어있는 문자열
		 * @return 성공하면 UpdaterInfo 객체, 실패하면 null 반환
		 */
		public static UpdaterInfo CreateUpdaterInfo (string text)
		{
			if(string.IsNullOrEmpty(text))
			{
				DebugLog.WriteError("UpdaterInfo.txt was null or empty. check it.");
				return null;
			}
			try 
			{
				string[] split = text.Split(new char[]{';'});
				int length = split.Length;
				// The format is ';'-separated. Exactly 8 fields is the short form; field 2 comes
				// after field 3 in the constructor call. In the long form, field 8 is a count N
				// and the text must have exactly 9+N fields; for example, N=2 needs 11 fields.
				if(8 > length)
				{
					DebugLog.WriteError("UpdaterInfo.txt was not valid. check it.");
					return null;
				}
				if(8 == length)
				{
					return new UpdaterInfo(split[0], int.Parse(split[1]), split[3], uint.Parse(split[2]),
					                       split[4], int.Parse(split[5]), int.Parse(split[6]), split[7]);
				}
				else if(8 + int.Parse(split[8]) + 1 == length)
				{
					return new UpdaterInfo(split);
				}
				else
				{
					DebugLog.WriteError("UpdaterInfo.txt was not valid. check it.");
					return null;
				}
			}
			catch(System.Exception e) 
			{
				DebugLog.WriteError("CreateUpdaterInfo : " + e.Message);
				return null;
			}
		}

		//{필수} gameid - 패치서버 측에서 값 확인해서 보여줌
		//{Option} uniquekey - 클라이언트에서 사용하는 패치 로그를 기록할 클라이언트 정보 구분자 값
		//{필수} filename - 웹으로 로그 보낼 시 반드시 있어야 하는 로그파일이름, 현재 시간 조합으로 만들어서 한번만 결정해주면된다.
		//{필수} process - 패치진행상황
		//{필수} content - 다운로드 된 용량, 다운로드된 파일개수, 패치진행상황, 패치 완료 여부 (success / fail 과 실패 내용)
		private string MakeReqContentUpdateLog(bool isDownloadStart, bool isSuccess)
		{
			string process;
			if (isDownloadStart)
			{
				process = "Start";
			}
			else
			{
				process = "End";
			}
			string result;
			if (isSuccess)
			{
				result = "SUCCESS";
			}
			else
			{
				try
				{
					// If UpdateLogSrvErrorMsg is null, this throws and the catch sends "FAIL:"
					// with no text, and process stays "End" instead of "Error".
					string replaceStr = UpdateLogSrvErrorMsg.Replace(" ", "%20");
					process = "Error";
					result = "FAIL:" + replaceStr;
				}
				catch (System.Exception e)
				{
					DebugLog.WriteError ("UpdateLogSrvErrorMsg Replace exception : " + e.Message);
					result = "FAIL:" + UpdateLogSrvErrorMsg;
				}
			}
			string uniquekey = "";
			if (!string.IsNullOrEmpty(mConfig.UpdateLogUniqueKey))
			{
				uniquekey = mConfig.UpdateLogUniqueKey;
			}

			// Only the error text has its spaces encoded; the other values are sent as they are.
			return "gameid=" + mConfig.UpdaterInfo.GameID + "&uniquekey=" + uniquekey + "&filename=" + mUpdateLogFileName + "&process=" + process + "&content=" + CurrentTotalDownloadedBytes
				+ "%20" + CurrentProcessedFileCount + "%20" + process + "%20 " + result;
		}

		private void RequestSrvLogStartFunc()
		{
			string reqContent = MakeReqContentUpdateLog(true, true);
			HttpDownloader.RequestUpdateLog(mConfig.UpdateLogSrvAddr, reqContent);
		}

		private void RequestSrvLogStartThread()
		{
			try
			{
				// A start record is sent only when at least one file will be downloaded.
				if (mRealPatchFileCount > 0)
				{
					Thread requestSrvLogThread = new Thread (RequestSrvLogStartFunc);
					requestSrvLogThread.Start ();
				}
			}
			catch (System.Exception e)
			{
				DebugLog.WriteError ("requestSrvLogThread(start) exception occured. : " + e.Message);
			}
		}
		private void RequestSrvLogEndFunc()
		{
			string reqContent = MakeReqContentUpdateLog(false, true);
			HttpDownloader.RequestUpdateLog(mConfig.UpdateLogSrvAddr, reqContent);
		}

		private void RequestSrvLogEndThread()
		{
			try
			{
				// An end record is sent only when bytes were counted, which needs
				// AllowGetCurrentTotalDownloadedBytes.
				if (mCurrentTotalDownloadedBytes > 0)
				{
					Thread requestSrvLogThread = new Thread (RequestSrvLogEndFunc);
					requestSrvLogThread.Start ();
				}
			}
			catch (System.Exception e)
			{
				DebugLog.WriteError ("requestSrvLogThread(end) exception occured. : " + e.Message);
			}
		}

		private void RequestSrvLogErrorFunc()
		{
			string reqContent = MakeReqContentUpdateLog(false, false);
			HttpDownloader.RequestUpdateLog(mConfig.UpdateLogSrvAddr, reqContent);
		}

		private void RequestSrvLogErrorThread()
		{
			try
			{
				Thread requestSrvLogThread = new Thread (RequestSrvLogErrorFunc);
				requestSrvLogThread.Start ();
			}
			catch (System.Exception e)
			{
				DebugLog.WriteError ("requestSrvLogThread(version error) exception occured. : " + e.Message);
			}
		}

		/**
		 * @brief UpdatedFile.dat 을 삭제, 현재 상태에서 UpdatedFile에서 롤백할 필요가 없을 때 쓰는 함수 콜
		 */
		public bool InitUpdatedList()
		{
			try
			{
				FileHandler.DeleteBinaryData (UpdatedFileInfoMap.Path);
			}
			catch (System.Exception e)
			{
				DebugLog.WriteError ("requestSrvLogThread(version error) exception occured. : " + e.Message);
				return false;
			}
			return true;
		}

		/**
		 * @brief 애플리케이션 실행 인자
		 */
		public string ExeArgument { get; internal set; }

		/// DEV-5250: 업데이터 외부에서 다운로드가 Update 되고 있는 지 여부를 확인 하고 강제로 중지할 수 있게 한다.
		private void CheckDownloadThread()
		{
			try
			{
				DebugLog.Write ("CheckDownStartThread START");
				long saveDownloadLength = 0;
				while (true)
				{
					if (mStopCheckThread)
					{
						break;
					}

					// 다운로드 중일 때만 체크한다.
					if (UC_STATE_CODE.UC_DOWNLOADING == mStateCode)
					{
						// A stall means no new bytes in 3 seconds while the handler reports
						// UC_HAPPEN_PATCH_DEFLAY; after one forced stop this thread exits.
						saveDownloadLength = CurrentTotalDownloadedBytes;
						Thread.Sleep(3000);
						if (mStopCheckThread)
						{
							break;
						}
						// 3초 후에도 다운로드 중인지 체크
						if (saveDownloadLength == CurrentTotalDownloadedBytes &&
						    UC_DOWNLAOD_STATE_CODE.UC_HAPPEN_PATCH_DEFLAY == DownloadStateCode) 
						{
							// 다운로드 강제로 종료
							DebugLog.Write ("CheckDownStartThread force stop");
							HttpRangeDownload.StopDownload();
							break;
						}
					}
					Thread.Sleep(1000);
				}
			}
			catch(System.Exception e)
			{
				DebugLog.Write ("CheckDownStartThread exception occured. : " + e.Message);
			}
		}

		private bool StartCheckDownloadThread()
		{
			mStopCheckThread = false;

			// A running thread is reused; clearing mStopCheckThread first stops it from exiting on
			// a stop request it has not yet handled.
			if (mDownloadCheckThread == null || !mDownloadCheckThread.IsAlive)
			{
				mDownloadCheckThread = new Thread(new System.Threading.ThreadStart(CheckDownloadThread));
				mDownloadCheckThread.Start();
			}
			return true;
		}

		private bool StopCheckDownloadThread()
		{
			mStopCheckThread = true;
			DebugLog.Write ("CheckDownStartThread STOP");
			return true;
		}

		public float Progress
		{
			get
			{
				return mProgress;
			}
		}

		public string GameID
		{
			get
			{
				return mGameID;
			}
		}

		public int Version 
		{
			get 
			{
				return mVersion;
			}
		}

		public bool Forward
		{
			get
			{
				return mNetManager == null ? false : mNetManager.mForward;
			}
			set
			{
				if(mNetManager != null)
				{
					mNetManager.mForward = value;
				}
			}
		}

		/**
		 * @brief 패치 파일 다운로드 재시도 횟수(단위 : 회)
		 * 기본 값은 2회
		 */
		public uint DownloadRetryCount
		{
			get
			{
				return HttpDownloader.RetryCount;
			}
		}

		/**
		 * @brief 패치 파일 다운로드 상태코드
		 */
		public UC_DOWNLAOD_STATE_CODE DownloadStateCode
		{
			get
			{
				if (mFileInfoHandler != null)
				{
					return mFileInfoHandler.DownloadStateCode;
				}
				return UC_DOWNLAOD_STATE_CODE.UC_END_DOWNLOAD_PROGRESS;
			}
		}

		public string ClientLocalVersion
		{
			get
			{
				return mClientLocalVersion;
			}
		}

		public string ClientReleaseVersion
		{
			get
			{
				return mClientReleaseVersion;
			}
		}

		public string ClientDownloadURL
		{
			get
			{
				return mClientDownloadURL;
			}
		}

		/**
		 * @brief 패치의 상태 값
		 */
		public UC_STATE_CODE StateCode
		{
			get
			{
				return mStateCode;
			}
		}

		/**
		 * @brief 패치 에러 시 결과 값
		 */
		public UC_ERROR_CODE ErrCode
		{
			get
			{
				return mErrCode;
			}
		}

		/**
		 * @brief 네트워크 에러 발생시 상세 ErrorCode
		 */
		public int NetworkExceptionCode
		{
			get
			{
				return mNetworkExceptionCode;
			}
		}

		/**
		 * @brief 업데이트 서버 접속 타임아웃 시간 (단위 : 밀리초)
		 */
		public int UpdateServerConnectTimeoutMs
		{
			get
			{
				return mConfig.UpdateServerConnectTimeoutMs;
			}
		}

		/**
		 * @brief 패치 작업을 완료한 파일 수
		 */
		public int CurrentProcessedFileCount
		{
			get
			{
				return mCurrentProcessedFileCount;
			}
		}

		/**
		 * @brief 패치 작업 중 다운한 총 용량
		 */
		public long CurrentTotalDownloadedBytes
		{
			get
			{
				return mCurrentTotalDownloadedBytes;
			}
		}

		/**
		 * @brief 클라이언트 실행 시 리소스 파일 변경 체크 옵션
		 */
		public bool UpdatedFileExistCheck
		{
			get
			{
				return mConfig.UpdatedFileExistCheck;
			}
		}

		/**
		 * @brief VIP서버 개수
		 */
		public uint VipNum
		{
			get
			{
				return mConfig.UpdaterInfo.VipNum;
			}
		}

		/**
		 * @brief VIP 서버 ip
		 */
		public List<string> Vips
		{
			get
			{
				return mConfig.UpdaterInfo.Vips;
			}
		}

		public interface IBeforePatch
		{
			/// return false -> stop patch
			bool CheckBeforePatch(long patchSize, Queue<FileInfo> patchFiles);
		}

		public interface IChangeUpdaterStateCode
		{
			void ChangeUpdaterState(UC_STATE_CODE _code);
		}

		public interface IDownloadState
		{
			void StartDownload();
			void Downloading(long downloadBytes);
			void StartDeCompress();
			void EndDownloadProcess();
		}

		public interface IVerboseDownloadState : IDownloadState
		{
			void CurrentDownloadFile(string fileName, long fileSize);
		}
	}
}
