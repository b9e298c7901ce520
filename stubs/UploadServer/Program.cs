// Stand-in for the upload server (upload_component.php) and its relay (resend/in.php, which hands the
// same request on), which can't be reached here. It serves both paths on 127.0.0.1, accepts the API keys
// given at its start, and stores each upload as a JSON file.
// Usage: UploadServer.exe PORT FOLDER KEY [KEY ...]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UploadServer
{
    internal static class Program
    {
        private static readonly string[] Paths = { "/upload_component.php", "/resend/in.php" };

        private static int Main(string[] args)
        {
            if (args.Length < 3 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: UploadServer.exe PORT FOLDER KEY [KEY ...]");
                return 2;
            }
            string folder = args[1];
            var keys = args.Skip(2).ToList();
            Directory.CreateDirectory(folder);

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Listening on http://127.0.0.1:{port}/ (POST {string.Join(", ", Paths)}), storing into {folder}");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                string path = request.Url.AbsolutePath;
                string key = request.Headers["X-API-Key"];
                if (request.HttpMethod != "POST" || !Paths.Contains(path))
                {
                    Answer(context, 404, new { success = false, error = "Not found" });
                    continue;
                }
                if (key == null || !keys.Contains(key))
                {
                    Console.WriteLine($"{path} rejected key '{key}'");
                    Answer(context, 401, new { success = false, error = "Invalid or missing API key" });
                    continue;
                }

                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                JObject upload;
                try
                {
                    upload = JObject.Parse(body);
                }
                catch (JsonException ex)
                {
                    Answer(context, 400, new { success = false, error = "Invalid JSON: " + ex.Message });
                    continue;
                }

                string file = Path.Combine(folder, $"upload-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
                File.WriteAllText(file, upload.ToString());
                var received = new
                {
                    success = true,
                    game = (string)upload["gameName"],
                    category = (string)upload["category"],
                    runStatus = (string)upload["runStatus"],
                    segments = (upload["segments"] as JArray)?.Count ?? 0,
                    attempts = (upload["attempts"] as JArray)?.Count ?? 0
                };
                Console.WriteLine($"{path} key={key} game={received.game} category={received.category} " +
                    $"runStatus={received.runStatus} segments={received.segments} attempts={received.attempts} -> {file}");
                Answer(context, 200, received);
            }
        }

        private static void Answer(HttpListenerContext context, int status, object json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
