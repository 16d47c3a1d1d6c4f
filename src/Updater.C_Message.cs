/*
 * Defines typed messages for the update stages: a base class holding an EMSG_UC value and one
 * subclass per value. Each subclass carries that stage's data, such as a DownloadInfo, the file
 * queue, the total patch size or error details. Each subclass fixes its type in its constructor,
 * so MsgType tells a receiver which subclass to cast to. Messages keep the references they are
 * given, so the queue inside a message is the caller's own queue, not a copy.
 */
using System.Collections.Generic;
using UCUpdater.Lip;


// C# UC Message
namespace UCUpdater
{
    /// <summary>
    /// Message types, one per message class below and per Updater.ProcessMsg case.
    /// </summary>
    enum EMSG_UC
    {
        PACKET_START,
        PACKET_PROCESS,
        CHECK_START,
        CHECKING,
        CHECKED,
        HTTP_START,
        HTTP_DOWNLOADING,
        HTTP_PROCESS,
        ERROR_CODE,
        VERSION_ERROR,
    }

    /// <summary>
    /// UC Message Base 클래스
    /// </summary>
    class UCMessage
    {
        /// <summary>
        /// Stores the type once. MsgType has no setter, so the type cannot change after
        /// construction.
        /// </summary>
        internal UCMessage(EMSG_UC _msgType) { mMsgType = _msgType; }

        /// <summary>
        /// 메시지의 클래스 타입
        /// </summary>
        internal EMSG_UC MsgType { get { return mMsgType; } }

        private EMSG_UC mMsgType;
    }

    /// <summary>
    /// Packet다운로드 시작 메시지
    /// </summary>
    class PacketStartMsg : UCMessage
    {
        /// <summary>
        /// Carries nothing beyond its type.
        /// </summary>
        internal PacketStartMsg() : base(EMSG_UC.PACKET_START) { }
    }


    /// <summary>
    /// Packet다운로드 진행 중 메시지
    /// </summary>
    class PacketProcMsg : UCMessage
    {
        internal PacketProcMsg(DownloadInfo _info) : base(EMSG_UC.PACKET_PROCESS)
        {
            mDownloadInfo = _info;
        }

        /// <summary>
        /// 다운로드 정보
        /// </summary>
        internal DownloadInfo Info { get { return mDownloadInfo; } }

        private DownloadInfo mDownloadInfo;
    }

    /// <summary>
    /// Check(체크) 시작 메시지
    /// </summary>
    class CheckStartMsg : UCMessage
    {
        internal CheckStartMsg(DownloadInfo _info)
            : base(EMSG_UC.CHECK_START)
        {
            mDownloadInfo = _info;
        }

        internal DownloadInfo Info { get { return mDownloadInfo; } }

        private readonly DownloadInfo mDownloadInfo;
    }

    /// <summary>
    /// Check중 메시지
    /// </summary>
    class CheckingMsg : UCMessage
    {
        /// <summary>
        /// The sender and receiver share this queue, so a dequeue on either side shows through
        /// FileQueue.
        /// </summary>
        internal CheckingMsg(Queue<FileInfo> _dataQueue)
            : base(EMSG_UC.CHECKING)
        {
            mQueue = _dataQueue;
        }

        internal Queue<FileInfo> FileQueue { get { return mQueue; } }

        private Queue<FileInfo> mQueue;
    }

    /// <summary>
    /// Check 종료 메시지
    /// </summary>
    class CheckedMsg : UCMessage
    {
        /// <summary>
        /// TotalPatchSize is stored as given; nothing here derives it from the queue.
        /// </summary>
        internal CheckedMsg(Queue<FileInfo> _dataQueue, long totalPatchSize)
            : base(EMSG_UC.CHECKED)
        {
            mQueue = _dataQueue;
            mTotalPatchSize = totalPatchSize;
        }
        internal Queue<FileInfo> FileQueue { get { return mQueue; } }

