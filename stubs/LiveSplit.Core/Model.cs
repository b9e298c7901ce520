// Stand-in for LiveSplit's model (LiveSplit.Core; LiveSplit is the host and is not rebuilt here):
// only the members that the LSS Auto-Upload component uses, plus CallStart/CallReset to raise the timer's events.
using System;
using System.Collections.Generic;
using LiveSplit.UI;

namespace LiveSplit.Model
{
    public delegate void EventHandlerT<T>(object sender, T value);

    public enum TimerPhase { NotRunning, Running, Ended, Paused }

    public enum TimingMethod { RealTime, GameTime }

    public struct Time
    {
        public TimeSpan? RealTime { get; set; }
        public TimeSpan? GameTime { get; set; }

        public Time(TimeSpan? realTime = null, TimeSpan? gameTime = null)
        {
            RealTime = realTime;
            GameTime = gameTime;
        }
    }

    public struct AtomicDateTime
    {
        public DateTime Time { get; }

        public AtomicDateTime(DateTime time)
        {
            Time = time;
        }
    }

    public struct Attempt
    {
        public int Index { get; set; }
        public Time Time { get; set; }
        public AtomicDateTime? Started { get; set; }
        public AtomicDateTime? Ended { get; set; }

        public Attempt(int index, Time time, AtomicDateTime? started, AtomicDateTime? ended)
        {
            Index = index;
            Time = time;
            Started = started;
            Ended = ended;
        }
    }

    // Segment times keyed by attempt index.
    public class SegmentHistory : Dictionary<int, Time> { }

    public class Segment
    {
        public string Name { get; set; }
        public Time BestSegmentTime { get; set; }
        public Time PersonalBestSplitTime { get; set; }
        public SegmentHistory SegmentHistory { get; } = new SegmentHistory();

        public Segment(string name)
        {
            Name = name;
        }
    }

    // The splits: enumerates its segments.
    public class Run : List<Segment>
    {
        public string GameName { get; set; }
        public string CategoryName { get; set; }
        public int AttemptCount { get; set; }
        public IList<Attempt> AttemptHistory { get; } = new List<Attempt>();
    }

    public class LiveSplitState
    {
        public Run Run { get; set; } = new Run();
        public Layout Layout { get; set; } = new Layout();
        public TimerPhase CurrentPhase { get; set; }
        public Time CurrentTime { get; set; }
        public TimingMethod CurrentTimingMethod { get; set; }

        public event EventHandler OnStart;
        public event EventHandlerT<TimerPhase> OnReset;

        public void CallStart() => OnStart?.Invoke(this, EventArgs.Empty);

        // LiveSplit passes the phase the timer was in before the reset.
        public void CallReset(TimerPhase previousPhase) => OnReset?.Invoke(this, previousPhase);
    }
}
