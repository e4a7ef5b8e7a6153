/*
 * Animates a single double from its current value to a target over a set duration, calling a
 * redraw callback on each frame. All instances on a thread share one FramePump, whose timer runs
 * only while some motion is active. To registers the motion with the pump, and each tick samples
 * the elapsed time through an easing curve. Set and Dispose stop the motion and remove it from the
 * pump.
 */
namespace SolmeDor;

/// <summary>One shared 15 ms frame pump, so many animations cannot accumulate unrelated timers.</summary>
internal sealed class UiMotion : IDisposable
{
    /// <summary>
    /// ThreadStatic gives each UI thread its own pump, because a Forms timer ticks on the thread
    /// that created it.
    /// </summary>
    [ThreadStatic] private static FramePump? sharedPump;
    private readonly Action redraw;
    private readonly FramePump pump = sharedPump ?? (sharedPump = new FramePump());
    private readonly System.Diagnostics.Stopwatch clock = new();
    private readonly UiEasing easing;
    private double start;
    private double target;
    private int duration;
    private bool disposed;

    internal double Value { get; private set; }
    internal bool Running { get; private set; }

    internal UiMotion(Action redraw, UiEasing easing = UiEasing.EaseOut)
    {
        this.redraw = redraw;
        this.easing = easing;
    }

    internal void To(double value, int milliseconds)
    {
        // Retargeting to the same value mid-run is ignored so the curve is not restarted.
        if (disposed || (Running && Math.Abs(target - value) < .00001)) return;
        // Sampling first makes a new run start from the current position instead of the old start.
        if (Running) Sample();
        start = Value; target = value; duration = milliseconds;
        if (Math.Abs(start - target) < .00001 || milliseconds <= 0) { Set(value); return; }
        clock.Restart(); Running = true; pump.Add(this);
    }

    internal void Set(double value)
    {
        if (disposed) return;
        Running = false; pump.Remove(this); clock.Reset();
        Value = target = value; redraw();
    }

    private void Sample()
    {
        // t is the elapsed fraction of duration; Smooth uses a cosine ease-in-out, otherwise a
        // cubic ease-out applies, so at t = 0.5 EaseOut has covered 87.5% and Smooth 50%.
        double t = Math.Clamp(clock.Elapsed.TotalMilliseconds / Math.Max(1, duration), 0, 1);
        double eased = easing == UiEasing.Smooth
            ? .5 - .5 * Math.Cos(Math.PI * t) : 1 - Math.Pow(1 - t, 3);
        Value = start + (target - start) * eased;
        if (t >= 1) { Value = target; Running = false; clock.Stop(); pump.Remove(this); }
    }

    private void Tick()
    {
        if (disposed || !Running) return;
        Sample(); redraw();
    }

    public void Dispose()
    {
        disposed = true; Running = false; pump.Remove(this); clock.Stop();
    }

    private sealed class FramePump
    {
        private readonly System.Windows.Forms.Timer timer = new() { Interval = 15 };
        private readonly HashSet<UiMotion> active = [];

        internal FramePump() => timer.Tick += (_, _) =>
        {
            // Iterates over a copy because Tick removes a motion from active when it finishes.
            foreach (var motion in active.ToArray()) motion.Tick();
        };
        internal void Add(UiMotion motion) { active.Add(motion); if (!timer.Enabled) timer.Start(); }
        internal void Remove(UiMotion motion)
        {
            active.Remove(motion);
            if (active.Count == 0) timer.Stop();
        }
    }
}
