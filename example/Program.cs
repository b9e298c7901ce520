// Plays LiveSplit's part for the LSS Auto-Upload component, which LiveSplit would load:
// loads the component's DLL, feeds it a splits file and a layout, and raises the timer's events.
// Usage: LiveSplit.Analytics.Example.exe SPLITS.lss LAYOUT.lsl [GameTime] [--settings]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using LiveSplit.Model;
using LiveSplit.UI;
using LiveSplit.UI.Components;
using UpdateManager;

namespace LiveSplit.Analytics.Example
{
    public static class Program
    {
        /// <summary>
        /// Exit codes: 2 for too few arguments, 1 when the layout has no component settings or the
        /// splits have no attempt, and 0 after the replay. The flags are matched as whole arguments
        /// anywhere in the list, so "GameTime" or "--settings" counts only when written exactly
        /// that way.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: LiveSplit.Analytics.Example.exe SPLITS.lss LAYOUT.lsl [GameTime] [--settings]");
                return 2;
            }

            // 1. Load the component as LiveSplit does: through its assembly's ComponentFactory attribute.
            string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            var assembly = Assembly.LoadFrom(Path.Combine(folder, "LiveSplit.Analytics.dll"));
            // The factory type is found only through the assembly attribute, so the DLL must carry
            // ComponentFactoryAttribute; nothing here searches the assembly's types.
            var factoryType = assembly.GetCustomAttribute<ComponentFactoryAttribute>().ComponentFactoryClassType;
            var factory = (IComponentFactory)Activator.CreateInstance(factoryType);
            // The same factory object must also implement IUpdateable, or this cast throws
            // InvalidCastException.
            var update = (IUpdateable)factory;
            Console.WriteLine($"{factory.ComponentName}: {factory.Description}");
            Console.WriteLine($"Category: {factory.Category}; update {update.UpdateName} {update.Version} from {update.XMLURL}");

            // 2. The splits.
            var state = new LiveSplitState
            {
                Run = ReadRun(args[0]),
                CurrentTimingMethod = args.Contains("GameTime") ? TimingMethod.GameTime : TimingMethod.RealTime
            };

            // 3. The layout: the component's settings, and the timer that Auto precision looks for.
            var layout = new XmlDocument();
            layout.Load(args[1]);
            XmlElement settings = null;
            // Every component entry is visited. A second LiveSplit.Analytics.dll entry replaces
            // the settings found earlier, while each LiveSplit.Timer.dll entry adds its own timer
            // to the state's layout.
            foreach (XmlElement entry in layout.SelectNodes("/Layout/Components/Component"))
            {
                string path = entry["Path"]?.InnerText;
                if (path == "LiveSplit.Analytics.dll")
                {
                    settings = entry["Settings"];
                }
                else if (path == "LiveSplit.Timer.dll")
                {
                    var timer = new LiveSplit.UI.Components.Timer();
                    // Accuracy stays null when the entry has no Settings element or no Accuracy
                    // child.
                    timer.Settings.Accuracy = entry["Settings"]?["Accuracy"]?.InnerText;
                    state.Layout.Components.Add(timer);
                }
            }
            if (settings == null)
            {
                Console.Error.WriteLine($"{args[1]} has no LiveSplit.Analytics.dll component with Settings");
                return 1;
            }
            // The component is created first and configured second, the same order Host.Load uses.
            // The state it receives already holds the run and the layout's timers.
            var component = factory.Create(state);
            component.SetSettings(settings);

            // 4. The layout settings dialog; what was set there goes back into the layout file.
            if (args.Contains("--settings"))
            {
                using (var dialog = new Form { Text = "Layout Settings", AutoSize = true })
                {
                    dialog.Controls.Add(component.GetSettingsControl(LayoutMode.Vertical));
                    dialog.ShowDialog();
                }
                // GetSettings is given the layout document itself because ReplaceChild accepts
                // only a node created by that document. The old element is swapped in place, so
                // the other components and their order are unchanged.
                settings.ParentNode.ReplaceChild(component.GetSettings(layout), settings);
                layout.Save(args[1]);
                Console.WriteLine($"Settings written to {args[1]}");
            }

            // 5. Replay the last attempt as the timer reports it, then reset.
            if (state.Run.AttemptHistory.Count == 0)
            {
                Console.Error.WriteLine($"{args[0]} has no attempt to replay");
                return 1;
            }
            var attempt = state.Run.AttemptHistory.Last();
            // An attempt counts as finished when it has either a real time or a game time. A reset
            // attempt has neither.
            bool finished = attempt.Time.RealTime.HasValue || attempt.Time.GameTime.HasValue;
            // Older splits files write attempts without dates: then the live time is unknown.
            TimeSpan? live = attempt.Ended?.Time - attempt.Started?.Time;
            Console.WriteLine($"Replaying attempt #{attempt.Index} ({(finished ? "finished" : "reset while running")})");
            // A finished attempt replays its recorded time. Otherwise the live span goes into both
            // real and game time: an attempt started at 10:00:00 and ended at 10:01:47 gives 107
            // seconds, and without both dates both fields are null.
            Replay(component, state, finished ? attempt.Time : new Time(live, live), finished);

