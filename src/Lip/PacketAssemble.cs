using System;
using System.Collections.Generic;
using System.IO;
using UCUpdater.UCSerializer;

namespace UCUpdater.Lip
{
    /// <summary>
    /// Turns a PacketPack into bytes and back. A packet is a header of
    /// UCPacketAssemble.HEADER_LENGTH bytes (ushort packet length, header included, then ushort
    /// command, little-endian) followed by the body that PacketSerializer writes.
    /// </summary>
    internal class PacketAssemble
    {
        /// <summary>
        /// The body class of each command; a command not listed here has no body.
        /// </summary>
        private static readonly Dictionary<ushort, Type> sBodyTypes = new Dictionary<ushort, Type>
        {
            { (ushort)EPROTO_PlayntoUpdateServer.PL_US_SERVICE_INFO_DISPLAY_REQ, typeof(UCPacket.ServiceInfo_DisplayReq) },
            { (ushort)EPROTO_PlayntoUpdateServer.PL_US_VERSION_INFO_RELEASE_REQ, typeof(UCPacket.VersionInfo_ReleaseReq) },
            { (ushort)EPROTO_PlayntoUpdateServer.PL_US_VERSION_INFO_FORWARD_REQ, typeof(UCPacket.VersionInfo_ForwardReq) },
            { (ushort)EPROTO_PlayntoUpdateServer.PL_US_GAME_INFO_LANGUAGE_REQ, typeof(UCPacket.GameInfo_LanguageReq) },
            { (ushort)EPROTO_PlayntoUpdateServer.PL_US_GAME_INFO_LAUNCH_REQ, typeof(UCPacket.GameInfo_LaunchReq) },
            { (ushort)EPROTO_PlayntoUpdateServer.PL_US_GAME_INFO_UPDATE_REQ, typeof(UCPacket.GameInfo_UpdateReq) },
            { (ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_SERVICE_INFO_DISPLAY_ACK, typeof(UCPacket.ServiceInfo_DisplayAck) },
            { (ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_VERSION_INFO_RELEASE_ACK, typeof(UCPacket.VersionInfo_ReleaseAck) },
            { (ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_VERSION_INFO_FORWARD_ACK, typeof(UCPacket.VersionInfo_ForwardAck) },
            { (ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_GAME_INFO_LANGUAGE_ACK, typeof(UCPacket.GameInfo_LanguageAck) },
            { (ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_GAME_INFO_LAUNCH_ACK, typeof(UCPacket.GameInfo_LaunchAck) },
            { (ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_GAME_INFO_UPDATE_ACK, typeof(UCPacket.GameInfo_UpdateAck) },
        };

        /// <summary>
        /// Returns null when the packet does not fit in a ushort length.
        /// </summary>
        public byte[] Assemble(PacketPack _pack)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((ushort)0);
                writer.Write(_pack.Command);
                if (_pack.Data != null)
                    PacketSerializer.Write(writer, _pack.Data);
                if (stream.Length > ushort.MaxValue)
                    return null;
                stream.Position = 0;
                writer.Write((ushort)stream.Length);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads one packet from the first _length bytes of _data. Returns null when they hold no
        /// whole packet; Data is null for a command that has no body class.
        /// </summary>
        public PacketPack DisAssemble(byte[] _data, int _length)
        {
            if (_data == null || _length < UCPacketAssemble.HEADER_LENGTH || _length > _data.Length)
                return null;
            ushort packetLength = (ushort)(_data[0] | (_data[1] << 8));
            ushort command = (ushort)(_data[2] | (_data[3] << 8));
            if (packetLength < UCPacketAssemble.HEADER_LENGTH || packetLength > _length)
                return null;

            Type bodyType;
            if (!sBodyTypes.TryGetValue(command, out bodyType))
                return PacketPack.Factory(command, null);
            using (var reader = new BinaryReader(new MemoryStream(_data, UCPacketAssemble.HEADER_LENGTH, packetLength - UCPacketAssemble.HEADER_LENGTH)))
            {
                try
                {
                    return PacketPack.Factory(command, PacketSerializer.Read(reader, bodyType));
                }
                catch (EndOfStreamException)
                {
                    return null;
                }
            }
        }
    }
}
