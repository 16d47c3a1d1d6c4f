// Part of the stand-in for the game's update server (see Program.cs): the update server (TCP),
// the HTTP repository (Range, 404, a rate setting) and the update-log server, all on loopback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UCUpdater;
using UCUpdater.Lip;
using UCUpdater.UCPacket;

namespace UpdateServer
{
    public class ServerSettings
    {
        /// <summary>The loopback address all three servers listen on.</summary>
        public string Host { get; set; } = "127.0.0.1";
        public string RepositoryRoot { get; set; }
        public int ReleaseVersion { get; set; }
        public string ReleaseHash { get; set; }
        public int ForwardVersion { get; set; }
        public string ForwardHash { get; set; }
        public string FullDownloadVersion { get; set; } = "";
        public string FullDownloadUrl { get; set; } = "";
        public string LanguageArgument { get; set; } = "";
        public string LaunchArgument { get; set; } = "";
        /// <summary>Repository bytes per second a response is held to; 0: no limit.</summary>
        public int Rate { get; set; }
        /// <summary>Answers a Range request with the whole file and 200, as a server without Range support does.</summary>
        public bool IgnoreRange { get; set; }
        /// <summary>Sends each update-server reply in two halves, as TCP may deliver it.</summary>
        public bool SplitReplies { get; set; }
    }

    public class StandInServer : IDisposable
    {
        public ServerSettings Settings { get; private set; }
        public int TcpPort { get; private set; }
        public int HttpPort { get; private set; }
        /// <summary>Update-log records as they were POSTed.</summary>
        public List<string> LogRecords { get; private set; }
        /// <summary>Repository paths requested, as "GET path" lines with the Range header if any.</summary>
        public List<string> Requests { get; private set; }

        private TcpListener mTcp;
        private HttpListener mHttp;
        private volatile bool mRunning;

        public StandInServer(ServerSettings settings)
        {
            Settings = settings;
            LogRecords = new List<string>();
            Requests = new List<string>();
        }

