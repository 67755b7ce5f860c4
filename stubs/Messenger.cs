// Stand-in for the Messenger event bus the scripts talk through (outside code, written from its
// callers). Broadcasting a message nobody listens to does nothing. At each scene load the
// listeners of every message not marked permanent are cleared.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

public static class Messenger
{
	static Dictionary<string, Delegate> listeners = new Dictionary<string, Delegate> ();
	static HashSet<string> permanent = new HashSet<string> ();

	static Messenger ()
	{
		Reset ();
	}

	internal static void Reset ()
	{
		listeners.Clear ();
		permanent.Clear ();
		SceneManager.sceneLoaded -= Cleanup;
		SceneManager.sceneLoaded += Cleanup;
	}

	static void Cleanup (Scene scene, LoadSceneMode mode)
	{
		foreach (string message in listeners.Keys.Where (m => !permanent.Contains (m)).ToArray ())
			listeners.Remove (message);
	}

	public static void MarkAsPermanent (string message)
	{
		permanent.Add (message);
	}

	static void Add (string message, Delegate listener)
	{
		Delegate current;
		listeners.TryGetValue (message, out current);
		listeners [message] = Delegate.Combine (current, listener);
	}

	static void Remove (string message, Delegate listener)
	{
		Delegate current;
		if (listeners.TryGetValue (message, out current))
			listeners [message] = Delegate.Remove (current, listener);
	}

	public static void AddListener (string message, Action listener) { Add (message, listener); }
	public static void AddListener<T> (string message, Action<T> listener) { Add (message, listener); }
	public static void RemoveListener (string message, Action listener) { Remove (message, listener); }
	public static void RemoveListener<T> (string message, Action<T> listener) { Remove (message, listener); }

	public static void Broadcast (string message)
	{
		Delegate current;
		if (listeners.TryGetValue (message, out current) && current != null)
			((Action)current) ();
	}

	public static void Broadcast<T> (string message, T arg)
	{
		Delegate current;
		if (listeners.TryGetValue (message, out current) && current != null)
			((Action<T>)current) (arg);
	}
}
