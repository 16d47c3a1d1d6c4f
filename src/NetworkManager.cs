/*
 * Talks to the update server over a single TCP connection and walks a fixed chain of request and
 * reply packets, reporting results and errors to mUpdater through ReceiveMsg. Connect must succeed
 * first, since Send needs both mSocket and the mAssemble created there. Each Send ends in
 * SendCallback, which starts exactly one Read, so every request waits for one reply; ReadCallback
 * gathers that reply into a 4096-byte AsyncObject and Process answers it with the next request.
 * The chain runs display, version release, optional forward, language, launch and update, and ends
 * by handing the filled DownloadInfo to mUpdater. A SocketException while sending or receiving
 * reports an error and calls Release, which stops the chain.
 */
using System;
using System.Net.Sockets;
using System.Net;


using UCUpdater.Lip;
using System.Diagnostics;

namespace UCUpdater
{
    class UCNetworkManager
    {
        /// <summary>
        /// Receives every result and error message produced here through ReceiveMsg, and supplies
        /// the connect timeout.
        /// </summary>
        protected Updater mUpdater;
        /// <summary>
        /// Built by a release or forward reply, then filled in by the language and update replies,
        /// which write into it without creating it, so one of those two replies must come first.
        /// </summary>
        private DownloadInfo mDownloadInfo;

        /// <summary>
        /// Supplies server address, port, ids, client version and version check settings; it is
        /// read without a null check, so it must be set before Connect or any request.
        /// </summary>
        protected UpdaterInfo mUpdaterInfo;
        protected Socket mSocket;
        protected UCPacketAssemble mAssemble;

        /// <summary>
        /// Serialises Disconnect, so a second caller closing at the same time finds mSocket already
        /// null.
        /// </summary>
        protected object mNetLockObject = new object();
        /// <summary>
        /// When true, a release reply is followed by a forward version request, and the forward
        /// reply's version and hash replace the release ones.
        /// </summary>
        public bool mForward = false;

        public UCNetworkManager()
        {
        }

        /// <summary>
        /// Called by the socket error paths below; afterwards mSocket is null, so a callback still
        /// pending reports an error instead of using the socket.
        /// </summary>
        public void Release()
        {
            Disconnect();
        }

        /// <summary>
        /// Starts the request chain: its reply carries the server's full download version, which is
        /// checked against the client version before anything else is asked.
        /// </summary>
        protected void ServiceInfoDisplayReq()
        {
            UCPacket.ServiceInfo_DisplayReq pkt = new UCPacket.ServiceInfo_DisplayReq();

            pkt.mGameId = mUpdaterInfo.GameID;
            pkt.mCompanyId = mUpdaterInfo.CompanyID;

            DebugLog.Write("GameID : " + pkt.mGameId + " CompanyID : " + pkt.mCompanyId);

            Send(PacketPack.Factory((ushort)EPROTO_PlayntoUpdateServer.PL_US_SERVICE_INFO_DISPLAY_REQ, pkt));
        }

        /// <summary>
        /// Sent only after the client version passes the check; its reply supplies the global
        /// version and the file map hash.
        /// </summary>
        protected void VersionInfoReq()
        {
            UCPacket.VersionInfo_ReleaseReq pkt = new UCPacket.VersionInfo_ReleaseReq();

            pkt.mGameId = mUpdaterInfo.GameID;

            Send(PacketPack.Factory((ushort)EPROTO_PlayntoUpdateServer.PL_US_VERSION_INFO_RELEASE_REQ, pkt));
        }

        private void GameInfoLaunchReq()
        {
            UCPacket.GameInfo_LaunchReq pkt = new UCPacket.GameInfo_LaunchReq();

            pkt.mGameId = mUpdaterInfo.GameID;

            Send(PacketPack.Factory((ushort)EPROTO_PlayntoUpdateServer.PL_US_GAME_INFO_LAUNCH_REQ, pkt));
        }

        /// <summary>
        /// Sent instead of the language request when mForward is set; its reply overrides the
        /// release version and hash.
        /// </summary>
        private void VersionInfoForwardReq()
        {
            UCPacket.VersionInfo_ForwardReq pkt = new UCPacket.VersionInfo_ForwardReq();

            pkt.mGameId = mUpdaterInfo.GameID;

            Send(PacketPack.Factory((ushort)EPROTO_PlayntoUpdateServer.PL_US_VERSION_INFO_FORWARD_REQ, pkt));
        }

