// Stand-in for the game-data web API: serves the routes of GameplayApi.cs from a data folder.
//   games.json                                  master JSON (list of GameDataModel)
//   versions.json                               {"DetectionData", "Detector", "Core", "IGTManager", "Wrappers": {titleId: n}, "IGTLibs": {titleId: n}}
//   profiles/{platformId}.json                  [{"TitleId", "ProfileId", "Version"}]
//   profiles/{platformId}/{titleId}/{profileId}/  a profile's files, served zipped as Settings.zip
//   igt/{platformId}.json                       IGT modules of the platform
//   detector/, igtmanager/, wrappers/{titleId}/, igtlibs/{titleId}/   folders served zipped
// An unknown id or a missing file answers 204 No Content.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GameplayApi
{
    public class GameplayApiServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataDir;

        public GameplayApiServer(string url, string dataDir)
        {
            _listener.Prefixes.Add(url.TrimEnd('/') + "/");
            _dataDir = dataDir;
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    byte[] body = Answer(context.Request.Url.AbsolutePath.Trim('/').ToLowerInvariant().Split('/'));
                    context.Response.StatusCode = body == null ? 204 : 200;
                    if (body != null)
                    {
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }

                context.Response.Close();
            }
        }

        /// <summary>
        /// Answers a route (path segments after "api"), null for No Content
        /// </summary>
        private byte[] Answer(string[] path)
        {
            if (path.Length > 0 && path[0] == "api")
            {
                path = path.Skip(1).ToArray();
            }

            string route = string.Join("/", path.Take(2));
            string[] ids = path.Skip(2).ToArray();
            switch (route)
            {
                case "telvirix/getdetectiongames":
                    if (ids.Length == 0)
                    {
                        return ReadData("games.json");
                    }
                    var game = Json("games.json")?.AsArray().FirstOrDefault(g => (int)g["TitleId"] == int.Parse(ids[0]));
                    return Text(game?.ToJsonString());
                case "telvirix/getdetectiondataversion":
                    return Version("Value", "DetectionData");
                case "telvirix/getdetectorversion":
                    return Version("Value", "Detector");
                case "telvirix/getcoreversion":
                    return Version("Value", "Core");
                case "igt/getigtmanagerversion":
                    return Version("Value", "IGTManager");
                case "telvirix/getwrapperversion":
                    return Version("Version", "Wrappers", ids[0]);
                case "igt/getigtversion":
                    return Version("Version", "IGTLibs", ids[0]);
                case "telvirix/getgamesprofiles":
                    var profiles = Json(Path.Combine("profiles", ids[0] + ".json"))?.AsArray()
                        .Where(p => ids.Length < 2 || (int)p["TitleId"] == int.Parse(ids[1])).ToList();
                    return profiles == null || profiles.Count == 0 ? null : Text(new JsonArray(profiles.Select(p => p.DeepClone()).ToArray()).ToJsonString());
                case "igt/igtsupported":
                    return ReadData(Path.Combine("igt", ids[0] + ".json"));
                case "telvirix/downloaddetector":
                    return ZipFolder("detector");
                case "igt/downloadigmmanager":
                    return ZipFolder("igtmanager");
                case "telvirix/downloadwrapper":
                    return ZipFolder(Path.Combine("wrappers", ids[0]));
                case "igt/downloadigt":
                    return ZipFolder(Path.Combine("igtlibs", ids[0]));
                case "telvirix/downloadgameprofiles":
                    var settings = ZipFolder(Path.Combine("profiles", ids[0], ids[1], ids[2]));
                    return settings == null ? null : Zip(archive => Add(archive, "Settings.zip", settings));
                default:
                    return null;
            }
        }

        private string DataPath(string relativePath)
        {
            // Folder names of the data are matched whatever their case in the request
            string path = _dataDir;
            foreach (string part in relativePath.Split(Path.DirectorySeparatorChar))
            {
                path = Directory.Exists(path)
                    ? Directory.EnumerateFileSystemEntries(path).FirstOrDefault(e => Path.GetFileName(e).Equals(part, StringComparison.OrdinalIgnoreCase)) ?? Path.Combine(path, part)
                    : Path.Combine(path, part);
            }

            return path;
        }

        private byte[] ReadData(string relativePath)
        {
            string path = DataPath(relativePath);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        private JsonNode Json(string relativePath)
        {
            byte[] data = ReadData(relativePath);
            return data == null ? null : JsonNode.Parse(data);
        }

        private byte[] Version(string name, string key, string titleId = null)
        {
            JsonNode version = Json("versions.json")?[key];
            if (titleId != null)
            {
                version = version?[titleId];
            }

            return version == null ? null : Text(new JsonObject { [name] = (int)version }.ToJsonString());
        }

        private static byte[] Text(string text) => text == null ? null : Encoding.UTF8.GetBytes(text);

        private byte[] ZipFolder(string relativePath)
        {
            string folder = DataPath(relativePath);
            if (!Directory.Exists(folder) || !Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any())
            {
                return null;
            }

            return Zip(archive =>
            {
                foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    Add(archive, Path.GetRelativePath(folder, file).Replace('\\', '/'), File.ReadAllBytes(file));
                }
            });
        }

        private static byte[] Zip(Action<ZipArchive> fill)
        {
            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    fill(archive);
                }

                return stream.ToArray();
            }
        }

        private static void Add(ZipArchive archive, string name, byte[] content)
        {
            using (var entry = archive.CreateEntry(name).Open())
            {
                entry.Write(content, 0, content.Length);
            }
        }
    }
}