        /// <summary>Starts the update server on tcpPort and the repository and log server on httpPort.</summary>
        public void Start(int tcpPort, int httpPort)
        {
            mRunning = true;
            TcpPort = tcpPort;
            HttpPort = httpPort;
            mTcp = new TcpListener(IPAddress.Parse(Settings.Host), tcpPort);
            mTcp.Start();
            mHttp = new HttpListener();
            mHttp.Prefixes.Add("http://" + Settings.Host + ":" + httpPort + "/");
            mHttp.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            new Thread(HttpLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            mRunning = false;
            try { mTcp.Stop(); } catch (Exception) { }
            try { mHttp.Close(); } catch (Exception) { }
        }

        /// <summary>Takes the repository and the update-log server down; the update server stays.</summary>
        public void StopRepository()
        {
            mHttp.Close();
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void AcceptLoop()
        {
            while (mRunning)
            {
                try
                {
                    Socket client = mTcp.AcceptSocket();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
                catch (Exception) { }
            }
        }

        /// <summary>Answers one request packet at a time until the launcher disconnects.</summary>
        private void Serve(Socket client)
        {
            var assemble = new UCPacketAssemble();
            byte[] buffer = new byte[4096];
            using (client)
            {
                try
                {
                    while (mRunning)
                    {
                        if (!ReadFully(client, buffer, 0, UCPacketAssemble.HEADER_LENGTH))
                            return;
                        int length = buffer[0] | (buffer[1] << 8);
                        if (length < UCPacketAssemble.HEADER_LENGTH || !ReadFully(client, buffer, UCPacketAssemble.HEADER_LENGTH, length - UCPacketAssemble.HEADER_LENGTH))
                            return;
                        PacketPack reply = Answer(assemble.DisAssemble(buffer, length));
                        if (reply == null)
                            return;
                        byte[] bytes = assemble.Assemble(reply);
                        int first = Settings.SplitReplies ? bytes.Length / 2 : bytes.Length;
                        client.Send(bytes, 0, first, SocketFlags.None);
                        if (first < bytes.Length)
                        {
                            Thread.Sleep(50);
                            client.Send(bytes, first, bytes.Length - first, SocketFlags.None);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("update server: " + e.Message);
                }
            }
        }

        private static bool ReadFully(Socket client, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = client.Receive(buffer, offset, count, SocketFlags.None);
                if (read <= 0)
                    return false;
                offset += read;
                count -= read;
            }
            return true;
        }

        private PacketPack Answer(PacketPack request)
        {
            if (request == null)
                return null;
            Console.WriteLine("update server: command " + request.Command);
            switch ((EPROTO_PlayntoUpdateServer)request.Command)
            {
                case EPROTO_PlayntoUpdateServer.PL_US_SERVICE_INFO_DISPLAY_REQ:
                    return PacketPack.Factory((ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_SERVICE_INFO_DISPLAY_ACK,
                        new ServiceInfo_DisplayAck { mFullDownloadVersion = Settings.FullDownloadVersion, mFullDownloadUrl = Settings.FullDownloadUrl });
                case EPROTO_PlayntoUpdateServer.PL_US_VERSION_INFO_RELEASE_REQ:
                    return PacketPack.Factory((ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_VERSION_INFO_RELEASE_ACK,
                        new VersionInfo_ReleaseAck { mGlobalVersion = (uint)Settings.ReleaseVersion, mFileInfoHashValue = Settings.ReleaseHash });
                case EPROTO_PlayntoUpdateServer.PL_US_VERSION_INFO_FORWARD_REQ:
                    return PacketPack.Factory((ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_VERSION_INFO_FORWARD_ACK,
                        new VersionInfo_ForwardAck { mForwardVersion = (uint)Settings.ForwardVersion, mForwardFileInfoHashValue = Settings.ForwardHash });
                case EPROTO_PlayntoUpdateServer.PL_US_GAME_INFO_LANGUAGE_REQ:
                    return PacketPack.Factory((ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_GAME_INFO_LANGUAGE_ACK,
                        new GameInfo_LanguageAck { mGameLanguageArgument = Settings.LanguageArgument });
                case EPROTO_PlayntoUpdateServer.PL_US_GAME_INFO_LAUNCH_REQ:
                    return PacketPack.Factory((ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_GAME_INFO_LAUNCH_ACK,
                        new GameInfo_LaunchAck { mExeArgument = Settings.LaunchArgument });
                case EPROTO_PlayntoUpdateServer.PL_US_GAME_INFO_UPDATE_REQ:
                    return PacketPack.Factory((ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_GAME_INFO_UPDATE_ACK,
                        new GameInfo_UpdateAck { mRepositoryServerAddress = Settings.Host + ":" + HttpPort });
                default:
                    // Command 7, the VIP ping, and anything else is answered with its own command.
                    return PacketPack.Factory(request.Command, null);
            }
        }

        private void HttpLoop()
        {
            while (mRunning)
            {
                try
                {
                    HttpListenerContext context = mHttp.GetContext();
                    new Thread(() => Handle(context)) { IsBackground = true }.Start();
                }
                catch (Exception) { }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                if (context.Request.HttpMethod == "POST")
                {
                    string record = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (LogRecords)
                        LogRecords.Add(record);
                    Console.WriteLine("update log: " + record);
                    response.ContentLength64 = 0;
                    return;
                }
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                string range = context.Request.Headers["Range"];
                lock (Requests)
                    Requests.Add("GET " + path + (range == null ? "" : " Range: " + range));
                string file = Path.GetFullPath(Path.Combine(Settings.RepositoryRoot, path.TrimStart('/')));
                if (!file.StartsWith(Path.GetFullPath(Settings.RepositoryRoot)) || !File.Exists(file))
                {
                    response.StatusCode = 404;
                    return;
                }
                byte[] data = File.ReadAllBytes(file);
                long offset = 0;
                // Only the open-ended form bytes=N- is taken as a range here; any other Range
                // value, such as bytes=0-99 or a suffix range, falls through to the whole file
                // with 200, whereas HTTP lets a server with Range support answer those forms with
                // 206 and just the bytes asked for.
                if (range != null && !Settings.IgnoreRange && range.StartsWith("bytes=") && range.EndsWith("-"))
                {
                    offset = long.Parse(range.Substring(6, range.Length - 7));
                    if (offset >= data.Length)
                    {
                        response.StatusCode = 416;
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + offset + "-" + (data.Length - 1) + "/" + data.Length);
                }
                response.ContentLength64 = data.Length - offset;
                int chunk = Settings.Rate > 0 ? Math.Max(1, Settings.Rate / 10) : 65536;
                for (long at = offset; at < data.Length && mRunning; at += chunk)
                {
                    response.OutputStream.Write(data, (int)at, (int)Math.Min(chunk, data.Length - at));
                    response.OutputStream.Flush();
                    if (Settings.Rate > 0)
                        Thread.Sleep(100);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("repository: " + e.Message);
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }
    }
}