        private void GameInfoUpdateReq()
        {
            UCPacket.GameInfo_UpdateReq pkt = new UCPacket.GameInfo_UpdateReq();

            pkt.mGameId = mUpdaterInfo.GameID;

            Send(PacketPack.Factory((ushort)EPROTO_PlayntoUpdateServer.PL_US_GAME_INFO_UPDATE_REQ, pkt));
        }

        private void GameInfoLanguageReq()
        {
            UCPacket.GameInfo_LanguageReq pkt = new UCPacket.GameInfo_LanguageReq();

            pkt.mGameId = mUpdaterInfo.GameID;

            Send(PacketPack.Factory((ushort)EPROTO_PlayntoUpdateServer.PL_US_GAME_INFO_LANGUAGE_REQ, pkt));
        }

        /// <summary>
        /// Returns true only with a connected socket and a new packet assembler. An address that
        /// does not parse as an IP is resolved through DNS and only the first listed address is
        /// tried. Only SocketException is caught; it is logged, the socket closed, and false
        /// returned.
        /// </summary>
        protected bool Connect()
        {
            try
            {
                DebugLog.Write("Connect");

                // IP address
                IPAddress targetIP;
                if (!IPAddress.TryParse(mUpdaterInfo.ServerAddress, out targetIP))
                {
                    IPAddress[] ips = Dns.GetHostEntry(mUpdaterInfo.ServerAddress).AddressList;
                    targetIP = ips[0];
                }

                // Endpoint
                IPEndPoint endpoint = new IPEndPoint(targetIP, mUpdaterInfo.PortNumber);

                // Socket
                mSocket = new Socket(targetIP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                /******************** Async Connect **********************************************/
                IAsyncResult ar = mSocket.BeginConnect(endpoint, null, null);

                // Waits at most mUpdater.UpdateServerConnectTimeoutMs; on timeout it throws into
                // the same catch that handles a refused connection, which closes the socket.
                if (ar.AsyncWaitHandle.WaitOne(mUpdater.UpdateServerConnectTimeoutMs, false))
                {
                    mSocket.EndConnect(ar);
                }
                else
                {
                    throw new SocketException(10060);
                }
            }
            catch (SocketException e)
            {
                DebugLog.WriteError("UCNetworkManger.cs(Connect()) : " + e.Message);

                if (mSocket != null) 
                {
                    mSocket.Close();
                    mSocket = null;
                }
            }

            // Covers both the catch path and an EndConnect that returned without the socket being
            // connected.
            if (mSocket == null)
                return false;
            else if (mSocket.Connected == false)
            {
                mSocket.Close();
                mSocket = null;
                return false;
            }

            // Created only after a successful connect; Send uses it without a null check, so
            // Connect must have returned true before any request.
            mAssemble = new UCPacketAssemble();

            return true;
        }

        /// <summary>
        /// Shutdown failures, including an already disposed socket, are only logged; the finally
        /// still closes and nulls the socket, so a repeat call does nothing.
        /// </summary>
        private void Disconnect()
        {
            lock (mNetLockObject)
            {
                if (mSocket != null)
                {
                    DebugLog.Write("Disconnect");

                    try
                    {
                        mSocket.Shutdown(SocketShutdown.Both);
                    }
                    catch (SocketException e)
                    {
                        DebugLog.Write(string.Format("Disconnect::SocketException: " + e.Message));
                    }
                    catch (ObjectDisposedException e)
                    {
                        DebugLog.Write(string.Format("Disconnect::ObjectDisposedException: " + e.Message));
                    }
                    finally
                    {
                        mSocket.Close();
                        mSocket = null;
                    }
                }
            }
        }

        /// <summary>
        /// Reports a connection error carrying the socket's error code, or code 0 when no exception
        /// is given.
        /// </summary>
        protected void NetExceptionLog(SocketException e)
        {
            if (e != null)
            {
                mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_UPDATE_CONNECT, e.ErrorCode, "NetExceptionLog : " + e.Message));
            }
            else
            {
                mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_UPDATE_CONNECT, 0, "NetExceptionLog"));
            }
        }

        /// <summary>
        /// Used where there is no exception to pass on, such as a missing socket, packet or async
        /// result; it always reports code 1005.
        /// </summary>
        protected void NetExceptionLog()
        {
            mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_UPDATE_CONNECT, 1005, "NetExceptionLog"));
        }

        /// <summary>
        /// A missing socket or packet reports an error and releases the connection. An assembled
        /// packet larger than AsyncObject.BUFFER_SIZE is rejected with a packet assemble error
        /// while the connection stays open; for example, 5000 bytes are never sent. The send
        /// completes in SendCallback.
        /// </summary>
        protected void Send(PacketPack _pack)
        {
            if (_pack == null || mSocket == null)
            {
                NetExceptionLog();
                Release();
                return;
            }

            byte[] data = mAssemble.Assemble(_pack); 
            if (data == null || data.Length > AsyncObject.BUFFER_SIZE)
            {
                mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_PACKET_ASSEMBLE, "Send assemble size error"));
                return;
            }
            DebugLog.Write("stream length : " + data.Length);

            try
            {
                mSocket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallback), null);
            }
            catch (SocketException e)
            {
                NetExceptionLog(e);
                Release();
            }
        }

        /// <summary>
        /// Starts the read for the reply only after the send has ended, so the receive for a
        /// request begins once that request has left.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            if (ar == null || mSocket == null)
            {
                NetExceptionLog();
                Release();
                return;
            }

            try
            {
                int len = mSocket.EndSend(ar);
                DebugLog.Write("end send. send length : " + len);
            }
            catch (SocketException e)
            {
                NetExceptionLog(e);
                Release();
                return;
            }

            // Read only checks this pack for null.
            Read(new PacketPack());
        }

        /// <summary>
        /// Each read gets a new 4096-byte buffer with Length 0, passed as the async state so
        /// ReadCallback can keep filling the same buffer.
        /// </summary>
        private void Read(PacketPack _pack)
        {
            if (_pack == null || mSocket == null)
            {
                NetExceptionLog();
                Release();
                return;
            }

            DebugLog.Write("Read");

            AsyncObject ao = new AsyncObject();
            try
            {
                mSocket.BeginReceive(ao.Data, 0, ao.Data.Length, SocketFlags.None, new AsyncCallback(ReadCallback), ao);
            }
            catch (SocketException e)
            {
                NetExceptionLog(e);
                Release();
            }
        }

        /// <summary>
        /// Adds the bytes of this receive to those already counted in ao.Length. For example, a
        /// reply whose header gives 32 bytes arriving as 10 then 22 bytes: the first call sees len
        /// 10, finds it partial, stores 10 and receives into offset 10 with 4086 bytes of room; the
        /// second sees 10 + 22 = 32, which is not partial, and disassembles 32 bytes.
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            if (ar == null || mSocket == null)
            {
                NetExceptionLog();
                Release();
                return;
            }

            DebugLog.Write("Read callback");

            AsyncObject ao = (AsyncObject)ar.AsyncState;
            int len = 0;
            try
            {
                // Read data from the remote device, after what earlier receives of this reply
                // brought.
                len = ao.Length + mSocket.EndReceive(ar);

                // Lengths outside 1 to 4096 are only logged. The partial check below also needs
                // len above ao.Length, so a receive that brings zero bytes ends the reading and
                // the bytes held so far go to DisAssemble.
                if (len <= 0 || len > AsyncObject.BUFFER_SIZE)
                {
                    DebugLog.Write("reading data ( from socket ) size error : " + len);
                }
                // A reply split over several receives is read on into the same buffer until it is
                // whole.
                else if (len > ao.Length && IsPartialPacket(ao.Data, len))
                {
                    ao.Length = len;
                    // Receives into the rest of the same buffer, behind the bytes already held,
                    // with this callback again.
                    mSocket.BeginReceive(ao.Data, len, ao.Data.Length - len, SocketFlags.None, new AsyncCallback(ReadCallback), ao);
                    return;
                }
            }
            catch (SocketException e)
            {
                NetExceptionLog(e);
                Release();
                return;
            }

            // Process runs within the receive callback, so the next request it sends is started
            // from there too.
            Process(mAssemble.DisAssemble(ao.Data, len));
        }

        /// <summary>
        /// Casts the command to the reply enum, and each case casts Data to its matching reply
        /// type. Most cases send the next request; the update reply ends the chain by handing
        /// mDownloadInfo to mUpdater. A command with no case reports a disassemble error and sends
        /// nothing, so the chain stops there.
        /// </summary>
        private void Process(PacketPack _pack)
        {
            if (_pack == null)
            {
                mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_NULL_PARAMETER, "(NMgr process)_pack is null"));
                return;
            }

            EPROTO_UpdateServertoWelvelioLuacher recvCmd = (EPROTO_UpdateServertoWelvelioLuacher)_pack.Command;

            switch (recvCmd)
            {
                case EPROTO_UpdateServertoWelvelioLuacher.US_PL_VERSION_INFO_RELEASE_ACK:
                    {
                        UCPacket.VersionInfo_ReleaseAck pkt = (UCPacket.VersionInfo_ReleaseAck)_pack.Data;
                        // A new DownloadInfo for each release reply, so fields from an earlier
                        // pass are dropped.
                        mDownloadInfo = new DownloadInfo();
                        mDownloadInfo.GameID = mUpdaterInfo.GameID;
                        mDownloadInfo.Version = (int)pkt.mGlobalVersion;
                        mDownloadInfo.FileInfoMapHash = pkt.mFileInfoHashValue;

                        DebugLog.Write("US_PL_VERSION_INFO_RELEASE_ACK");

                        if (mForward == false)
                            GameInfoLanguageReq();
                        else
                            VersionInfoForwardReq();
                    }
                    break;
                case EPROTO_UpdateServertoWelvelioLuacher.US_PL_VERSION_INFO_FORWARD_ACK:
                    {
                        UCPacket.VersionInfo_ForwardAck pkt = (UCPacket.VersionInfo_ForwardAck)_pack.Data;
                        // Replaces the one built from the release reply, so the forward version
                        // and hash are the ones passed on.
                        mDownloadInfo = new DownloadInfo();
                        mDownloadInfo.GameID = mUpdaterInfo.GameID;
                        mDownloadInfo.Version = (int)pkt.mForwardVersion;
                        mDownloadInfo.FileInfoMapHash = pkt.mForwardFileInfoHashValue;

                        DebugLog.Write("US_PL_VERSION_INFO_FORWARD_ACK");

                        GameInfoLanguageReq();
                    }
                    break;
                case EPROTO_UpdateServertoWelvelioLuacher.US_PL_GAME_INFO_LAUNCH_ACK:
                    {
                        UCPacket.GameInfo_LaunchAck pkt = (UCPacket.GameInfo_LaunchAck)_pack.Data;

                        mUpdater.ExeArgument = pkt.mExeArgument;

                        DebugLog.Write("exe argument: " + pkt.mExeArgument);

                        GameInfoUpdateReq();
                    }
                    break;
                case EPROTO_UpdateServertoWelvelioLuacher.US_PL_GAME_INFO_UPDATE_ACK:
                    {
                        UCPacket.GameInfo_UpdateAck pkt = (UCPacket.GameInfo_UpdateAck)_pack.Data;
                        // Writes into the DownloadInfo made by the release or forward reply, so
                        // this reply must follow one of them.
                        mDownloadInfo.RepositoryAddr = pkt.mRepositoryServerAddress;

                        DebugLog.Write("address : " + pkt.mRepositoryServerAddress);

                        mUpdater.ReceiveMsg(new PacketProcMsg(mDownloadInfo));
                    }
                    break;
                case EPROTO_UpdateServertoWelvelioLuacher.US_PL_SERVICE_INFO_DISPLAY_ACK:
                    {
                        UCPacket.ServiceInfo_DisplayAck pkt = (UCPacket.ServiceInfo_DisplayAck)_pack.Data;
                        string strFullDownVersion = pkt.mFullDownloadVersion;

                        DebugLog.Write("US_PL_SERVICE_INFO_DISPLAY_ACK : " + strFullDownVersion);

                        // Both versions are split on dots and compared part by part; on failure
                        // the server's full download version and URL go to mUpdater and no version
                        // request follows.
                        string[] clientVersions = mUpdaterInfo.ClientVersion.Split(new Char[] { '.' });
                        string[] serverVersions = strFullDownVersion.Split(new Char[] { '.' });

                        if (CompareStringArray(clientVersions, serverVersions, mUpdaterInfo.VersionCheckSequence) == false)
                        {
                            mUpdater.ReceiveMsg(new VersionErrorMsg(mUpdaterInfo.ClientVersion, strFullDownVersion, pkt.mFullDownloadUrl));
                        }
                        else
                        {
                            VersionInfoReq();
                        }
                    }
                    break;
                case EPROTO_UpdateServertoWelvelioLuacher.US_PL_GAME_INFO_LANGUAGE_ACK:
                    {
                        UCPacket.GameInfo_LanguageAck pkt = (UCPacket.GameInfo_LanguageAck)_pack.Data;

                        // Set before the launch request, so the language argument is already in
                        // place when the update reply passes DownloadInfo on.
                        mDownloadInfo.GameLanguageArg = pkt.mGameLanguageArgument;

                        DebugLog.Write("Game Language Arguments : " + pkt.mGameLanguageArgument);

                        GameInfoLaunchReq();
                    }
                    break;
                default:
                    {
                        string strMsg = "receive packet command was not founds. " + _pack.Command;

                        mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_PACKET_DISASSEMBLE, strMsg));
                    }
                    break;
            }
        }

        /// <summary>
        /// True while the first length bytes of data hold less than the packet length in their
        /// header, and data has room for more.
        /// </summary>
        protected static bool IsPartialPacket(byte[] data, int length)
        {
            // Reads the packet length from the first two bytes, low byte first. For example,
            // data[0] = 0x20 and data[1] = 0 give 32, so 10 bytes held is partial; 2 bytes held is
            // partial because the 4-byte header is incomplete; a full 4096-byte buffer never is.
            return length > 0 && length < data.Length
                && (length < UCPacketAssemble.HEADER_LENGTH || length < (data[0] | (data[1] << 8)));
        }

        /// <summary>
        /// Returns false when either array has fewer than count parts. Mode 1 needs the first count
        /// parts to be equal as strings. Mode 2 needs each client part to be numerically at least
        /// the server part, and a parse failure counts as a mismatch. Any other mode passes without
        /// comparing. In mode 2 with count 2, client 1.2.5 against server 1.3.0 compares 1 with 1,
        /// then 2 with 3, and fails. Each part is judged on its own, so client 2.0 against server
        /// 1.5 also fails on 0 against 5.
        /// </summary>
        private bool CompareStringArray(string[] localVersion, string[] serverVersion, int count)
        {
            if (localVersion.Length < count || serverVersion.Length < count)
                return false;

            switch (mUpdaterInfo.VersionCheckEnable)
            {
                case 1:
                    for (int i = 0; i < count; i++)
                    {
                        if (!localVersion[i].Equals(serverVersion[i]))
                            return false;
                    }
                    break;
                case 2:
                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            if (int.Parse(localVersion[i]) < int.Parse(serverVersion[i]))
                                return false;
                        }
                        catch (Exception e)
                        {
                            if (e != null)
                                DebugLog.WriteError("Full DownloadVersion CompareStringArray Error : " + e.Message);

                            return false;
                        }
                    }
                    break;
            }

            return true;
        }

        private int SEND_TIMEOUT { get { return 1000; } }
        private int RECV_TIMEOUT { get { return 1000; } }
    }

    /// <summary>
    /// Collects what the reply chain learns: game id, version and file map hash from the release or
    /// forward reply, then the language argument and the repository address.
    /// </summary>
    class DownloadInfo
    {
        public DownloadInfo()
        {
        }

        public string GameID { get; set; }

        public int Version { get; set; }

        public string RepositoryAddr { get; set; }

        public string FileInfoMapHash { get; set; }

        public string GameLanguageArg { get; set; }
    }

    /// <summary>
    /// Buffer for one reply; ReadCallback appends later receives behind the bytes counted in
    /// Length.
    /// </summary>
    class AsyncObject
    {
        /// <summary>
        /// Also the upper bound Send places on an assembled packet.
        /// </summary>
        public const int BUFFER_SIZE = 4096;

        public byte[] Data;
        /// <summary>Bytes of Data already received.</summary>
        public int Length;

        public AsyncObject()
        {
            Data = new byte[BUFFER_SIZE];
        }
    }

    /// <summary>
    /// The same 4096-byte buffer as AsyncObject, but without a received-byte count.
    /// </summary>
    class SyncObject
    {
        public const int BUFFER_SIZE = 4096;

        public byte[] Data;

        public SyncObject()
        {
            Data = new byte[BUFFER_SIZE];
        }
    }

    class UCPacketAssemble : PacketAssemble
    {
        /// <summary>
        /// IsPartialPacket treats fewer bytes than this as a header that is still incomplete.
        /// </summary>
        public const ushort HEADER_LENGTH = 4;
        public const ushort RESULT_LENGTH = 4;

        public UCPacketAssemble()
        { }
    }
}