            // Pool threads do not keep the process alive, so returning from Main without this wait
            // could end an upload started by the reset.
            WaitForBackgroundWork();
            component.Dispose();
            Console.WriteLine("Log: " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LiveSplit", "lss_auto_upload.log"));
            return 0;
        }

        // Start, run until the live time, finish or not, then reset, as LiveSplit's timer reports it.
        public static void Replay(IComponent component, LiveSplitState state, Time live, bool finished)
        {
            // OnStart fires while the phase is still what the state held before, which is
            // NotRunning for a new state.
            state.CallStart();
            state.CurrentPhase = TimerPhase.Running;
            state.CurrentTime = live;
            // This single Update is the only point where the component sees the state as Running
            // with the live time. It passes no invalidator and zero sizes.
            component.Update(null, state, 0, 0, LayoutMode.Vertical);
            // The state is cleared before OnReset, so handlers see NotRunning and a zero time.
            // Whether the run ended reaches them only through the previous-phase argument, Ended
            // or Running.
            state.CurrentPhase = TimerPhase.NotRunning;
            state.CurrentTime = new Time(TimeSpan.Zero, TimeSpan.Zero);
            state.CallReset(finished ? TimerPhase.Ended : TimerPhase.Running);
        }

        // The component uploads on a thread-pool task: wait until it has begun (if it has not already ended) and ended.
        private static void WaitForBackgroundWork()
        {
            // Counts worker threads in use as the pool's maximum minus those still available;
            // completion-port threads are not counted. With a maximum of 32767 and 32766
            // available, one thread is busy.
            int Busy()
            {
                ThreadPool.GetMaxThreads(out int max, out _);
                ThreadPool.GetAvailableThreads(out int available, out _);
                return max - available;
            }
            // First waits up to 20 × 50 ms = 1 s for work to appear. If the task has already
            // ended, that whole second passes and the next loop exits at once. The next loop then
            // polls until no worker thread is busy, from any source.
            for (int i = 0; i < 20 && Busy() == 0; i++) Thread.Sleep(50);
            while (Busy() > 0) Thread.Sleep(50);
        }

        // LiveSplit's .lss splits file.
        private static Run ReadRun(string path)
        {
            var document = new XmlDocument();
            document.Load(path);
            var root = document.DocumentElement;
            var run = new Run
            {
                GameName = root["GameName"]?.InnerText,
                CategoryName = root["CategoryName"]?.InnerText,
                AttemptCount = int.Parse(root["AttemptCount"]?.InnerText ?? "0")
            };
            foreach (XmlElement attempt in root.SelectNodes("AttemptHistory/Attempt"))
            {
                // A missing id attribute gives an empty string, which int.Parse rejects. Missing
                // started or ended attributes give empty strings, which ReadDate turns into null.
                run.AttemptHistory.Add(new Attempt(int.Parse(attempt.GetAttribute("id")), ReadTime(attempt),
                    ReadDate(attempt.GetAttribute("started")), ReadDate(attempt.GetAttribute("ended"))));
            }
            foreach (XmlElement element in root.SelectNodes("Segments/Segment"))
            {
                // Only the split time named Personal Best is read. When there is none,
                // SelectSingleNode gives null and ReadTime returns a Time with both fields null.
                var segment = new Segment(element["Name"]?.InnerText)
                {
                    BestSegmentTime = ReadTime(element["BestSegmentTime"]),
                    PersonalBestSplitTime = ReadTime((XmlElement)element.SelectSingleNode("SplitTimes/SplitTime[@name='Personal Best']"))
                };
                foreach (XmlElement time in element.SelectNodes("SegmentHistory/Time"))
                {
                    // The key is the Time element's id, which is the attempt index. A repeated id
                    // overwrites the earlier entry instead of throwing.
                    segment.SegmentHistory[int.Parse(time.GetAttribute("id"))] = ReadTime(time);
                }
                run.Add(segment);
            }
            return run;
        }

        private static Time ReadTime(XmlElement element)
        {
            // A null element or a missing child gives null. A present child must parse as a
            // TimeSpan in the invariant culture, or Parse throws; for example, "00:01:30.5000000"
            // gives 90.5 seconds.
            TimeSpan? Read(string name) => element?[name] == null
                ? (TimeSpan?)null : TimeSpan.Parse(element[name].InnerText, CultureInfo.InvariantCulture);
            return new Time(Read("RealTime"), Read("GameTime"));
        }

        // Attempt dates are written in UTC.
        private static AtomicDateTime? ReadDate(string text) => string.IsNullOrEmpty(text) ? (AtomicDateTime?)null
            : new AtomicDateTime(DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));
    }
}