        internal long TotalPatchSize { get { return mTotalPatchSize; } }

        private Queue<FileInfo> mQueue;
        private long mTotalPatchSize;
    }

    /// <summary>
    /// Http 시작 메시지
    /// </summary>
    class HttpStartMsg : UCMessage
    {
        /// <summary>
        /// Like CheckingMsg, holds the caller's queue by reference.
        /// </summary>
        internal HttpStartMsg(Queue<FileInfo> _dataQueue)
            : base(EMSG_UC.HTTP_START) { mQueue = _dataQueue; }

        internal Queue<FileInfo> FileQueue { get { return mQueue; } }

        private Queue<FileInfo> mQueue;
    }

    /// <summary>
    /// Http다운로드 중 메시지
    /// </summary>
    class HttpDownloadingMsg : UCMessage
    {
        /// <summary>
        /// Like CheckingMsg, holds the caller's queue by reference.
        /// </summary>
        internal HttpDownloadingMsg(Queue<FileInfo> _dataQueue)
            : base(EMSG_UC.HTTP_DOWNLOADING) { mQueue = _dataQueue; }

        internal Queue<FileInfo> FileQueue { get { return mQueue; } }

        private Queue<FileInfo> mQueue;
    }

    /// <summary>
    /// Http처리 중 메시지
    /// </summary>
    class HttpProcMsg : UCMessage
    {
        /// <summary>
        /// Carries nothing beyond its type.
        /// </summary>
        internal HttpProcMsg() : base(EMSG_UC.HTTP_PROCESS) { }
    }

    /// <summary>
    /// 에러코드 메시지
    /// </summary>
    class ErrorMsg : UCMessage
    {
        /// <summary>
        /// With this constructor NetworkExceptionCode reads 0.
        /// </summary>
        internal ErrorMsg(UC_ERROR_CODE _code, string _errorMsg)
            : base(EMSG_UC.ERROR_CODE)
        {
            mCode = _code;
            mErrorMsg = _errorMsg;
            mNetworkExceptionCode = 0;
        }

        /// <summary>
        /// Takes the network exception code as an int alongside the error code and the text.
        /// </summary>
        internal ErrorMsg(UC_ERROR_CODE _code, int _networkExceptionCode, string _errorMsg)
            : base(EMSG_UC.ERROR_CODE)
        {
            mCode = _code;
            mNetworkExceptionCode = _networkExceptionCode;
            mErrorMsg = _errorMsg;
        }
        /// <summary>
        /// 메시지에 담긴 에러코드
        /// </summary>
        internal UC_ERROR_CODE Code { get { return mCode; } }

        internal int NetworkExceptionCode { get { return mNetworkExceptionCode; } }
        internal string ErrorMsgContent { get { return mErrorMsg; } }

        private UC_ERROR_CODE mCode;
        private int mNetworkExceptionCode;
        private string mErrorMsg;
    }

    /// <summary>
    /// 버전에러 메시지
    /// </summary>
    class VersionErrorMsg : UCMessage
    {
        /// <summary>
        /// Stores the two version strings and the URL as given; no comparison is made here.
        /// </summary>
        internal VersionErrorMsg(string _localVersion, string _releaseVersion, string _downloadURL)
            : base(EMSG_UC.VERSION_ERROR)
        {
            mLocalVersion = _localVersion;
            mReleaseVersion = _releaseVersion;
            mDownloadURL = _downloadURL;
        }

        /// <summary>
        /// 로컬버전
        /// </summary>
        internal string LocalVersion { get { return mLocalVersion; } }
        /// <summary>
        /// 서버버전
        /// </summary>
        internal string ReleaseVersion { get { return mReleaseVersion; } }
        /// <summary>
        /// 다운로드 URL
        /// </summary>
        internal string DownloadURL { get { return mDownloadURL; } }

        private string mLocalVersion;
        private string mReleaseVersion;
        private string mDownloadURL;
    }
}
