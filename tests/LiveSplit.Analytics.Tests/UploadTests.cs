/*
 * Drives the component through a whole attempt against a Listener and inspects what it posted or
 * logged. TodaysRun builds a run with four attempts dated today, the last one shaped by the test's
 * arguments. Upload loads the component, plays the reset and returns the posted JSON. Each test
 * varies the settings, the layout's timer or the run to check the endpoint, the cases that skip
 * the upload, the failure log and the payload fields.
 */
using System;
using System.IO;
using System.Linq;
using LiveSplit.Model;
using LiveSplit.UI.Components;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LiveSplit.Analytics.Tests
{
    public class UploadTests
    {
        // Segments "A", "A", unnamed, "B"; today: #1 finished in 100 s, #2 stopped after the second segment,
        // #3 finished in 90 s; #4 is the run being reset.
        private static LiveSplitState TodaysRun(double? lastTime, int lastSplits)
        {
            var state = new LiveSplitState();
            var run = state.Run;
            run.GameName = "Game";
            run.CategoryName = "Any%";
            foreach (var name in new[] { "A", "A", "", "B" })
            {
                // Segment names include a duplicate and an empty name, which the payload test
                // expects as "A (1)", "A (2)" and "Segment 3". Every best segment is 20 s.
                run.Add(new Segment(name) { BestSegmentTime = new Time(TimeSpan.FromSeconds(20)) });
            }
            void Attempt(int index, double? seconds, int splits)
            {
                // Attempt n starts n × 300 s after midnight today, so all four starts fall within
                // the same day. That is why todayAttempts is expected to be 4.
                var started = DateTime.Today.AddSeconds(index * 300);
                // The one-argument Time sets only real time. An attempt without seconds has
                // neither time, which marks it as not finished.
                var time = seconds.HasValue ? new Time(TimeSpan.FromSeconds(seconds.Value)) : default(Time);
                run.AttemptHistory.Add(new Attempt(index, time, new AtomicDateTime(started),
                    new AtomicDateTime(started.AddSeconds(seconds ?? 60))));
                for (int i = 0; i < splits; i++)
                {
                    // The attempt splits its first `splits` segments at 22 s, 23 s, and so on.
                    // Attempt 2 therefore has history on both "A" segments only.
                    run[i].SegmentHistory[index] = new Time(TimeSpan.FromSeconds(22 + i));
                }
            }
            Attempt(1, 100, 4);
            Attempt(2, null, 2);
            Attempt(3, 90, 4);
            Attempt(4, lastTime, lastSplits);
            run.AttemptCount = 4;
            return state;
        }

        private static JObject Upload(LiveSplitState state, double live, bool finished, int precision = -1)
        {
            // The nested usings dispose the component before the Listener.
            using (var server = new Listener())
            using (var component = Host.Load(state, Host.Settings(precision: precision)))
            {
                Host.Play(component, state, TimeSpan.FromSeconds(live), finished);
                return JObject.Parse(server.Next().Body);
            }
        }

        [Theory]
        [InlineData(false, "/upload_component.php")]
        [InlineData(true, "/resend/in.php")]
        public void Reset_posts_the_analysis_as_json_with_the_key(bool proxy, string path)
        {
            var state = TodaysRun(95, 4);
            using (var server = new Listener())
            using (var component = Host.Load(state, Host.Settings("key-1", proxy: proxy)))
            {
                Host.Play(component, state, TimeSpan.FromSeconds(95), true);
                var request = server.Next();
                Assert.Equal(path, request.Path);
                Assert.Equal("key-1", request.ApiKey);
                Assert.Equal("application/json", request.ContentType);
                Assert.Equal("Game", (string)JObject.Parse(request.Body)["gameName"]);
            }
        }

        [Theory]
        [InlineData("", true, "No API Key configured")]
        [InlineData("key-1", false, "Auto-upload disabled")]
        public void No_upload_without_a_key_or_with_auto_upload_off(string key, bool autoUpload, string logged)
        {
            var state = TodaysRun(95, 4);
            using (var server = new Listener())
            using (var component = Host.Load(state, Host.Settings(key, autoUpload)))
            {
                Host.Play(component, state, TimeSpan.FromSeconds(95), true);
                // The reason is logged, but no request may arrive within 500 ms.
                Host.WaitForLog(logged);
                Assert.False(server.Requests.TryTake(out _, 500));
            }
        }

        [Fact]
        public void A_second_reset_before_the_next_start_uploads_nothing()
        {
            var state = TodaysRun(95, 4);
            using (var server = new Listener())
            using (var component = Host.Load(state, Host.Settings()))
            {
                Host.Play(component, state, TimeSpan.FromSeconds(95), true);
                server.Next();
                // A second reset with no CallStart since the upload must be logged and skipped.
                state.CallReset(TimerPhase.NotRunning);
                Host.WaitForLog("Already uploaded, skipping");
                Assert.False(server.Requests.TryTake(out _, 500));
            }
        }

        [Fact]
        public void A_rejected_upload_logs_the_server_response()
        {
            var state = TodaysRun(95, 4);
            using (new Listener(401, "{\"error\":\"Invalid API key\"}"))
            using (var component = Host.Load(state, Host.Settings()))
            {
                Host.Play(component, state, TimeSpan.FromSeconds(95), true);
                // The Listener answers 401 with a JSON body, and the component is expected to log
                // that body verbatim.
                Host.WaitForLog("Server response: {\"error\":\"Invalid API key\"}");
            }
        }

        [Theory]
        [InlineData(80.0, 4, true, "new_pb", 80, 3, "A (2)")]
        [InlineData(95.0, 4, true, "finished", 95, 2, "A (2)")]
        [InlineData(null, 1, false, "reset", 50, 2, "A (1),A (2)")]
        public void Payload_follows_the_run(double? lastTime, int lastSplits, bool finished, string status,
            double attemptSeconds, int pbs, string deaths)
        {
            // Play always passes a live time of 50 s. The expected attempt seconds show that
            // finished attempts report their recorded 80 s or 95 s, while the reset attempt
            // reports the live 50 s.
            var payload = Upload(TodaysRun(lastTime, lastSplits), 50, finished);

            Assert.Equal(status, (string)payload["runStatus"]);
            Assert.Equal(attemptSeconds, (double)payload["currentAttemptTimeSeconds"]);
            // The previous best is attempt 3's 90 s, the lower of the earlier finishes (100 s and
            // 90 s). It stays the same even when the current 80 s beats it.
            Assert.Equal("1:30.00", (string)payload["previousBest"]);
            // The PB history lists attempts 1 and 3 (100 s, then 90 s), plus attempt 4 only when
            // its 80 s improves on them.
            Assert.Equal(pbs, ((JArray)payload["pbHistory"]).Count);
            Assert.Equal(new[] { 1, 3 }, payload["pbHistory"].Take(2).Select(pb => (int)pb["attemptNumber"]));
            // The expected keys are the last segment each unfinished attempt split. Attempt 2 ends
            // after "A (2)", and the reset attempt with one split adds "A (1)".
            Assert.Equal(deaths, string.Join(",", ((JObject)payload["deathPointsToday"]).Properties()
                .Select(p => p.Name).OrderBy(n => n)));
            Assert.Equal(new[] { "A (1)", "A (2)", "Segment 3", "B" },
                payload["segments"].Select(s => (string)s["name"]));
            Assert.Equal(4, (int)payload["averages"]["todayAttempts"]);
        }

        [Theory]
        [InlineData(3, null, 3, "1:20.000")]
        [InlineData(-1, ".2", 1, "1:20.0")]
        [InlineData(-1, null, 2, "1:20.00")]
        public void Time_precision_follows_the_setting_then_the_layouts_timer(int setting, string accuracy,
            int precision, string shown)
        {
            var state = TodaysRun(80, 4);
            if (accuracy != null)
            {
                var timer = new Timer();
                timer.Settings.Accuracy = accuracy;
                state.Layout.Components.Add(timer);
            }
            var payload = Upload(state, 80, true, setting);
            Assert.Equal(precision, (int)payload["timePrecision"]);
            Assert.Equal(shown, (string)payload["currentAttemptTime"]);
        }

        [Fact]
        public void With_logging_off_nothing_is_logged_after_the_session_header()
        {
            var state = TodaysRun(95, 4);
            using (var server = new Listener())
            using (var component = Host.Load(state, Host.Settings(logging: false)))
            {
                // The log already holds what loading the component wrote. The rest of the test
                // checks that nothing is appended after that.
                string header = Host.ReadLog();
                Host.Play(component, state, TimeSpan.FromSeconds(95), true);
                // With logging off, "Upload successful!" never appears, so the test waits only for
                // the request. The sleep gives the background work time to write anything it
                // would.
                server.Next(logged: false);
                System.Threading.Thread.Sleep(300);
                Assert.Equal(header, Host.ReadLog());
            }
        }
    }
}
