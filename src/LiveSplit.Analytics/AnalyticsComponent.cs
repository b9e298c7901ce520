/*
 * Acts as an invisible LiveSplit layout component that, on each timer reset, builds a statistics
 * summary of the run and POSTs it as JSON to a configured URL. Update copies the live timer values
 * every frame while the run is going, and OnReset moves that copy into the captured fields before
 * clearing it, so the reset attempt's time can be restored later. If an API key is set,
 * auto-upload is on and nothing was uploaded since the last start, OnReset starts UploadRunSync on
 * a background task. UploadRunSync calls AnalyzeData, which resolves the display precision first
 * and then reads the run's attempts and segments. OnStart clears the upload flag and the captured
 * times for the next run, and every step writes to a log file that is recreated each time the
 * component is constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using System.IO;
using LiveSplit.Model;
using LiveSplit.UI;
using LiveSplit.UI.Components;
using Newtonsoft.Json;

namespace LiveSplit.Analytics
{
    /// <summary>
    /// Implements IComponent with zero sizes and empty draw methods, so it takes no room in the
    /// layout and works only through the timer events it subscribes to.
    /// </summary>
    public class AnalyticsComponent : IComponent
    {
        /// <summary>
        /// Timer state given to the constructor: its OnReset and OnStart events are hooked there
        /// and unhooked in Dispose, and its Run is read by AnalyzeData on the upload's background
        /// thread.
        /// </summary>
        private LiveSplitState _state;
        /// <summary>
        /// Supplies ApiKey, ApiUrl, AutoUpload, EnableLogging and TimePrecision, and the same
        /// instance is returned as the settings control, so edits made in that control take effect
        /// on the next reset.
        /// </summary>
        private AnalyticsSettings _settings;
        /// <summary>
        /// Allows one upload per started run: OnReset sets it before starting the upload task and
        /// OnStart clears it, so a second reset with no start in between uploads nothing.
        /// </summary>
        private bool _hasUploaded = false;
        /// <summary>
        /// Assigned in the constructor; if it is still null when LogToFile runs, the append throws
        /// and the exception is swallowed.
        /// </summary>
        private string _logFile;

        // IComponent properties
        public string ComponentName => "LSS Auto-Upload";
        
        /// <summary>
        /// Written only by AnalyzeData before it formats any time; FormatTime turns any value
        /// outside 0..3 into 2.
        /// </summary>
        private int _currentPrecision = 2;  // 0=sec, 1=tenths, 2=hundredths, 3=ms; refreshed per upload

        /// <summary>
        /// Creates the log file before anything else so that any later failure in the constructor
        /// can still be written to it.
        /// </summary>
        public AnalyticsComponent(LiveSplitState state)
        {
            // Any exception is logged and then rethrown, so a failed setup still makes the
            // component fail to load.
            try
            {
                // Setup log file
                string logDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveSplit");
                if (!System.IO.Directory.Exists(logDir))
                {
                    System.IO.Directory.CreateDirectory(logDir);
                }
                
                // The log path is fixed under LocalApplicationData\LiveSplit; the next line
                // truncates the file, so only the current session's log is kept.
                _logFile = System.IO.Path.Combine(logDir, "lss_auto_upload.log");
                // Overwrite previous log on each startup
                System.IO.File.WriteAllText(_logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ===== NEW SESSION STARTED =====\n");
                
                // _settings is still null here, so LogToFile writes these startup lines whatever
                // EnableLogging is set to.
                LogToFile("===== COMPONENT CONSTRUCTOR START =====");
                
                // 1. Disable "Expect: 100-continue" header
                // 2. Enable TLS 1.2 and TLS 1.3 explicitly
                System.Net.ServicePointManager.Expect100Continue = false;
                // ServicePointManager is process-wide, and the |= adds TLS 1.2 and 1.3 to the
                // protocols already enabled without removing any of them.
                System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                LogToFile($"TLS 1.2/1.3 enabled");
                
                // Settings are created before the handlers are attached because OnReset reads
                // _settings as soon as a reset fires.
                _state = state;
                _settings = new AnalyticsSettings();
                
                // OnReset receives the TimerPhase the timer was in at reset, and that phase later
                // decides whether the run counts as finished.
                _state.OnReset += OnReset;
                _state.OnStart += OnStart;
                
                LogToFile("===== COMPONENT INITIALIZED =====");
            }
            catch (Exception ex)
            {
                // The log entry is written first; the bare throw keeps the original stack trace.
                LogToFile($"CONSTRUCTOR FAILED: {ex.Message}\n{ex.StackTrace}");
                throw;
            }
        }
        
        /// <summary>
        /// Swallows every exception so that logging can never break the timer thread or the upload
        /// task, both of which call it.
        /// </summary>
        private void LogToFile(string message)
        {
            try
            {
                // Check settings
                if (_settings != null && !_settings.EnableLogging) return;

                // Each call opens the file, appends one timestamped line and closes it again, so
                // the UI thread and the upload task each write whole lines.
                System.IO.File.AppendAllText(_logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
            }
            catch { }
        }

        // Events
        void OnStart(object sender, EventArgs e)
        {
            // A new run begins, so the upload guard is re-armed and the previous run's reset cache
            // is cleared.
            LogToFile("===== OnStart TRIGGERED =====");
            _hasUploaded = false;
            // Clear reset cache
            _capturedGameTime = null;
            // Clearing the captured times keeps the previous run's reset time from being put into
            // this run's last attempt by AnalyzeData.
            _capturedRealTime = null;
            _lastSeenGameTime = null;
            _lastSeenRealTime = null;
            // Resets to NotRunning so that a stale Ended from an earlier finished run cannot mark
            // this run as finished.
            _lastResetPhase = TimerPhase.NotRunning;
        }

        // Variables for Persistent Cache (Track Running Time to bypass Reset Zeroing)
        private TimeSpan? _lastSeenGameTime = null;
        /// <summary>
        /// Written by Update each frame while the timer runs or is paused, and cleared in OnReset
        /// right after being copied.
        /// </summary>
        private TimeSpan? _lastSeenRealTime = null;
        /// <summary>
        /// Snapshot of the last-seen times taken at reset; AnalyzeData uses it in place of the
        /// reset attempt's missing or zero time and as the fallback for the current attempt time.
        /// </summary>
        private TimeSpan? _capturedGameTime = null;
        private TimeSpan? _capturedRealTime = null;

        // Phase passed with the last reset event (Ended = reset after finishing the run).
        private TimerPhase _lastResetPhase = TimerPhase.NotRunning;

        // Update is called once per frame by LiveSplit; cache the live time here.
        public void Update(IInvalidator invalidator, LiveSplitState state, float width, float height, LayoutMode mode)
        {
            // Cache the timer while running or paused. In the other phases the last cached
            // value survives, so it still holds the live time of the run that just got reset.
            if (state.CurrentPhase == TimerPhase.Running || state.CurrentPhase == TimerPhase.Paused)
            {
                // GameTime may be null when the timer has no game time, in which case no game-time
                // value can be restored later.
                _lastSeenGameTime = state.CurrentTime.GameTime;
                _lastSeenRealTime = state.CurrentTime.RealTime;
            }
        }

        /// <summary>
        /// The order here matters: the phase is recorded and the last-seen times are copied before
        /// they are cleared, and only then come the upload checks, which return early without
        /// setting _hasUploaded.
        /// </summary>
        void OnReset(object sender, TimerPhase value)
        {
            LogToFile($"===== OnReset TRIGGERED ===== Phase: {value}");
            // Stored for AnalyzeData: Ended is the only phase that lets the run count as finished
            // or as a new PB.
            _lastResetPhase = value;
            
            // CAPTURE LAST SEEN TIME (Persistence of the reset value)
            _capturedGameTime = _lastSeenGameTime;
            // If Update never saw the run running, both captures stay null and no time is restored
            // for the last attempt.
            _capturedRealTime = _lastSeenRealTime;
            LogToFile($"Captured Reset Time - GT: {_capturedGameTime}, RT: {_capturedRealTime}");
            
            // Reset tracking for next run
            _lastSeenGameTime = null;
            _lastSeenRealTime = null;
            
            // A second reset for the same started run stops here, although the captured times
            // above have already been updated.
            if (_hasUploaded)
            {
                LogToFile("Already uploaded, skipping");
                return;
            }
            
            // A blank or whitespace-only key skips the upload; the flag stays false, so a later
            // reset can still upload once a key is set.
            if (string.IsNullOrWhiteSpace(_settings.ApiKey))
            {
                LogToFile("No API Key configured");
                return;
            }
            
            if (!_settings.AutoUpload)
            {
                LogToFile("Auto-upload disabled");
                return;
            }
            
            // Set before the task starts, so the flag is already true when any later reset event
            // checks it.
            _hasUploaded = true;
            
            // Upload on a background task so the timer is not blocked.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // UploadRunSync catches its own exceptions; this outer catch logs anything
                    // else so the task does not end with an unobserved exception.
                    UploadRunSync();
                }
                catch (Exception ex)
                {
                    LogToFile($"OnReset ERROR: {ex.GetType().Name} - {ex.Message}\n{ex.StackTrace}");
                }
            });
        }

        /// <summary>
        /// Runs on a thread-pool thread and blocks it until the HTTP call finishes: first it builds
        /// and serializes the payload, then it posts it, and every failure is logged rather than
        /// thrown.
        /// </summary>
        void UploadRunSync()
        {
            try
            {
                LogToFile("===== STARTING UPLOAD (SYNC) =====");
                LogToFile($"Game: {_state.Run.GameName}");
                LogToFile($"Category: {_state.Run.CategoryName}");
                LogToFile($"API URL: {_settings.ApiUrl}");
                LogToFile($"Using proxy bypass: {_settings.UseProxyBypass}");

                // AnalyzeData returns nested anonymous objects; Json.NET takes their property
                // names as the JSON keys and writes the output indented.
                var jsonData = JsonConvert.SerializeObject(AnalyzeData(), Newtonsoft.Json.Formatting.Indented);
                LogToFile($"JSON length: {jsonData.Length} bytes");
                LogToFile("===== FULL JSON DATA START =====");
                LogToFile(jsonData);
                LogToFile("===== FULL JSON DATA END =====");

                // Use synchronous WebClient (blocking)
                using (var client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    // A null proxy sends the request straight to ApiUrl without using the system
                    // proxy.
                    client.Proxy = null; // Pure direct connection
                    LogToFile("Proxy mode: Direct connection");
                    
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.Headers[HttpRequestHeader.UserAgent] = "LiveSplit-Analytics/1.0";
                    // The API key goes in an X-API-Key header, not in the JSON body.
                    client.Headers.Add("X-API-Key", _settings.ApiKey);
                    
                    LogToFile("Uploading...");
                    // UploadString sends the body as a UTF-8 POST and returns the response body; a
                    // non-success HTTP status arrives as a WebException.
                    string response = client.UploadString(_settings.ApiUrl, "POST", jsonData);
                    LogToFile($"Upload successful! Response: {response}");
                }
            }
            catch (WebException webEx)
            {
                LogToFile($"WebException: {webEx.Message}");
                // When the server answered with an error status, its response body is read and
                // logged; a failure while reading it is ignored.
                if (webEx.Response != null)
                {
                    try
                    {
                        using (var reader = new System.IO.StreamReader(webEx.Response.GetResponseStream()))
                        {
                            string responseText = reader.ReadToEnd();
                            LogToFile($"Server response: {responseText}");
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Also catches failures in AnalyzeData, such as Last() on a run with no segments,
                // so the task itself does not fault.
                LogToFile($"ERROR: {ex.GetType().Name} - {ex.Message}\n{ex.StackTrace}");
            }
        }


        // Resolve time display accuracy.
        // There is no clean public API, so common properties are probed via reflection.
        // Mapping:
        //   0 = Seconds      (00)
        //   1 = Tenths       (.2)
        //   2 = Hundredths   (.23)
        //   3 = Milliseconds (.234)
        private int ResolveTimePrecision()
        {
            // 1) User override via settings panel (highest priority)
            try
            {
                // Any TimePrecision outside 0..3, for example -1, means auto-detect and moves on
                // to the layout probes.
                int userValue = _settings != null ? _settings.TimePrecision : -1;
                if (userValue >= 0 && userValue <= 3)
                {
                    LogToFile($"  -> Using user-set precision: {userValue}");
                    return userValue;
                }
            }
            catch (Exception ex)
            {
                LogToFile($"ResolveTimePrecision: settings read failed ({ex.Message})");
            }

            // Both probes need the state object, so without it hundredths are used.
            if (_state == null)
            {
                LogToFile("  -> _state is null, defaulting to hundredths (2)");
                return 2;
            }

            // 2) LiveSplit LayoutSettings (timer accuracy in layout editor)
            try
            {
                // The probes work by reflection, so a missing property gives null and the next
                // source is tried; an exception thrown inside a probe is logged here and also
                // leads to the next source.
                int? fromLayout = TryReadAccuracyFromLayoutSettings(_state);
                if (fromLayout.HasValue)
                {
                    LogToFile($"  -> Auto-detected precision from LayoutSettings.TimerFormat = {fromLayout.Value}");
                    return fromLayout.Value;
                }
            }
            catch (Exception ex)
            {
                LogToFile($"ResolveTimePrecision: LayoutSettings probe failed ({ex.Message})");
            }

            // 3) Walk state.Layout.Components and look for a timer-like component
            try
            {
                int? fromComp = TryReadAccuracyFromComponents(_state);
                if (fromComp.HasValue)
                {
                    LogToFile($"  -> Auto-detected precision from layout component = {fromComp.Value}");
                    return fromComp.Value;
                }
            }
            catch (Exception ex)
            {
                LogToFile($"ResolveTimePrecision: components probe failed ({ex.Message})");
            }

            LogToFile("  -> All probes failed, falling back to hundredths (2)");
            return 2;
        }

        // Probe state.LayoutSettings.* for any timer-accuracy property
        private int? TryReadAccuracyFromLayoutSettings(object stateObj)
        {
            // Reads public instance properties of the runtime type by name, so this only finds
            // LayoutSettings if the state object exposes a property with that exact name.
            var stateType = stateObj.GetType();
            var layoutSettingsProp = stateType.GetProperty("LayoutSettings");
            if (layoutSettingsProp == null)
            {
                LogToFile("  -> LayoutSettings prop not found on state");
                return null;
            }
            var layoutSettings = layoutSettingsProp.GetValue(stateObj);
            if (layoutSettings == null)
            {
                LogToFile("  -> LayoutSettings value is null");
                return null;
            }
            var lsType = layoutSettings.GetType();
            // Candidate names are tried in this order, and the first one whose value maps to 0..3
            // wins; a value that does not map is logged and the next name is tried.
            foreach (string propName in new[] { "TimerFormat", "TimerAccuracy", "Accuracy", "TimeAccuracy" })
            {
                var prop = lsType.GetProperty(propName);
                if (prop == null) continue;
                object val = prop.GetValue(layoutSettings);
                if (val == null) continue;
                int? mapped = MapAccuracyValue(val);
                if (mapped.HasValue)
                {
                    LogToFile($"  -> LayoutSettings.{propName} = {val} (raw type {val.GetType().Name}) -> {mapped.Value}");
                    return mapped;
                }
                LogToFile($"  -> LayoutSettings.{propName} = {val} did not map to 0..3, skipping");
            }
            LogToFile("  -> No TimerFormat-like property on LayoutSettings");
            return null;
        }

        // Probe state.Layout.Components[].Settings.* for a timer-like component
        private int? TryReadAccuracyFromComponents(object stateObj)
        {
            var stateType = stateObj.GetType();
            var layoutProp = stateType.GetProperty("Layout");
            // Each step of the Layout.Components chain returns null at the first missing or null
            // link, with a log line naming that link.
            if (layoutProp == null) { LogToFile("  -> Layout prop not found on state"); return null; }
            var layout = layoutProp.GetValue(stateObj);
            if (layout == null) { LogToFile("  -> Layout value is null"); return null; }
            var compsProp = layout.GetType().GetProperty("Components");
            if (compsProp == null) { LogToFile("  -> Layout.Components prop missing"); return null; }
            var comps = compsProp.GetValue(layout) as System.Collections.IEnumerable;
            if (comps == null) { LogToFile("  -> Layout.Components is not enumerable"); return null; }

            // Counts non-null components for the summary log line only.
            int scanned = 0;
            foreach (var comp in comps)
            {
                if (comp == null) continue;
                scanned++;
                string name = comp.GetType().Name;
                // Only components whose runtime type name contains "Timer" in any case are
                // inspected; all others are skipped without a log line.
                if (name.IndexOf("Timer", StringComparison.OrdinalIgnoreCase) < 0) continue;

                LogToFile($"  -> Inspecting timer-like component '{name}'");
                var settingsProp = comp.GetType().GetProperty("Settings");
                if (settingsProp == null) { LogToFile($"     ({name} has no Settings prop)"); continue; }
                var settings = settingsProp.GetValue(comp);
                if (settings == null) { LogToFile($"     ({name}.Settings is null)"); continue; }

                // The names are tried in a different order than in the LayoutSettings probe, with
                // Accuracy first, and the first component that yields a mappable value decides the
                // result.
                foreach (string propName in new[] { "Accuracy", "TimerAccuracy", "TimeAccuracy", "TimerFormat" })
                {
                    var prop = settings.GetType().GetProperty(propName);
                    if (prop == null) continue;
                    object val = prop.GetValue(settings);
                    if (val == null) continue;
                    int? mapped = MapAccuracyValue(val);
                    if (mapped.HasValue)
                    {
                        LogToFile($"     {name}.Settings.{propName} = {val} -> {mapped.Value}");
                        return mapped;
                    }
                }
                // Falls through to the next timer-like component, so a later component in the
                // layout can still supply the value.
                LogToFile($"     ({name}.Settings has no recognized accuracy prop)");
            }
            LogToFile($"  -> Walked {scanned} layout components, no timer-like accuracy found");
            return null;
        }

        // Map raw LiveSplit accuracy representation -> our 0..3 enum (or null if unknown)
        private int? MapAccuracyValue(object val)
        {
            // Returns 0..3 or null. For example ".23" gives 2 through the dot-length rule,
            // "Tenths" fails the Convert step and gives 1 through the name switch, and ".2345"
            // matches nothing and gives null.
            if (val == null) return null;

            // String forms (enum name or format token)
            if (val is string s)
            {
                // An empty string is read as whole seconds only; the check after the Trim does the
                // same for a string of only whitespace.
                if (string.IsNullOrEmpty(s)) return 0; // empty = seconds only
                string trimmed = s.Trim();
                if (trimmed.Length == 0) return 0;
                if (trimmed[0] == '.')
                {
                    // The precision is the number of characters after the leading dot, so "."
                    // alone gives 0.
                    int dotLen = trimmed.Length - 1;  // ".2"=1, ".23"=2, ".234"=3
                    if (dotLen >= 0 && dotLen <= 3) return dotLen;
                }
                // Fall through to enum-name parsing below
            }

            // Numeric forms
            try
            {
                // An enum converts to its underlying number here, so an enum value from 0 to 3 is
                // returned directly and never reaches the name switch; a double is rounded to the
                // nearest integer.
                int i = Convert.ToInt32(val);
                if (i >= 0 && i <= 3) return i;
            }
            catch { /* not an int */ }

            // Reached by strings that are not numbers and by values whose number falls outside
            // 0..3; matching ignores case and surrounding whitespace.
            string valStr = val.ToString();
            if (string.IsNullOrEmpty(valStr)) return null;
            switch (valStr.Trim().ToLowerInvariant())
            {
                case "seconds":
                case "":
                    return 0;
                case ".2":
                case "tenths":
                    return 1;
                case ".23":
                case "hundredths":
                    return 2;
                case ".234":
                case "milliseconds":
                    return 3;
                default:
                    return null;
            }
        }

        private string FormatTime(double seconds)
        {
            // Zero, negative and missing times all print as "-", which is why callers pass 0 for
            // values they have no time for.
            if (seconds <= 0) return "-";
            
            int precision = _currentPrecision;
            // Any precision outside 0..3 prints with hundredths.
            if (precision < 0 || precision > 3) precision = 2;
            
            // Use milliseconds for accurate final time
            long totalMs = (long)(seconds * 1000);
            // The parts come from whole milliseconds, and the fraction is truncated, not rounded.
            // For example 83.4567 s gives 83456 ms, so m=1, s=23 and ms=456, which prints as
            // "1:23.45" at precision 2, "1:23.4" at 1 and "1:23.456" at 3.
            int h = (int)(totalMs / 3600000);
            long remainMs = totalMs - (h * 3600000L);
            int m = (int)(remainMs / 60000);
            long secondsPartMs = remainMs - (m * 60000L);
            int s = (int)(secondsPartMs / 1000);
            int ms = (int)(secondsPartMs - (s * 1000L));
            
            // Build fraction string based on precision
            string fracStr;
            switch (precision)
            {
                case 0: fracStr = $"{s:D2}"; break;
                case 1: fracStr = $"{s:D2}.{(ms / 100):D1}"; break;
                case 3: fracStr = $"{s:D2}.{ms:D3}"; break;
                default: fracStr = $"{s:D2}.{(ms / 10):D2}"; break;
            }
            
            // Hours show only when nonzero, and minutes are zero-padded only after an hour. For
            // example 3725.5 s prints as "1:02:05.50", while 65 s prints as "1:05.00".
            if (h > 0)
                return $"{h}:{m:D2}:{fracStr}";
            else
                return $"{m}:{fracStr}";
        }

        // Main data analysis

        private object AnalyzeData()
        {
            // Builds the whole upload payload in one pass over the run: precision first, then the
            // attempts, segments, today's death points and gains or losses, attempt counts, PB and
            // PB history, playtime and finally the run status.
            var run = _state.Run;
            var gameName = run.GameName ?? "Unknown Game";
            var category = run.CategoryName ?? "Unknown Category";
            
            // Primary timing method (0=RealTime, 1=GameTime) - used for PB and segment times
            var primaryTimingMethod = _state.CurrentTimingMethod;
            // The checks below use "!= RealTime" to mean the game-time method; for that method a
            // missing game time usually falls back to real time.
            LogToFile($"Primary timing method: {primaryTimingMethod}");
            
            // Resolve display precision from LiveSplit settings (fallback to hundredths)
            _currentPrecision = ResolveTimePrecision();
            LogToFile($"Effective time precision: {_currentPrecision} (0=sec, 1=tenths, 2=hund, 3=ms)");

            // "Today" is the local calendar date from DateTime.Now; an attempt counts as today
            // when the Date of its Started time equals it.
            var today = DateTime.Now.Date;
            LogToFile($"Today's date (local): {today:yyyy-MM-dd}");

            // Collect all today's attempts
            var todayAttemptsList = new List<Attempt>();
            // Becomes the JSON "attempts" array, with one entry per attempt that has a Started
            // time.
            var attemptHistory = new List<object>();
            
            LogToFile("===== PROCESSING ATTEMPTS =====");
            
            // Find the last attempt to check for restoration
            bool runHasAttempts = run.AttemptHistory.Any();
            // Left as the default value when the history is empty; each use of lastAttempt below
            // also checks runHasAttempts.
            Attempt lastAttempt = default;
            if (runHasAttempts)
            {
                // The last attempt in history order is treated as the run that was just reset.
                lastAttempt = run.AttemptHistory.Last();
            }
            
            foreach (var attempt in run.AttemptHistory)
            {
                // Attempts without a Started time are left out of both the attempts array and
                // today's list.
                if (attempt.Started != null)
                {
                    var startedTime = attempt.Started.Value.Time;
                    var startedUtc = startedTime.ToUniversalTime();

                    // Get attempt times
                    var rtTime = attempt.Time.RealTime;
                    var gtTime = attempt.Time.GameTime;
                    
                    // CHECK FOR RESTORATION
                    // A reset leaves the last attempt without a time, so fall back to the captured one.
                    if (runHasAttempts && attempt.Index == lastAttempt.Index)
                    {
                        // Only the last attempt is restored, and only when its stored time is
                        // missing or exactly zero. For example, a reset at 12:34 real time with no
                        // stored RealTime and a capture of 754 s sends rt=754.
                        if (!rtTime.HasValue || rtTime.Value.TotalSeconds == 0)
                        {
                            if (_capturedRealTime.HasValue)
                            {
                                rtTime = _capturedRealTime;
                                LogToFile($"  -> Restored RealTime for attempt #{attempt.Index}: {rtTime}");
                            }
                        }
                        
                        if (!gtTime.HasValue || gtTime.Value.TotalSeconds == 0)
                        {
                            if (_capturedGameTime.HasValue)
                            {
                                gtTime = _capturedGameTime;
                                LogToFile($"  -> Restored GameTime for attempt #{attempt.Index}: {gtTime}");
                            }
                        }
                    }

                    // Primary time based on timing method
                    var primaryTime = primaryTimingMethod == TimingMethod.RealTime ? rtTime : gtTime;
                    
                    // A time that is still missing is sent as 0 seconds.
                    double rtSeconds = rtTime.HasValue ? rtTime.Value.TotalSeconds : 0;
                    double gtSeconds = gtTime.HasValue ? gtTime.Value.TotalSeconds : 0;

                    int attemptIndex = attempt.Index;
                    // The start time is converted to UTC but written without any zone marker.
                    string startedStr = startedUtc.ToString("yyyy-MM-dd HH:mm:ss");
                    string endedStr = attempt.Ended != null ? attempt.Ended.Value.Time.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") : null;
                    double timeInSeconds = primaryTime.HasValue ? primaryTime.Value.TotalSeconds : 0;
                    // Checks the attempt's stored times, not the restored ones, so a reset attempt
                    // whose time was restored still reports isCompleted=false.
                    bool isCompleted = (attempt.Time.RealTime.HasValue || attempt.Time.GameTime.HasValue);

                    var attemptData = new
                    {
                        index = attemptIndex,
                        started = startedStr,
                        ended = endedStr,
                        time = timeInSeconds,
                        rt = rtSeconds,
                        gt = gtSeconds,
                        isCompleted = isCompleted
                    };

                    attemptHistory.Add(attemptData);

                    // Collect attempts from today
                    if (startedTime.Date == today)
                    {
                        // Stores the original Attempt value, so the death-point and playtime code
                        // below sees it without the restored times.
                        todayAttemptsList.Add(attempt);
                        LogToFile($"  Today attempt #{attempt.Index}: started={startedTime:yyyy-MM-dd HH:mm:ss}, completed={attemptData.isCompleted}, time={attemptData.time}, rt={rtSeconds}, gt={gtSeconds}");
                    }
                }
            }
            
            LogToFile($"Total attempts: {attemptHistory.Count}, Today: {todayAttemptsList.Count}");

            var segmentStats = new List<object>();
            var segmentDataList = new List<SegmentData>(); // Store full segment data for later analysis
            
            // Running total of best segments; each segment's "playtime" field holds this sum up to
            // and including that segment.
            double sumOfBest = 0;
            // Cumulative PB split of the last segment that had one, used to turn cumulative PB
            // splits into segment durations.
            double prevPbCumulative = 0;
            
            // Process segments with deduplication of names
            // Count occurrences of each segment name
            var nameCounts = new Dictionary<string, int>();
            // First pass: counts how often each non-blank name appears, so the second pass knows
            // which names need a suffix.
            foreach (var segment in run)
            {
                var name = segment.Name;
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (!nameCounts.ContainsKey(name)) nameCounts[name] = 0;
                nameCounts[name]++;
            }
            
            // Create deduplicated display names
            var displayNames = new List<string>();
            // Second pass gives one display name per segment in run order, for example A, B, A, ""
            // becomes "A (1)", "B", "A (2)", "Segment 4"; the death-point code and timeAnalysis
            // look names up by the same position.
            var nameUsageCounter = new Dictionary<string, int>();
            int displayIndex = 0;
            
            foreach (var segment in run)
            {
                var rawName = segment.Name;
                string displayName;
                
                if (string.IsNullOrWhiteSpace(rawName))
                {
                    displayName = $"Segment {displayIndex + 1}";
                }
                else if (nameCounts.ContainsKey(rawName) && nameCounts[rawName] > 1)
                {
                    // Duplicate name - add suffix
                    if (!nameUsageCounter.ContainsKey(rawName)) nameUsageCounter[rawName] = 0;
                    nameUsageCounter[rawName]++;
                    displayName = $"{rawName} ({nameUsageCounter[rawName]})";
                }
                else
                {
                    displayName = rawName;
                }
                
                displayNames.Add(displayName);
                displayIndex++;
            }
            
            LogToFile("===== PROCESSING SEGMENTS =====");
            
            // Position in the run, used to index displayNames in the same order as the first two
            // passes.
            int segmentIndex = 0;
            foreach (var segment in run)
            {
                var name = displayNames[segmentIndex];
                // Get best times
                TimeSpan bestSegTime;
                // Uses the primary method's best segment, falls back to the other method, and uses
                // zero when both are missing.
                if (primaryTimingMethod != TimingMethod.RealTime)
                {
                    bestSegTime = segment.BestSegmentTime.GameTime ?? segment.BestSegmentTime.RealTime ?? TimeSpan.Zero;
                }
                else
                {
                    bestSegTime = segment.BestSegmentTime.RealTime ?? segment.BestSegmentTime.GameTime ?? TimeSpan.Zero;
                }
                
                var bestSegment = bestSegTime.TotalSeconds;
                // Missing bests add zero to sumOfBest.
                sumOfBest += bestSegment;
                
                // Get both best times for display (using BestSegmentTime, not SegmentHistory!)
                var bestSegRT = segment.BestSegmentTime.RealTime;
                var bestSegGT = segment.BestSegmentTime.GameTime;
                // Both methods are formatted for display no matter which one is primary, with "-"
                // when a time is missing or zero.
                string bestSegmentRealStr = (bestSegRT.HasValue && bestSegRT.Value.TotalSeconds > 0) ? FormatTime(bestSegRT.Value.TotalSeconds) : "-";
                string bestSegmentGameStr = (bestSegGT.HasValue && bestSegGT.Value.TotalSeconds > 0) ? FormatTime(bestSegGT.Value.TotalSeconds) : "-";

                // Get PB split time (cumulative time at this split in the PB run)
                TimeSpan? pbDurationSpan;
                if (primaryTimingMethod != TimingMethod.RealTime)
                {
                    // PersonalBestSplitTime is the cumulative time at this split in the PB run,
                    // not the segment's own duration.
                    pbDurationSpan = segment.PersonalBestSplitTime.GameTime ?? segment.PersonalBestSplitTime.RealTime;
                }
                else
                {
                    pbDurationSpan = segment.PersonalBestSplitTime.RealTime ?? segment.PersonalBestSplitTime.GameTime;
                }

                // Calculate PB Cumulative Time (for Runner's Dream)
                double pbCumulative = (pbDurationSpan.HasValue && pbDurationSpan.Value.TotalSeconds > 0) ? pbDurationSpan.Value.TotalSeconds : 0;
                
                // Calculate the SPLIT time for this segment (exact duration within the run)
                double pbDuration = pbCumulative > 0 ? pbCumulative - prevPbCumulative : 0;
                
                // Calculate difference: Split Time - Best Segment
                // If Split < BestSeg, this value becomes negative (indicates Gold)
                double pbDifference = 0;
                // The PB segment duration is this cumulative split minus the previous one. For
                // example, splits of 60 s and 150 s give 90 s for the second segment, and with a
                // best of 85 s the diff is +5 s, which prints as "+0:05.00". A segment with no PB
                // split gets 0 and leaves the previous value unchanged, so the next segment's
                // duration spans both.
                if (pbDuration > 0 && bestSegment > 0)
                {
                    pbDifference = pbDuration - bestSegment;
                }
                
                var diffStr = "-";
                // A difference of exactly zero shows "-" just like a missing one; a negative one,
                // such as -1.5 s, prints as "-0:01.50".
                if (pbDifference != 0)
                {
                    var sign = pbDifference > 0 ? "+" : "-";
                    diffStr = sign + FormatTime(Math.Abs(pbDifference));
                }

                var pbStr = pbDuration > 0 ? FormatTime(pbDuration) : "-";
                
                // HISTORY CALCULATION (Segment Return Journey)
                // Collect all times for this segment
                var historyRaw = new List<double>();
                // One entry per attempt in which this segment has a positive time, with both
                // methods' values and the attempt's date.
                var historyAll = new List<object>();
                var historyToday = new List<double>();
                
                // SegmentHistory is keyed by attempt index, and each value is this segment's own
                // duration in that attempt.
                foreach (var kvp in segment.SegmentHistory)
                {
                    // Get attempt index from KEY
                    int attemptIndex = kvp.Key;
                    
                    // Get both RT and GT separately (using dictionary key as attempt index)
                    double rtSeconds = kvp.Value.RealTime.HasValue ? kvp.Value.RealTime.Value.TotalSeconds : 0;
                    double gtSeconds = kvp.Value.GameTime.HasValue ? kvp.Value.GameTime.Value.TotalSeconds : 0;
                    
                    // Calculate primary time based on timing method
                    var segTimeObj = primaryTimingMethod != TimingMethod.RealTime 
                        ? (kvp.Value.GameTime ?? kvp.Value.RealTime) 
                        : (kvp.Value.RealTime ?? kvp.Value.GameTime);
                    
                    // Attempts with no time or a zero time for this segment are left out of the
                    // average, the median and the history.
                    if (segTimeObj != null && segTimeObj.Value.TotalSeconds > 0)
                    {
                        historyRaw.Add(segTimeObj.Value.TotalSeconds);
                        
                        // Find the associated attempt to get the date
                        var attempt = run.AttemptHistory.FirstOrDefault(a => a.Index == attemptIndex);
                        string attemptDate = "";
                        
                        // The Index > 0 check rejects the default value FirstOrDefault returns
                        // when no attempt matches (and any attempt with index 0 or below), so
                        // those entries keep an empty date.
                        if (attempt.Index > 0 && attempt.Started != null)
                        {
                            var attemptDateTime = attempt.Started.Value.Time;
                            // In a custom format "/" is the current culture's date separator, so
                            // the result depends on the machine's culture.
                            attemptDate = attemptDateTime.ToString("MM/dd/yyyy");
                            
                            if (attemptDateTime.Date == today)
                            {
                                historyToday.Add(segTimeObj.Value.TotalSeconds);
                            }
                        }
                        
                        // Add with PRIMARY time (not RT first)
                        historyAll.Add(new
                        {
                            attempt = attemptIndex,
                            time = segTimeObj.Value.TotalSeconds,
                            rt = rtSeconds,
                            gt = gtSeconds,
                            date = attemptDate
                        });
                    }
                }
                
                // Averages are over every recorded attempt that has a positive time for this
                // segment, using the primary method with fallback.
                double avgTime = historyRaw.Count > 0 ? historyRaw.Average() : 0;
                // For an even count this takes the upper of the two middle values, for example
                // [10, 12, 14, 20] gives index 2, which is 14; [10, 12, 14] gives 12.
                double medianTime = historyRaw.Count > 0 ? historyRaw.OrderBy(t => t).ElementAt(historyRaw.Count / 2) : 0;
                
                LogToFile($"  Segment '{name}' (raw='{segment.Name}'): best={FormatTime(bestSegment)}, bestRT={bestSegmentRealStr}, bestGT={bestSegmentGameStr}, pb={pbStr}, diff={diffStr}, avg={FormatTime(avgTime)}, today_times={historyToday.Count}");
                
                // Store segment data for later analysis (death points, time analysis)
                segmentDataList.Add(new SegmentData
                {
                    Name = name,
                    BestTime = bestSegment,
                    AvgTime = avgTime,
                    TodayTimes = historyToday
                });
                
                // Add to segment stats - use displayNames which have unique names
                segmentStats.Add(new
                {
                    name = name,
                    bestTime = FormatTime(bestSegment),
                    bestTimeRT = bestSegmentRealStr,
                    bestTimeGT = bestSegmentGameStr,
                    avgTime = FormatTime(avgTime),
                    sampleSize = historyRaw.Count,
                    playtime = FormatTime(sumOfBest),
                    // PB data for frontend display
                    pbTime = pbStr,
                    pbDifference = diffStr,
                    
                    // History data for Runner's Dream
                    history = historyAll,
                    historyTimes = historyRaw,
                    medianTime = medianTime,
                    medianTimeRT = medianTime,
                    medianTimeUsed = primaryTimingMethod == TimingMethod.RealTime ? "RT" : "GT"
                });

                // Update prev for next segment
                if (pbCumulative > 0) prevPbCumulative = pbCumulative;
                
                segmentIndex++;
            }
            
            // === CALCULATE DEATH POINTS ===
            // For each unfinished attempt today, find the last segment it has a time for
            LogToFile($"===== CALCULATING DEATH POINTS =====");
            // Maps a segment's display name to how many of today's unfinished attempts stopped
            // after it.
            var deathCounts = new Dictionary<string, int>();
            
            // Only today's attempts are used, with their stored times, so a reset attempt counts
            // as unfinished even when its time was restored.
            foreach (var attempt in todayAttemptsList)
            {
                // Check if this attempt was incomplete (no final time - indicates death/reset)
                bool isIncomplete = !(primaryTimingMethod != TimingMethod.RealTime 
                    ? attempt.Time.GameTime.HasValue 
                    : attempt.Time.RealTime.HasValue);
                
                if (isIncomplete)
                {
                    // Find the segment where THIS attempt died
                    string deathSegment = null;
                    int segIndex = 0;
                    foreach (var segment in run)
                    {
                        if (segment.SegmentHistory.ContainsKey(attempt.Index))
                        {
                            var segTime = segment.SegmentHistory[attempt.Index];
                            var timeObj = primaryTimingMethod != TimingMethod.RealTime 
                                ? segTime.GameTime ?? segTime.RealTime
                                : segTime.RealTime ?? segTime.GameTime;
                            
                            if (timeObj != null && timeObj.Value.TotalSeconds > 0)
                            {
                                // Overwritten for each later segment with a positive time, so the
                                // last such segment in run order wins. For example, times for
                                // segments 1 to 3 but not 4 count the death at segment 3; attempts
                                // with no segment times are not counted.
                                deathSegment = displayNames[segIndex];
                            }
                        }
                        segIndex++;
                    }
                    
                    if (deathSegment != null)
                    {
                        if (!deathCounts.ContainsKey(deathSegment))
                            deathCounts[deathSegment] = 0;
                        deathCounts[deathSegment]++;
                        LogToFile($"  Attempt #{attempt.Index} died at: {deathSegment}");
                    }
                }
            }
            
            LogToFile($"Death points: {deathCounts.Count} segments with deaths");
            foreach (var kvp in deathCounts)
            {
                LogToFile($"  - {kvp.Key}: {kvp.Value} deaths");
            }
            
            // === CALCULATE TIME ANALYSIS (Loss/Gain per segment) ===
            LogToFile($"===== CALCULATING TIME ANALYSIS =====");
            // Keyed by display name, with one entry for every segment, using "-" and zero samples
            // for segments with no time today.
            var timeAnalysis = new Dictionary<string, object>();
            
            foreach (var segData in segmentDataList)
            {
                if (segData.TodayTimes.Count > 0)
                {
                    // Today's best is compared with the stored best, with a 0.01 s margin. For
                    // example, with a best of 30.00 and times [31.2, 29.5, 33.0], the gain is 0.5,
                    // which is a new gold, so losses show "-". With [31, 33], the gain is -1, so
                    // losses show the average excess of "0:02.00".
                    var todayAvg = segData.TodayTimes.Average();
                    var todayBest = segData.TodayTimes.Min();
                    
                    // How much today's best beats the best segment
                    var segGain = segData.BestTime - todayBest;
                    bool hasNewGold = segGain > 0.01;
                    string segLossStr;
                    if (!hasNewGold && (todayAvg - segData.BestTime) > 0.01) 
                        segLossStr = FormatTime(todayAvg - segData.BestTime);
                    else 
                        segLossStr = "-";
                    string segGainStr = hasNewGold ? FormatTime(segGain) : "-";
                    
                    timeAnalysis[segData.Name] = new
                    {
                        losses = segLossStr,
                        gains = segGainStr,
                        todayAvg = FormatTime(todayAvg),
                        todaySamples = segData.TodayTimes.Count
                    };
                    
                    LogToFile($"  {segData.Name}: losses={segLossStr}, gains={segGainStr}, todayAvg={FormatTime(todayAvg)}, todayBest={FormatTime(todayBest)}, hasNewGold={hasNewGold}");
                }
                else
                {
                    // No data for today
                    timeAnalysis[segData.Name] = new
                    {
                        losses = "-",
                        gains = "-",
                        todayAvg = "-",
                        todaySamples = 0
                    };
                }
            }
            
            LogToFile($"Time analysis: {timeAnalysis.Count} segments analyzed");
            
            
            // Calculate attempt statistics from LiveSplit's internal database
            int totalAttempts = run.AttemptCount;
            int todayAttemptCount = todayAttemptsList.Count;
            // An attempt counts as completed when it has a final time in the primary method,
            // ignoring any restoration.
            int completedAttempts = run.AttemptHistory.Count(a => primaryTimingMethod != TimingMethod.RealTime 
                ? a.Time.GameTime.HasValue 
                : a.Time.RealTime.HasValue);
            int todayCompleted = todayAttemptsList.Count(a => primaryTimingMethod != TimingMethod.RealTime 
                ? a.Time.GameTime.HasValue 
                : a.Time.RealTime.HasValue);

            // PB of RUN (Total time of best run) - use PRIMARY TIMING METHOD
            var pbSplit = run.Last().PersonalBestSplitTime;
            // The final segment's PB split is the whole PB run time; on a run with no segments
            // Last() throws, and UploadRunSync logs that as a failed upload.
            var personalBest = primaryTimingMethod != TimingMethod.RealTime 
                ? (pbSplit.GameTime ?? pbSplit.RealTime ?? TimeSpan.Zero) 
                : (pbSplit.RealTime ?? pbSplit.GameTime ?? TimeSpan.Zero);
            
            // Get both RT and GT for PB display
            string personalBestRT = (pbSplit.RealTime.HasValue && pbSplit.RealTime.Value.TotalSeconds > 0) 
                ? FormatTime(pbSplit.RealTime.Value.TotalSeconds) : "-";
            // Both methods are sent so the receiver can show either one, with "-" when a time is
            // missing or zero.
            string personalBestGT = (pbSplit.GameTime.HasValue && pbSplit.GameTime.Value.TotalSeconds > 0) 
                ? FormatTime(pbSplit.GameTime.Value.TotalSeconds) : "-";


            // === COLLECT PB HISTORY (All PBs achieved over time) ===
            LogToFile("===== COLLECTING PB HISTORY =====");
            var pbHistory = new List<object>();
            // Starts at MaxValue so the first qualifying attempt is always recorded as a PB.
            double runningBestTime = double.MaxValue;
            
            // Go through all attempts chronologically and find those that set a new PB
            foreach (var attempt in run.AttemptHistory
                .Where(a =>
                {
                    var finalTime = primaryTimingMethod == TimingMethod.RealTime ? a.Time.RealTime : a.Time.GameTime;
                    return finalTime.HasValue && finalTime.Value.TotalSeconds > 0 && a.Started.HasValue;
                })
                .OrderBy(a => a.Started.Value.Time)
                .ToList())
            {
                // Attempts are ordered by start time, and each one strictly faster than all
                // earlier ones is added, so final times of 600, 580, 590 and 570 give entries for
                // 600, 580 and 570; a tie is not added.
                var attemptTime = primaryTimingMethod != TimingMethod.RealTime 
                    ? attempt.Time.GameTime.Value 
                    : attempt.Time.RealTime.Value;
                double attemptSeconds = attemptTime.TotalSeconds;
                
                // If this attempt is faster than any before it, it's a PB!
                if (attemptSeconds < runningBestTime)
                {
                    runningBestTime = attemptSeconds;
                    // Formatted as stored, without the UTC conversion used for the attempts array.
                    var attemptDate = attempt.Started.Value.Time;
                    
                    pbHistory.Add(new
                    {
                        time = FormatTime(attemptSeconds),
                        timeInSeconds = attemptSeconds,
                        date = attemptDate.ToString("yyyy-MM-dd HH:mm:ss"),
                        attemptNumber = attempt.Index
                    });
                    
                    LogToFile($"  PB #{pbHistory.Count}: {FormatTime(attemptSeconds)} at attempt #{attempt.Index} ({attemptDate:yyyy-MM-dd})");
                }
            }
            
            LogToFile($"Total PBs found: {pbHistory.Count}");



            // Calculate playtime from the attempts' Start/End timestamps
            
            double totalPlaytimeManual = 0;
            // The two totals are built the same way, but the second loop only covers today's
            // attempts.
            double todayPlaytimeManual = 0;
            
            LogToFile($"===== CALCULATING PLAYTIME =====");
            
            // Calculate total playtime from all attempts (completed or not)
            foreach (var attempt in run.AttemptHistory)
            {
                // An ended attempt adds its wall-clock span from start to end, so paused time is
                // included; spans of 0 or less and of 24 hours or more are skipped. For example, a
                // 45-minute attempt adds 2700 s.
                if (attempt.Started != null && attempt.Ended != null)
                {
                    var duration = (attempt.Ended.Value.Time - attempt.Started.Value.Time).TotalSeconds;
                    if (duration > 0 && duration < 86400) // reasonable range (0-24h)
                    {
                        totalPlaytimeManual += duration;
                    }
                }
                else if (attempt.Started != null)
                {
                    // Unfinished attempts: FALL BACK TO LAST VALID CACHED TIME
                    
                    // Get attempt times
                    var rtTime = attempt.Time.RealTime;
                    var gtTime = attempt.Time.GameTime;
                    
                    // CHECK FOR RESTORATION
                    if (runHasAttempts && attempt.Index == lastAttempt.Index)
                    {
                        if (!rtTime.HasValue || rtTime.Value.TotalSeconds == 0)
                        {
                            if (_capturedRealTime.HasValue) rtTime = _capturedRealTime;
                        }
                        
                        if (!gtTime.HasValue || gtTime.Value.TotalSeconds == 0)
                        {
                            if (_capturedGameTime.HasValue) gtTime = _capturedGameTime;
                        }
                    }

                    // If the primary method's time is still missing, the attempt adds nothing to
                    // the total.
                    var unfinishedTime = primaryTimingMethod != TimingMethod.RealTime ? gtTime : rtTime;
                    if (unfinishedTime.HasValue)
                    {
                        totalPlaytimeManual += unfinishedTime.Value.TotalSeconds;
                    }
                }
            }
            
            // Calculate today's playtime from attempts today
            foreach (var attempt in todayAttemptsList)
            {
                // Same rules as the total above, but over today's list, with each counted attempt
                // also logged.
                if (attempt.Started != null && attempt.Ended != null)
                {
                    var duration = (attempt.Ended.Value.Time - attempt.Started.Value.Time).TotalSeconds;
                    if (duration > 0 && duration < 86400)
                    {
                        todayPlaytimeManual += duration;
                        LogToFile($"  Attempt #{attempt.Index}: {FormatTime(duration)}");
                    }
                }
                else if (attempt.Started != null)
                {
                    // Unfinished attempts: FALL BACK TO LAST VALID CACHED TIME
                    
                    // Get attempt times
                    var rtTime = attempt.Time.RealTime;
                    var gtTime = attempt.Time.GameTime;
                    
                    // CHECK FOR RESTORATION
                    if (runHasAttempts && attempt.Index == lastAttempt.Index)
                    {
                         // Restoration works as in the total loop: only the last attempt, and only
                         // for a missing or zero time.
                         if (!rtTime.HasValue || rtTime.Value.TotalSeconds == 0)
                        {
                             if (_capturedRealTime.HasValue) rtTime = _capturedRealTime;
                        }
                        
                        if (!gtTime.HasValue || gtTime.Value.TotalSeconds == 0)
                        {
                             if (_capturedGameTime.HasValue) gtTime = _capturedGameTime;
                        }
                    }

                    var todayUnfinishedTime = primaryTimingMethod != TimingMethod.RealTime ? gtTime : rtTime;
                    if (todayUnfinishedTime.HasValue)
                    {
                        todayPlaytimeManual += todayUnfinishedTime.Value.TotalSeconds;
                        LogToFile($"  Attempt #{attempt.Index}: {FormatTime(todayUnfinishedTime.Value.TotalSeconds)} (Restored/Original)");
                    }
                }
            }
            

            
            // Time of the last attempt (falls back to the time captured at reset)
            string currentTimingType = primaryTimingMethod == TimingMethod.RealTime ? "Real Time" : "Game Time";
            // Seconds of the run that was just reset; it stays 0 when nothing is known, which
            // FormatTime prints as "-".
            double currentAttemptTime = 0;
            
            // Prefers the last attempt's stored final time. For example, a finished run with RT
            // 1502.3 uses that, while a run reset mid-way with nothing stored uses the captured
            // time, such as 754.2.
            if (runHasAttempts)
            {
                var lastAttemptTime = primaryTimingMethod != TimingMethod.RealTime 
                    ? lastAttempt.Time.GameTime 
                    : lastAttempt.Time.RealTime;
                if (lastAttemptTime != null && lastAttemptTime.Value.TotalSeconds > 0)
                {
                    currentAttemptTime = lastAttemptTime.Value.TotalSeconds;
                }
                // FALLBACK to captured time
                else
                {
                    // This fallback tests the method against each value explicitly, so only
                    // RealTime and GameTime can pick a captured time.
                    if (primaryTimingMethod == TimingMethod.RealTime && _capturedRealTime.HasValue)
                        currentAttemptTime = _capturedRealTime.Value.TotalSeconds;
                    else if (primaryTimingMethod == TimingMethod.GameTime && _capturedGameTime.HasValue)
                        currentAttemptTime = _capturedGameTime.Value.TotalSeconds;
                }
            }
            
            // Determine run status:
            // - "new_pb": reset after finishing, faster than every earlier attempt
            // - "finished": reset after finishing
            // - "reset": reset before finishing (died, bad run)
            bool isFinished = (_lastResetPhase == TimerPhase.Ended && currentAttemptTime > 0);

            // Check if this run beat the previous PB (all attempts except the last one, which is this run)
            double priorBestSeconds = double.MaxValue;
            // The best earlier time is the minimum positive primary time over every attempt except
            // the last one; it stays MaxValue when there is none.
            if (runHasAttempts)
            {
                foreach (var att in run.AttemptHistory)
                {
                    if (att.Index == lastAttempt.Index) continue;
                    var attemptTime = primaryTimingMethod != TimingMethod.RealTime 
                        ? att.Time.GameTime 
                        : att.Time.RealTime;
                    if (attemptTime != null && attemptTime.Value.TotalSeconds > 0)
                    {
                        if (attemptTime.Value.TotalSeconds < priorBestSeconds)
                            priorBestSeconds = attemptTime.Value.TotalSeconds;
                    }
                }
            }
            // A new PB needs a reset in the Ended phase and a time strictly below every earlier
            // attempt. For example, with a prior best of 600, a finished 590 gives "new_pb" and
            // 610 gives "finished"; any other reset phase gives "reset".
            bool isNewPB = (isFinished && currentAttemptTime > 0 && currentAttemptTime < priorBestSeconds);

            string runStatus;
            if (isNewPB)
                runStatus = "new_pb";
            else if (isFinished)
                runStatus = "finished";
            else
                runStatus = "reset";

            // Null when no earlier attempt has a time, so the JSON carries null instead of a
            // formatted string.
            string previousBestDisplay = priorBestSeconds == double.MaxValue ? null : FormatTime(priorBestSeconds);
            LogToFile($"===== FINAL STATS =====");
            LogToFile($"PB: {FormatTime(personalBest.TotalSeconds)} ({currentTimingType})");
            LogToFile($"Total playtime: {FormatTime(totalPlaytimeManual)}");
            LogToFile($"Today playtime: {FormatTime(todayPlaytimeManual)}");
            LogToFile($"Completed runs: {completedAttempts}/{totalAttempts}");
            LogToFile($"Completed today: {todayCompleted}/{todayAttemptCount}");
            LogToFile($"Run status: {runStatus} (resetPhase={_lastResetPhase}, lastRun={FormatTime(currentAttemptTime)}, prevBest={previousBestDisplay ?? "-"})");
            
            // The anonymous property names below become the JSON keys, so renaming one changes
            // what the receiving service gets. averages.playtime is today's playtime,
            // playtimeManual is the all-time total, and personalBestMs holds TotalSeconds.
            var uploadData = new { 
                gameName = gameName,
                category = category,
                
                // Display metadata
                timePrecision = _currentPrecision, // 0=sec, 1=tenths, 2=hundredths, 3=ms
                runStatus = runStatus,
                isNewPB = isNewPB,
                isFinished = isFinished,
                currentAttemptTime = FormatTime(currentAttemptTime),
                currentAttemptTimeSeconds = currentAttemptTime,
                // Formatted time of the best run before this one (null if there is none).
                previousBest = previousBestDisplay,
                // Phase passed with the reset event: Ended = reset after finishing.
                resetPhase = _lastResetPhase.ToString(),
                
                averages = new {
                    playtime = FormatTime(todayPlaytimeManual),
                    timingType = currentTimingType,
                    playtimeManual = FormatTime(totalPlaytimeManual),
                    // Attempt statistics (always shown in UI)
                    todayAttempts = todayAttemptCount,
                    totalAttempts = totalAttempts,
                    todayCompleted = todayCompleted,
                    completedAttempts = completedAttempts,
                    // PB of best run - both timing methods for toggle
                    personalBest = FormatTime(personalBest.TotalSeconds),  // Primary (based on settings)
                    personalBestMs = personalBest.TotalSeconds,
                    personalBestTimingUsed = currentTimingType,
                    personalBestRT = personalBestRT,  // Real Time of PB
                    personalBestGT = personalBestGT,  // Game Time of PB
                    personalBestRTSeconds = pbSplit.RealTime.HasValue ? pbSplit.RealTime.Value.TotalSeconds : 0,
                    personalBestGTSeconds = pbSplit.GameTime.HasValue ? pbSplit.GameTime.Value.TotalSeconds : 0,
                    note = (string)null
                },
                
                segments = segmentStats,
                attempts = attemptHistory,
                deathPointsToday = deathCounts, // For "Where Final Death"
                timeAnalysis = timeAnalysis,    // For "Ganhos y Pérdidas"
                pbHistory = pbHistory          // History of PBs achieved over time
            };
            
            LogToFile($"===== DATA ANALYSIS COMPLETE =====");
            return uploadData;
        }


        /// <summary>
        /// Empty like DrawHorizontal, since the component has nothing to show.
        /// </summary>
        public void DrawVertical(System.Drawing.Graphics g, LiveSplitState state, float width, System.Drawing.Region clipRegion)
        {
            // No drawing needed for this component
        }

        public void DrawHorizontal(System.Drawing.Graphics g, LiveSplitState state, float height, System.Drawing.Region clipRegion)
        {
            // No drawing needed for this component
        }

        /// <summary>
        /// Saving and loading with the layout is handled by the settings object.
        /// </summary>
        public System.Xml.XmlNode GetSettings(System.Xml.XmlDocument document)
        {
            return _settings.GetSettings(document);
        }

        /// <summary>
        /// Always returns the same settings instance, so changes made in the editor are the values
        /// the next reset reads.
        /// </summary>
        public System.Windows.Forms.Control GetSettingsControl(LayoutMode mode)
        {
            return _settings; 
        }

        public void SetSettings(System.Xml.XmlNode settings)
        {
            _settings.SetSettings(settings);
        }

        /// <summary>
        /// Unhooks both timer events; an upload task already running is not stopped by this.
        /// </summary>
        public void Dispose()
        {
            _state.OnReset -= OnReset;
            _state.OnStart -= OnStart;
        }

        /// <summary>
        /// All sizes and paddings are zero, which keeps the component invisible in both vertical
        /// and horizontal layouts.
        /// </summary>
        public float VerticalHeight => 0;
        public float MinimumWidth => 0;
        public float HorizontalWidth => 0;
        public float MinimumHeight => 0;
        public float PaddingTop => 0;
        public float PaddingBottom => 0;
        public float PaddingLeft => 0;
        public float PaddingRight => 0;
        public System.Collections.Generic.IDictionary<string, Action> ContextMenuControls => null;
    }
}
