using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LiveSplit.Analytics.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void The_example_replays_the_sample_splits_and_uploads_them()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string samples = Path.GetFullPath(Path.Combine(folder, "../../../../../example"));
            using (var server = new Listener())
            {
                var start = new ProcessStartInfo("mono",
                    $"\"{Path.Combine(folder, "LiveSplit.Analytics.Example.exe")}\" \"{samples}/sample.lss\" \"{samples}/sample.lsl\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (var example = Process.Start(start))
                {
                    string output = example.StandardOutput.ReadToEnd();
                    example.WaitForExit();
                    Assert.Equal(0, example.ExitCode);
                    Assert.Contains("LSS Auto-Upload", output);
                }

                var request = server.Next();
                Assert.Equal("sample-key", request.ApiKey);
                var payload = JObject.Parse(request.Body);
                Assert.Equal("Sample Game", (string)payload["gameName"]);
                Assert.Equal("reset", (string)payload["runStatus"]);
                Assert.Equal(107, (double)payload["currentAttemptTimeSeconds"]);
                Assert.Equal(3, (int)payload["timePrecision"]);
                Assert.Equal("2:58.310", (string)payload["previousBest"]);
                Assert.Equal(3, ((JArray)payload["segments"]).Count);
            }
        }
    }
}
