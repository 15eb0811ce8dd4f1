// A plain stand-in for the game's server, which is not rebuilt here. It answers on this machine
// what the launcher asks: over HTTP at the string pool's address (the launcher info, the tips,
// the login, the game's file lists and files, the cache, a blank image for the art) and the status
// query over UDP. The names of the launcher's API come from the launcher's own StringPool; the
// data lies in data/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using DRADETEC;

namespace GameServer
{
    public class Server : IDisposable
    {
        private const string DeniedStatus = "denied";

        private readonly string dataFolder;
        private readonly HttpListener http = new HttpListener();
        private readonly UdpClient udp;
        /// <summary>
        /// The players that logged in since the stand-in started: the status query counts them.
        /// </summary>
        private readonly HashSet<string> loggedIn = new HashSet<string>();
        /// <summary>
        /// The hardware id that each player sent last.
        /// </summary>
        private readonly Dictionary<string, string> hardwareIds = new Dictionary<string, string>();
        private bool disposed;

        public Server(string dataFolder)
        {
            this.dataFolder = dataFolder;
            http.Prefixes.Add(new Uri(StringPool.GetString42()).GetLeftPart(UriPartial.Authority) + "/");
            http.Start();
            udp = new UdpClient(new IPEndPoint(IPAddress.Parse(StringPool.GetString43()), int.Parse(StringPool.GetString44())));
            _ = ServeHttpAsync();
            _ = ServeStatusAsync();
        }

        public static void Main(string[] args)
        {
            using (new Server(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data")))
            {
                Console.WriteLine("Serving HTTP at " + StringPool.GetString42() + " and the status query at udp://" + StringPool.GetString43() + StringPool.GetString48() + StringPool.GetString44() + "; Ctrl+C stops.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private async Task ServeHttpAsync()
        {
            while (!disposed)
            {
                HttpListenerContext context;
                try
                {
                    context = await http.GetContextAsync();
                }
                catch (Exception) when (disposed)
                {
                    return;
                }

                try
                {
                    byte[] body = Answer(context.Request, context.Response);
                    if (body == null)
                    {
                        context.Response.StatusCode = 404;
                    }
                    else
                    {
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(context.Request.Url + ": " + e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// Returns the body for the request, or null where nothing is served at its address.
        /// </summary>
        private byte[] Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            string gameFolder = Path.Combine(dataFolder, "game");
            string cacheFolder = Path.Combine(dataFolder, "cache");

            if (request.HttpMethod == "POST" && path == PathOf(StringPool.GetString42()))
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    return Encoding.UTF8.GetBytes(CallApi(JsonNode.Parse(reader.ReadToEnd()).AsObject()));
                }
            }
            if (path == PathOf(StringPool.GetString42() + StringPool.GetString2()))
            {
                return File.ReadAllBytes(Path.Combine(dataFolder, "launcher_info.json"));
            }
            if (path == PathOf(StringPool.GetString42() + StringPool.GetString227()))
            {
                var items = RelativeFiles(cacheFolder).Select(name => new CacheHashItem { FileName = name, Hash = Md5Of(Path.Combine(cacheFolder, name)) });
                return JsonSerializer.SerializeToUtf8Bytes(items);
            }
            if (path == PathOf(StringPool.GetString56() + StringPool.GetString143()))
            {
                return Lines(Relative(gameFolder, Directory.GetDirectories(gameFolder, "*", SearchOption.AllDirectories)));
            }
            if (path == PathOf(StringPool.GetString56() + StringPool.GetString205()))
            {
                return Lines(RelativeFiles(gameFolder));
            }
            if (path == PathOf(StringPool.GetString56() + StringPool.GetString206()))
            {
                return Lines(RelativeFiles(gameFolder).Select(name => Md5Of(Path.Combine(gameFolder, name))));
            }
            if (path.StartsWith(PathOf(StringPool.GetString225())))
            {
                return FileIn(gameFolder, path.Substring(PathOf(StringPool.GetString225()).Length));
            }
            if (path.StartsWith(PathOf(StringPool.GetString45())))
            {
                return FileIn(cacheFolder, path.Substring(PathOf(StringPool.GetString45()).Length));
            }
            if (request.HttpMethod == "GET" && IsImage(path))
            {
                response.ContentType = "image/png";
                return File.ReadAllBytes(Path.Combine(dataFolder, "blank.png"));
            }
            return null;
        }

        /// <summary>
        /// The art is not in the sources, so one blank image answers for all of it: the status
        /// badges, every image under GetString171 and the news images that launcher_info.json names.
        /// </summary>
        private bool IsImage(string path)
        {
            var info = JsonSerializer.Deserialize<launcher_info>(File.ReadAllText(Path.Combine(dataFolder, "launcher_info.json")));
            var images = new[] { StringPool.GetString104(), StringPool.GetString105(), StringPool.GetString106(), info.MainBlock, info.SecondBlock, info.SecondBlock2 };
            return path.StartsWith(PathOf(StringPool.GetString171())) || images.Any(image => PathOf(image) == path);
        }

        /// <summary>
        /// The POST requests name their method under the key GetString175, as ApiClient sends them.
        /// </summary>
        private string CallApi(JsonObject data)
        {
            string method = (string)data[StringPool.GetString175()];

            if (method == StringPool.GetString198())
            {
                return string.Join("<", File.ReadAllLines(Path.Combine(dataFolder, "tips.txt")).Where(line => line.Length > 0));
            }
            if (method == "Authenticator")
            {
                return new JsonObject { ["password"] = LoginValue((string)data["password"]) }.ToJsonString();
            }
            if (method == StringPool.GetString183())
            {
                string name = (string)data[StringPool.GetString181()];
                bool known = Players().Any(player => player.Name == name && player.Password == (string)data[StringPool.GetString63()]);
                if (known)
                {
                    lock (loggedIn)
                    {
                        loggedIn.Add(name);
                    }
                }
                return new JsonObject { ["status"] = known ? StringPool.GetString185() : DeniedStatus }.ToJsonString();
            }
            if (method == StringPool.GetString220())
            {
                string name = (string)data[StringPool.GetString218()];
                if (!Players().Any(player => player.Name == name))
                {
                    return new JsonObject { ["status"] = DeniedStatus }.ToJsonString();
                }
                lock (hardwareIds)
                {
                    hardwareIds[name] = (string)data[StringPool.GetString219()];
                    return new JsonObject { [StringPool.GetString184()] = hardwareIds[name] }.ToJsonString();
                }
            }
            throw new InvalidOperationException("Unknown method " + method);
        }

        /// <summary>
        /// The value that a player logs in with: the SHA-256 of the typed password in lowercase hex,
        /// as players.json keeps it.
        /// </summary>
        private static string LoginValue(string password)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? "")));
        }

        private async Task ServeStatusAsync()
        {
            while (!disposed)
            {
                UdpReceiveResult received;
                try
                {
                    received = await udp.ReceiveAsync();
                }
                catch (Exception) when (disposed)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }

                // The query is "SAMP", the server's address and port (10 bytes), then its type.
                byte[] query = received.Buffer;
                if (query.Length >= 11 && query[10] == 'i')
                {
                    await udp.SendAsync(StatusReply(query), received.RemoteEndPoint);
                }
            }
        }

        /// <summary>
        /// The query's 11 bytes, then the fields in the order that UdpStatusQuery.ReceiveStatus
        /// reads them.
        /// </summary>
        private byte[] StatusReply(byte[] query)
        {
            var status = JsonSerializer.Deserialize<ServerStatus>(File.ReadAllText(Path.Combine(dataFolder, "status.json")));
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(query, 0, 11);
                    writer.Write(status.Password);
                    lock (loggedIn)
                    {
                        writer.Write((short)loggedIn.Count);
                    }
                    writer.Write(status.MaxPlayers);
                    foreach (string text in new[] { status.HostName, status.GameMode, status.Language })
                    {
                        writer.Write(text.Length);
                        writer.Write(text.ToCharArray());
                    }
                }
                return stream.ToArray();
            }
        }

