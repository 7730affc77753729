using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RoCaptain
{
    /// <summary>Tiny fade engine: eases a keyed value (0..1) toward a target on a timer, invalidating
    /// the owner per frame. One instance per owner; keys are any stable objects (panels). Ticks stop
    /// when settled so idle cost is zero.</summary>
    class Fader
    {
        readonly Control owner;
        readonly Dictionary<object, float> cur = new Dictionary<object, float>();
        readonly Dictionary<object, float> goal = new Dictionary<object, float>();
        readonly Timer timer = new Timer { Interval = 15 };

        public Fader(Control owner)
        {
            this.owner = owner;
            timer.Tick += (s, e) => Tick();
            // The timer is disposed with the owner, so it cannot tick against a dead control.
            owner.Disposed += (s, e) => timer.Dispose();
        }

        public float Get(object key) { float v; return key != null && cur.TryGetValue(key, out v) ? v : 0f; }

        public void Set(object key, bool on)
        {
            if (key == null) return;
            // A key never shown and switched off is not added and starts no timer. A new key
            // starts at 0 so it fades up.
            if (!cur.ContainsKey(key)) { if (!on) return; cur[key] = 0f; }
            goal[key] = on ? 1f : 0f;
            if (!timer.Enabled) timer.Start();
        }

        /// <summary>Make <paramref name="key"/> (or, with null, nothing) the only shown key.</summary>
        public void Only(object key)
        {
            // Keys are copied to a list because the loop writes to the dictionary.
            foreach (object k in goal.Keys.ToList()) if (!object.Equals(k, key)) goal[k] = 0f;
            if (key != null) Set(key, true);
            else if (cur.Count > 0 && !timer.Enabled) timer.Start();
        }

        void Tick()
        {
            bool moving = false;
            foreach (object k in cur.Keys.ToList())
            {
                float v = cur[k], g = goal.ContainsKey(k) ? goal[k] : 0f;
                // Each tick covers 45% of the remaining gap when rising and 28% when falling, so
                // fades in are quicker. From 0 toward 1: 0.45, 0.70, 0.83.
                v += (g - v) * (g > v ? 0.45f : 0.28f);
                // Snap within 0.03, since the easing only approaches its target.
                if (Math.Abs(g - v) < 0.03f) v = g; else moving = true;
                // Fully faded-out keys leave both maps, so Get returns 0 and idle keys do not pile
                // up.
                if (v <= 0f && g <= 0f) { cur.Remove(k); goal.Remove(k); } else cur[k] = v;
            }
            if (!owner.IsDisposed) owner.Invalidate();
            if (!moving) timer.Stop();
        }
    }
}
