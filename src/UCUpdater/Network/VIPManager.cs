/*
 * Connects to the update server, then sends a service-info request or a version-info request,
 * chosen by VersionCheckEnable. If connecting fails and VIP addresses are configured, VipPolling
 * tries each address, times a command-7 forward request on it, and keeps the fastest as
 * ServerAddress before Start runs again. mTimeStamp carries each measured time from VipSync back
 * to VipPolling.
 */
using System;
using System.Net.Sockets;

using UCUpdater;
using UCUpdater.Lip;

namespace UCUpdater.UCUpdater.Network
{
	class VIPManager : UCNetworkManager
	{
		private long mBeforeSend;
		private long mTimeStamp;
		private bool mPollingFlag;

		public VIPManager()
		{
		}

		public void Init(Updater _updater, UpdaterInfo info)
		{
			lock (mNetLockObject) 
			{
				this.mUpdater = _updater;
				this.mUpdaterInfo = info;
				// int.MaxValue serves as "no usable reply". Because VipPolling needs a time
				// strictly below it, such an address is never chosen.
				this.mTimeStamp = int.MaxValue;
				this.mPollingFlag = false;
			}
		}

		public void Start()
		{
			if (Connect())
			{
				if(mUpdaterInfo.VersionCheckEnable != 0)
				{
					ServiceInfoDisplayReq();		// 패치서버를 바로 요청하지 않고 서비스 정보 확인 CMD50000
				}
				else
				{
					VersionInfoReq();				// 서비스확인을 거치지 않고 패치서버 요청하는 옵션
				}		
			}
			else
			{
				// mPollingFlag allows only one polling pass after Init, so a second failed connect
				// ends in logging instead of recursing.
				if (0 < mUpdater.VipNum && !mPollingFlag && VipPolling())	// DEV-5735
				{
					mPollingFlag = true;
					Start();
					
					return;
				}

				NetExceptionLog();
				DebugLog.WriteError("UCNetworkManger.cs Connect() error. Look at previous Error Logs.");
			}
		}

		private bool VipPolling()
		{
			DebugLog.Write("VipConnect");

			long tempTimestamp = int.MaxValue;
			string vip = string.Empty;
			foreach (string reAddr in mUpdater.Vips)
			{
				mUpdaterInfo.ServerAddress = reAddr;
				if (Connect())
				{
					ForwardPingTest();
					// The lowest time wins. For example, if A takes 120000 ticks and B takes
					// 80000, B becomes ServerAddress.
					if (tempTimestamp > mTimeStamp)
					{
						tempTimestamp = mTimeStamp;
						vip = reAddr;
					}
					Release();
				}
			}

			if (string.Empty == vip)
			{
				return false;
			}
			mUpdaterInfo.ServerAddress = vip;

			return true;
		}
		
		private void ForwardPingTest()
		{
			UCPacket.VersionInfo_ForwardReq forwardReq = new UCPacket.VersionInfo_ForwardReq();
			forwardReq.mGameId = mUpdaterInfo.GameID;
			VipSync(PacketPack.Factory(7, forwardReq));
		}

		private void VipSync(PacketPack _pack)
		{
			DebugLog.Write ("VIP Sync");
			if (null == _pack || null == mSocket)
			{
				NetExceptionLog();
				Release();
				return;
			}
			byte[] sendBuf = mAssemble.Assemble(_pack);
			if (sendBuf == null || sendBuf.Length > SyncObject.BUFFER_SIZE)
			{
				mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_PACKET_ASSEMBLE, "Send assemble size error"));
				return;
			}
			SyncObject syncObj = new SyncObject();
			int iSize = 0;
			try
			{
				mBeforeSend = DateTime.Now.ToLocalTime().Ticks;
				mSocket.Send(sendBuf, sendBuf.Length, SocketFlags.None);
				iSize = mSocket.Receive(syncObj.Data, syncObj.Data.Length, SocketFlags.None);
				// A reply split over several receives is read on until it is whole.
				int received = iSize;
				// Receives again at offset iSize until the packet is whole; a zero-byte receive
				// stops the loop.
				while (received > 0 && IsPartialPacket(syncObj.Data, iSize))
				{
					received = mSocket.Receive(syncObj.Data, iSize, syncObj.Data.Length - iSize, SocketFlags.None);
					iSize += received;
				}
				// Ticks run from just before the send until the whole reply has arrived, in 100 ns
				// units.
				mTimeStamp = DateTime.Now.ToLocalTime().Ticks - mBeforeSend;
			}
			catch (SocketException e)
			{
				NetExceptionLog(e);
				Release();
			}
			CheckPacket(mAssemble.DisAssemble(syncObj.Data, iSize));
		}

		private void CheckPacket(PacketPack _pack)
		{
			// A missing reply, or one that is not command 7, sets the time to the sentinel so the
			// address is never picked.
			if (null == _pack || 7 != _pack.Command)
			{
				mTimeStamp = int.MaxValue;
				return;
			}
		}
	}
}
