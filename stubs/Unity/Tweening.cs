// Stand-in for DOTween (DG.Tweening): tweens move values over the frames, linearly, and call
// OnComplete when done, on a later frame than the call that made them. A tween whose target is
// destroyed is dropped without completing.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public class Tween
    {
        internal float delay, duration, elapsed;
        internal TweenCallback onComplete;
        internal UnityEngine.Object target;
        internal bool completed, inSequence, started;
        readonly Action begin;
        readonly Action<float> apply;

        internal Tween(UnityEngine.Object target, float duration, Action begin, Action<float> apply)
        {
            this.target = target;
            this.duration = duration;
            this.begin = begin;
            this.apply = apply;
        }

        internal virtual bool targetGone { get { return target is not null && target == null; } }
        internal float end { get { return delay + duration; } }

        /// <summary>Moves the tween to its local time t, completing it at its end.</summary>
        internal virtual void goTo(float t)
        {
            if (completed || t < delay) return;
            if (!started)
            {
                started = true;
                begin?.Invoke();
            }
            // Progress is linear in time, whereas DOTween's default ease is OutQuad, so values
            // partway through differ.
            float f = duration <= 0 ? 1 : Mathf.Clamp01((t - delay) / duration);
            apply?.Invoke(f);
            if (f >= 1)
            {
                completed = true;
                onComplete?.Invoke();
            }
        }
    }

    public class Tweener : Tween
    {
        internal Tweener(UnityEngine.Object target, float duration, Action begin, Action<float> apply) : base(target, duration, begin, apply) { }
    }

    public class Sequence : Tween
    {
        readonly List<KeyValuePair<float, Tween>> items = new List<KeyValuePair<float, Tween>>();

        internal Sequence() : base(null, 0, null, null) { }

        internal override bool targetGone
        {
            get
            {
                foreach (var i in items)
                    if (i.Value.targetGone) return true;
                return false;
            }
        }

        public Sequence Append(Tween t) { return Insert(duration, t); }

        public Sequence Insert(float at, Tween t)
        {
            DOTween.tweens.Remove(t);
            t.inSequence = true;
            items.Add(new KeyValuePair<float, Tween>(at, t));
            duration = Math.Max(duration, at + t.end);
            return this;
        }

        internal override void goTo(float t)
        {
            if (completed || t < delay) return;
            foreach (var i in items.ToArray()) i.Value.goTo(t - delay - i.Key);
            if (t - delay >= duration)
            {
                completed = true;
                onComplete?.Invoke();
            }
        }
    }

    public static class DOTween
    {
        internal static readonly List<Tween> tweens = new List<Tween>();
        static readonly List<Tween> pending = new List<Tween>();

        public static Sequence Sequence()
        {
            var s = new Sequence();
            pending.Add(s);
            return s;
        }

        internal static Tweener add(UnityEngine.Object target, float duration, Action begin, Action<float> apply)
        {
            var t = new Tweener(target, duration, begin, apply);
            pending.Add(t);
            return t;
        }

        /// <summary>Tweens made during the last frame start now, so none completes inside the call that made it.</summary>
        internal static void step(float dt)
        {
            // The host advances tweens by calling step, whereas DOTween drives them from its own
            // per-frame update.
            foreach (var t in tweens.ToArray())
            {
                if (t.targetGone) { tweens.Remove(t); continue; }
                t.elapsed += dt;
                t.goTo(t.elapsed);
                if (t.completed) tweens.Remove(t);
            }
            foreach (var t in pending)
                if (!t.inSequence) tweens.Add(t);
            pending.Clear();
        }
    }

    public static class TweenExtensions
    {
        /// <summary>Stops the tween where it is; it does not complete.</summary>
        public static void Kill(this Tween t)
        {
            t.completed = true;
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            t.delay = delay;
            return t;
        }
    }

    public static class ShortcutExtensions
    {
        static Tweener move(Transform t, float duration, Func<Vector3> to)
        {
            Vector3 from = default;
            return DOTween.add(t, duration, () => from = t.position, f => t.position = Vector3.Lerp(from, to(), f));
        }

        public static Tweener DOMove(this Transform t, Vector3 to, float duration)
        {
            return move(t, duration, () => to);
        }

        public static Tweener DOMoveY(this Transform t, float y, float duration)
        {
            return move(t, duration, () => new Vector3(t.position.x, y, t.position.z));
        }

        public static Tweener DOScale(this Transform t, Vector3 to, float duration)
        {
            Vector3 from = default;
            return DOTween.add(t, duration, () => from = t.localScale, f => t.localScale = Vector3.Lerp(from, to, f));
        }

        public static Tweener DOAnchorPos(this RectTransform t, Vector2 to, float duration)
        {
            Vector2 from = default;
            return DOTween.add(t, duration, () => from = t.anchoredPosition, f => t.anchoredPosition = Vector3.Lerp(from, to, f));
        }

        public static Tweener DOFade(this CanvasGroup g, float to, float duration)
        {
            float from = 0;
            return DOTween.add(g, duration, () => from = g.alpha, f => g.alpha = Mathf.Lerp(from, to, f));
        }
    }
}
