// Stand-in for the game's update server (TCP), its HTTP repository and its update-log server,
// which cannot be had here. It publishes a repository from a folder of game files, then serves
// it on loopback. Every value it serves comes from its command line or from what it published.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UpdateServer
{
    public static class Program
    {
        private const string Usage =
            "usage: UpdateServer.exe --source DIR --repo DIR --game ID --version N --port TCP --http-port HTTP\n" +
            "  [--forward-source DIR --forward-version N] [--part-size BYTES] [--cdn-cache] [--no-compress]\n" +
            "  [--rate BYTES_PER_SECOND] [--full-version V] [--full-url URL] [--language ARG] [--launch ARG]\n" +
            "  [--host LOOPBACK_ADDRESS (default 127.0.0.1)]";

        public static int Main(string[] args)
        {
            var values = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                bool flag = args[i] == "--cdn-cache" || args[i] == "--no-compress";
                if (!args[i].StartsWith("--") || (!flag && i + 1 >= args.Length))
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                values[args[i].Substring(2)] = flag ? "on" : args[++i];
            }
            foreach (string required in new[] { "source", "repo", "game", "version", "port", "http-port" })
            {
                if (!values.ContainsKey(required))
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }
            Func<string, string, string> get = (key, fallback) => values.ContainsKey(key) ? values[key] : fallback;

            var options = new PublishOptions
            {
                PartSize = long.Parse(get("part-size", "0")),
                CdnCache = values.ContainsKey("cdn-cache"),
                NoCompress = values.ContainsKey("no-compress"),
            };
            var settings = new ServerSettings
            {
                Host = get("host", "127.0.0.1"),
                RepositoryRoot = values["repo"],
                ReleaseVersion = int.Parse(values["version"]),
                FullDownloadVersion = get("full-version", ""),
                FullDownloadUrl = get("full-url", ""),
                // A real update server announces in its language answer how it published the repository.
                LanguageArgument = get("language", "") + (options.CdnCache || options.NoCompress ? "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" : "")
                    + (options.CdnCache ? "<cdn_cache mode=\"1\"/>" : "") + (options.NoCompress ? "<no_diff_no_compress use=\"on\"/>" : ""),
                LaunchArgument = get("launch", ""),
                Rate = int.Parse(get("rate", "0")),
            };
            settings.ReleaseHash = Repository.Publish(values["source"], settings.RepositoryRoot, values["game"], settings.ReleaseVersion, options);
            Console.WriteLine("published version " + settings.ReleaseVersion + " hash " + settings.ReleaseHash);
            if (values.ContainsKey("forward-source"))
            {
                settings.ForwardVersion = int.Parse(values["forward-version"]);
                settings.ForwardHash = Repository.Publish(values["forward-source"], settings.RepositoryRoot, values["game"], settings.ForwardVersion, options);
                Console.WriteLine("published forward version " + settings.ForwardVersion + " hash " + settings.ForwardHash);
            }

            var server = new StandInServer(settings);
            server.Start(int.Parse(values["port"]), int.Parse(values["http-port"]));
            Console.WriteLine("update server on " + settings.Host + ":" + server.TcpPort + ", repository and update log on http://" + settings.Host + ":" + server.HttpPort + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
