// Stand-in for Unity's UI and events (UnityEngine.UI, UnityEngine.Events; not on this machine):
// Text, Button and CanvasGroup hold their values; nothing is drawn. The host clicks Buttons.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction ();

	public delegate void UnityAction<T0, T1> (T0 arg0, T1 arg1);

	public class UnityEvent : ICloneable
	{
		List<UnityAction> calls = new List<UnityAction> ();

		public void AddListener (UnityAction call)
		{
			calls.Add (call);
		}

		public void Invoke ()
		{
			foreach (UnityAction call in calls.ToArray ())
				call ();
		}

		public object Clone ()
		{
			return new UnityEvent { calls = new List<UnityAction> (calls) };
		}
	}
}

namespace UnityEngine.UI
{
	public class Text : Component
	{
		public string text = "";
	}

	public class Button : Component
	{
		public bool interactable = true;
		public Events.UnityEvent onClick = new Events.UnityEvent ();
	}

	public class CanvasGroup : Component
	{
		public float alpha = 1;
		public bool blocksRaycasts = true;
	}
}
