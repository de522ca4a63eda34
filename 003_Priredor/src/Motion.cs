using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Priredor {
    // 动效：时钟、缓动曲线、颜色插值。
    internal static class Motion {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>Seconds on a monotonic clock; only differences mean anything.</summary>
        public static double Now { get { return clock.Elapsed.TotalSeconds; } }
        [DllImport("user32.dll")] private static extern bool SystemParametersInfo(int action, int param, ref bool value, int ini);
        private static bool? reduced;
        /// <summary>
        /// The user turned off "Show animations in Windows" (SPI_GETCLIENTAREAANIMATION): everything
        /// lands on its end state at once. Read once; where there is no such setting, motion stays on.
        /// </summary>
        public static bool Reduced {
            get {
                if (reduced == null) {
                    bool on = true;
                    try { if (!SystemParametersInfo(0x1042, 0, ref on, 0)) on = true; } catch { on = true; }
                    reduced = !on;
                }
                return reduced.Value;
            }
        }
        /// <summary>Ease-out cubic: fast start, soft landing; 0 → 0, 1 → 1.</summary>
        public static double Ease(double t) {
            t = Math.Max(0, Math.Min(1, t));
            return 1 - Math.Pow(1 - t, 3);
        }
        /// <summary>A damped spring: overshoots by about 9% near 0.4 and settles on exactly 1 at t = 1.</summary>
        public static readonly Func<double, double> Spring = t =>
            t >= 1 ? 1 : 1 - Math.Exp(-6 * t) * Math.Cos(2.5 * Math.PI * t);
        /// <summary>a at t = 0, b at t = 1, channel by channel; t is clamped so overshooting tweens stay in range.</summary>
        public static Color Mix(Color a, Color b, float t) {
            t = Math.Max(0f, Math.Min(1f, t));
            Func<int, int, int> m = (x, y) => (int)Math.Round(x + (y - x) * t);
            return Color.FromArgb(m(a.A, b.A), m(a.R, b.R), m(a.G, b.G), m(a.B, b.B));
        }
        /// <summary>The size factor of a pressed thing: 1 when released, scale when fully pressed.</summary>
        public static float Held(float pressed, float scale) {
            return 1f - (1f - scale) * Math.Max(0f, Math.Min(1f, pressed));
        }
    }

    // 一个随时间走向目标值的数；在走的时候让它的控件重画。
    internal sealed class Tween {
        private static readonly List<Tween> running = new List<Tween>();
        private static Timer frame;
        private readonly Control owner;
        private float from, to;
        private double start, length;
        private Func<double, double> ease;

        public Tween(Control owner, float start) { this.owner = owner; from = to = start; }

        public float Target { get { return to; } }
        /// <summary>Where the tween is now, worked out from the clock, so it is right between frames too.</summary>
        public float Value {
            get {
                if (length <= 0) return to;
                double t = (Motion.Now - start) / length;
                if (t >= 1) { length = 0; return to; }
                return from + (to - from) * (float)ease(t);
            }
        }
        /// <summary>Heads for target from wherever it is now.</summary>
        public void To(float target, double seconds = 0.2, Func<double, double> curve = null) {
            if (seconds <= 0) seconds = 0.2;
            Play(Value, target, seconds, curve);
        }
        /// <summary>Jumps to from, then runs to to.</summary>
        public void Play(float from, float to, double seconds, Func<double, double> curve = null) {
            this.from = from; this.to = to;
            ease = curve ?? Motion.Ease;
            start = Motion.Now;
            length = Motion.Reduced ? 0 : seconds;
            Redraw();
            if (length > 0) Run(this);
        }
        public void Snap(float value) { from = to = value; length = 0; Redraw(); }

        private void Redraw() { if (!owner.IsDisposed) owner.Invalidate(); }

        // One timer drives every running tween and stops once none is left.
        private static void Run(Tween t) {
            if (!running.Contains(t)) running.Add(t);
            if (frame == null) {
                frame = new Timer { Interval = 15 };
                frame.Tick += delegate {
                    foreach (var w in running.ToArray()) {
                        w.Redraw();
                        if (w.length <= 0 || Motion.Now - w.start >= w.length || w.owner.IsDisposed) running.Remove(w);
                    }
                    if (running.Count == 0) frame.Stop();
                };
            }
            frame.Start();
        }
    }
}
