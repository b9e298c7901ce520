/*
 * Runs the built example as a separate mono process against the sample splits and layout, while a
 * Listener in the test process plays the upload server. Splits writes regex-edited copies of the
 * sample to temporary files, and Start launches the example on a splits file. The theory checks
 * the exit code, the console output and the posted JSON. The fact checks that the example refuses
 * splits without attempts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LiveSplit.Analytics.Tests
{
    public class ExampleTests
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Five levels up from the test output folder is where the example folder with sample.lss
        /// and sample.lsl is expected.
        /// </summary>
        private static readonly string Samples = Path.GetFullPath(Path.Combine(Folder, "../../../../../example"));

        // The sample splits, changed by the given replacement, in a file of their own.
        private static string Splits(string pattern, string replacement)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lss");
            // Singleline lets "." match newlines, so one pattern can span the whole multi-line
            // AttemptHistory element.
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(Path.Combine(Samples, "sample.lss")), pattern, replacement,
                RegexOptions.Singleline));
            return path;
        }

        /// <summary>
        /// Paths are quoted so folders containing spaces stay single arguments. Output is
        /// redirected so the tests can read it.
        /// </summary>
        private static Process Start(string splits) => Process.Start(new ProcessStartInfo("mono",
            $"\"{Path.Combine(Folder, "LiveSplit.Analytics.Example.exe")}\" \"{splits}\" \"{Samples}/sample.lsl\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });

        [Theory]
        [InlineData(false, 107)]
        [InlineData(true, 0)] // attempts without dates, as older splits files write them: the live time is unknown
        public void The_example_replays_the_sample_splits_and_uploads_them(bool withoutDates, double attemptSeconds)
        {
            // Deletes each started and ended attribute together with its leading space, so every
            // attempt loses both dates.
            string splits = withoutDates ? Splits(" (started|ended)=\"[^\"]*\"", "") : Path.Combine(Samples, "sample.lss");
            // The Listener must exist before Start, because the child process inherits the
            // environment variables that point the component at it.
            using (var server = new Listener())
            {
                using (var example = Start(splits))
                {
                    // Reading all output before WaitForExit keeps the child from blocking on a
                    // full pipe.
                    string output = example.StandardOutput.ReadToEnd();
                    example.WaitForExit();
                    Assert.Equal(0, example.ExitCode);
                    Assert.Contains("LSS Auto-Upload", output);
                }

                // Next also waits for "Upload successful!" in the shared log, which the child
                // process writes.
                var request = server.Next();
                Assert.Equal("sample-key", request.ApiKey);
                var payload = JObject.Parse(request.Body);
                Assert.Equal("Sample Game", (string)payload["gameName"]);
                Assert.Equal("reset", (string)payload["runStatus"]);
                Assert.Equal(attemptSeconds, (double)payload["currentAttemptTimeSeconds"]);
                Assert.Equal(3, (int)payload["timePrecision"]);
                Assert.Equal("2:58.310", (string)payload["previousBest"]);
                Assert.Equal(3, ((JArray)payload["segments"]).Count);
            }
        }

        [Fact]
        public void The_example_refuses_splits_without_attempts()
        {
            // Replaces the whole history with an empty element, which makes Main exit with 1
            // before any replay.
            using (var example = Start(Splits("<AttemptHistory>.*</AttemptHistory>", "<AttemptHistory />")))
            {
                string error = example.StandardError.ReadToEnd();
                example.WaitForExit();
                Assert.Equal(1, example.ExitCode);
                Assert.Contains("has no attempt to replay", error);
            }
        }
    }
}