        private List<Player> Players()
        {
            return JsonSerializer.Deserialize<List<Player>>(File.ReadAllText(Path.Combine(dataFolder, "players.json")));
        }

        private static string PathOf(string url)
        {
            return new Uri(url).AbsolutePath;
        }

        private static List<string> RelativeFiles(string folder)
        {
            return Relative(folder, Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
        }

        /// <summary>
        /// The paths under folder, relative to it with "/", in one fixed order.
        /// </summary>
        private static List<string> Relative(string folder, IEnumerable<string> paths)
        {
            return paths.Select(path => Path.GetRelativePath(folder, path).Replace(Path.DirectorySeparatorChar, '/')).OrderBy(name => name, StringComparer.Ordinal).ToList();
        }

        private static byte[] FileIn(string folder, string escapedName)
        {
            string file = Path.Combine(folder, Uri.UnescapeDataString(escapedName));
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        private static string Md5Of(string file)
        {
            return Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(file)));
        }

        private static byte[] Lines(IEnumerable<string> lines)
        {
            return Encoding.UTF8.GetBytes(string.Join("\n", lines));
        }

        public void Dispose()
        {
            disposed = true;
            http.Close();
            udp.Dispose();
        }
    }

    public class Player
    {
        public string Name { get; set; }
        public string Password { get; set; }
    }

    public class ServerStatus
    {
        public byte Password { get; set; }
        public short MaxPlayers { get; set; }
        public string HostName { get; set; }
        public string GameMode { get; set; }
        public string Language { get; set; }
    }
}
