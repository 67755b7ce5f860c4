// Stand-in for DOTween (DG.Tweening; not served by any registry here): a small working
// replacement of the calls the scripts make. Tweens advance each frame with scaled time, reach
// exactly their end value, then call OnComplete; a tween whose target was destroyed is dropped.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
	public delegate void TweenCallback ();

	public delegate T DOGetter<T> ();

	public delegate void DOSetter<T> (T value);

	public enum Ease { Linear, OutQuad, InOutSine, InOutExpo, OutSine }

	public class Tween
	{
		internal float duration, delay, elapsed;
		internal Ease ease = Ease.OutQuad;
		internal TweenCallback onComplete;
		internal UnityEngine.Object target;
		internal Action begin;
		internal Action<float> apply;
		bool begun;

		public Tween SetEase (Ease ease)
		{
			this.ease = ease;
			return this;
		}

		public Tween OnComplete (TweenCallback action)
		{
			onComplete = action;
			return this;
		}

		public Tween SetDelay (float delay)
		{
			this.delay = delay;
			return this;
		}

		public Tween Play ()
		{
			return this;
		}

		// Plays dt seconds; returns the time left over once finished, or -1 while still playing.
		internal float Advance (float dt)
		{
			if ((object)target != null && target == null)
				return dt;
			if (delay > 0) {
				delay -= dt;
				if (delay > 0)
					return -1;
				dt = -delay;
				delay = 0;
			}
			if (!begun) {
				begun = true;
				begin ();
			}
			float left = Run (dt);
			if (left >= 0 && onComplete != null)
				onComplete ();
			return left;
		}

		internal virtual float Run (float dt)
		{
			elapsed += dt;
			float t = elapsed / duration;
			apply (t >= 1 ? 1 : Eval (t));
			return t >= 1 ? elapsed - duration : -1;
		}

		float Eval (float t)
		{
			switch (ease) {
			case Ease.Linear:
				return t;
			case Ease.InOutSine:
				return (float)(1 - Math.Cos (Math.PI * t)) / 2;
			case Ease.InOutExpo:
				return t < 0.5f ? (float)Math.Pow (2, 20 * t - 10) / 2 : (float)(2 - Math.Pow (2, 10 - 20 * t)) / 2;
			case Ease.OutSine:
				return (float)Math.Sin (Math.PI * t / 2);
			default:
				return 1 - (1 - t) * (1 - t);
			}
		}
	}

	// Plays its parts one after another, after its delay.
	public class Sequence : Tween
	{
		List<object> parts = new List<object> ();

		public Sequence Append (Tween tween)
		{
			DOTween.tweens.Remove (tween);
			parts.Add (tween);
			return this;
		}

		public Sequence AppendCallback (TweenCallback callback)
		{
			parts.Add (callback);
			return this;
		}

		internal override float Run (float dt)
		{
			while (parts.Count > 0) {
				var callback = parts [0] as TweenCallback;
				if (callback != null)
					callback ();
				else if ((dt = ((Tween)parts [0]).Advance (dt)) < 0)
					return -1;
				parts.RemoveAt (0);
			}
			return dt;
		}
	}

	public static class DOTween
	{
		internal static List<Tween> tweens = new List<Tween> ();

		public static Sequence Sequence ()
		{
			return Add (new Sequence { begin = () => { } });
		}

		public static Tween To (DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
		{
			float start = 0;
			return Add (new Tween { duration = duration, begin = () => start = getter (), apply = t => setter (t >= 1 ? endValue : start + (endValue - start) * t) });
		}

		internal static T Add<T> (T tween) where T : Tween
		{
			tweens.Add (tween);
			return tween;
		}

		internal static void Update (float dt)
		{
			foreach (Tween tween in tweens.ToArray ())
				if (tweens.Contains (tween) && tween.Advance (dt) >= 0)
					tweens.Remove (tween);
		}
	}

	public static class ShortcutExtensions
	{
		public static Tween DOScale (this Transform target, Vector3 endValue, float duration)
		{
			Vector3 start = Vector3.zero;
			return DOTween.Add (new Tween { target = target, duration = duration, begin = () => start = target.localScale,
				apply = t => target.localScale = t >= 1 ? endValue : start + (endValue - start) * t });
		}

		// Moves from where the tween begins to there plus byValue; concurrent moves are not blended.
		public static Tween DOBlendableLocalMoveBy (this Transform target, Vector3 byValue, float duration, bool snapping)
		{
			Vector3 start = Vector3.zero;
			return DOTween.Add (new Tween { target = target, duration = duration, begin = () => start = target.localPosition,
				apply = t => target.localPosition = start + byValue * t });
		}
	}
}
