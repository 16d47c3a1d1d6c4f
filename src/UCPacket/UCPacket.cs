/*
 * Numbers the commands of the update-server protocol and declares the body classes those commands
 * carry. Each request number is answered by the number one above it (10 by 11 up to 18 by 19, and
 * 50000 by 50001). PacketAssemble maps all twelve numbers to their body classes, and
 * PacketSerializer writes and reads a body's public fields in declaration order, so the order of
 * the fields below is the layout on the wire. Every request body holds only a game id, except the
 * service-info request, which adds a company id.
 */
namespace UCUpdater
{
    /// <summary>
    /// Commands the launcher sends to the update server.
    /// </summary>
    enum EPROTO_PlayntoUpdateServer : ushort
    {
        PL_US_VERSION_INFO_RELEASE_REQ = 10,
        PL_US_VERSION_INFO_FORWARD_REQ = 12,
        PL_US_GAME_INFO_LANGUAGE_REQ = 14,
        PL_US_GAME_INFO_LAUNCH_REQ = 16,
        PL_US_GAME_INFO_UPDATE_REQ = 18,
        /// <summary>
        /// Still fits the ushort command field; sent as two little-endian bytes, 50000 (0xC350)
        /// goes out as 50 C3.
        /// </summary>
        PL_US_SERVICE_INFO_DISPLAY_REQ = 50000,
    }

    /// <summary>
    /// Commands the update server answers with.
    /// </summary>
    enum EPROTO_UpdateServertoWelvelioLuacher : ushort
    {
        US_PL_VERSION_INFO_RELEASE_ACK = 11,
        US_PL_VERSION_INFO_FORWARD_ACK = 13,
        US_PL_GAME_INFO_LANGUAGE_ACK = 15,
        US_PL_GAME_INFO_LAUNCH_ACK = 17,
        US_PL_GAME_INFO_UPDATE_ACK = 19,
        US_PL_SERVICE_INFO_DISPLAY_ACK = 50001,
    }
}

namespace UCUpdater.UCPacket
{
    // Packet bodies: the public fields are sent in declaration order (see PacketAssemble).

    class ServiceInfo_DisplayReq
    {
        /// <summary>
        /// Sent as a ushort UTF-8 byte count and the bytes, then mCompanyId as 4 little-endian
        /// bytes; a game id "ab" with company 1 gives 02 00 61 62 01 00 00 00.
        /// </summary>
        public string mGameId;
        public uint mCompanyId;
    }

    class ServiceInfo_DisplayAck
    {
        public string mFullDownloadVersion;
        public string mFullDownloadUrl;
    }

    class VersionInfo_ReleaseReq
    {
        public string mGameId;
    }

    class VersionInfo_ReleaseAck
    {
        public uint mGlobalVersion;
        public string mFileInfoHashValue;
    }

    class VersionInfo_ForwardReq
    {
        public string mGameId;
    }

    class VersionInfo_ForwardAck
    {
        public uint mForwardVersion;
        public string mForwardFileInfoHashValue;
    }

    class GameInfo_LanguageReq
    {
        public string mGameId;
    }

    class GameInfo_LanguageAck
    {
        public string mGameLanguageArgument;
    }

    class GameInfo_LaunchReq
    {
        public string mGameId;
    }

    class GameInfo_LaunchAck
    {
        public string mExeArgument;
    }

    class GameInfo_UpdateReq
    {
        public string mGameId;
    }

    class GameInfo_UpdateAck
    {
        public string mRepositoryServerAddress;
    }
}
