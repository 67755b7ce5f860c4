// Stand-in for the Unity engine's player loop and its static services (UnityEngine is not on this
// machine): frames, lifecycle, coroutines, scene loads, Time, Input, Screen, Application, Debug,
// Resources, Physics.Raycast and Camera. No rendering and no physics engine: Raycast tests boxes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Advertisements;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	// The host's side of the engine: it runs frames and hands over one builder per scene name.
	internal static class Engine
	{
		internal static List<GameObject> objects = new List<GameObject> ();
		internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour> ();
		internal static List<Coroutine> coroutines = new List<Coroutine> ();
		internal static List<GameObject> toDestroy = new List<GameObject> ();
		internal static List<Action> nextFrame = new List<Action> ();
		internal static Dictionary<string, Action> scenes = new Dictionary<string, Action> ();
		internal static string sceneToLoad, activeScene = "";
		static int frame;
		static double time;

		// Destroys every object and forgets all state, for a fresh start of the program.
		internal static void Reset ()
		{
			foreach (GameObject g in objects.ToArray ())
				Kill (g);
			foreach (var list in new System.Collections.IList[] { objects, behaviours, coroutines, toDestroy, nextFrame })
				list.Clear ();
			scenes.Clear ();
			Resources.assets.Clear ();
			sceneToLoad = null;
			activeScene = "";
			time = 0;
			Time.timeScale = 1;
			Input.deviceOrientation = DeviceOrientation.Unknown;
			Advertisement.Reset ();
			SceneManager.Reset ();
			DG.Tweening.DOTween.tweens.Clear ();
			Messenger.Reset ();
		}

		internal static IEnumerable<GameObject> Live ()
		{
			return objects.Where (g => g.inScene && g.activeInHierarchy).ToArray ();
		}

		internal static void Guard (Action a)
		{
			try {
				a ();
			} catch (Exception e) {
				while (e is System.Reflection.TargetInvocationException && e.InnerException != null)
					e = e.InnerException;
				Debug.LogError (string.Join (" ", e.ToString ().Split ('\n').Take (2)).Replace ("\r", ""));
			}
		}

		// Awake then OnEnable for each script of the objects that have just become active.
		internal static void Enable (GameObject g)
		{
			if (!g.inScene || !g.activeInHierarchy)
				return;
			foreach (GameObject o in g.Tree ().Where (o => o.activeInHierarchy).ToArray ()) {
				foreach (MonoBehaviour b in o.components.OfType<MonoBehaviour> ().ToArray ()) {
					if (!b.awoken) {
						b.awoken = true;
						b.Send ("Awake");
					}
					if (!b.destroyed && !b.enabledCalled && o.activeInHierarchy) {
						b.enabledCalled = true;
						b.Send ("OnEnable");
					}
				}
			}
		}

		internal static void Disable (GameObject g)
		{
			foreach (MonoBehaviour b in g.Tree ().SelectMany (o => o.components).OfType<MonoBehaviour> ().ToArray ()) {
				if (b.enabledCalled) {
					b.enabledCalled = false;
					b.Send ("OnDisable");
				}
			}
		}

		internal static void Kill (GameObject g)
		{
			if (g.destroyed)
				return;
			Disable (g);
			foreach (GameObject o in g.Tree ().ToArray ()) {
				o.destroyed = true;
				foreach (Component c in o.components)
					c.destroyed = true;
				objects.Remove (o);
				behaviours.RemoveAll (b => b.gameObject == o);
			}
			g.transform.SetParent (null, false);
		}

		internal static void Resume (Coroutine co)
		{
			bool more = false;
			Guard (() => more = co.routine.MoveNext ());
			coroutines.Remove (co);
			if (!more)
				return;
			var wait = co.routine.Current as WaitForSeconds;
			co.wakeAt = wait == null ? 0 : time + wait.seconds;
			co.frame = frame;
			coroutines.Add (co);
		}

		static bool Runs (MonoBehaviour b)
		{
			return !b.destroyed && b.enabledCalled && b.gameObject.inScene && b.gameObject.activeInHierarchy;
		}

		// One frame: Start, Update, coroutines, tweens, then the end-of-frame destroys and scene load.
		internal static void Frame (float step)
		{
			frame++;
			Time.deltaTime = step * Time.timeScale;
			time += Time.deltaTime;
			Time.time = (float)time;
			Action[] pending = nextFrame.ToArray ();
			nextFrame.Clear ();
			foreach (Action a in pending)
				Guard (a);
			MonoBehaviour[] starting;
			while ((starting = behaviours.Where (b => Runs (b) && !b.started).ToArray ()).Length > 0) {
				foreach (MonoBehaviour b in starting) {
					b.started = true;
					b.Send ("Start");
				}
			}
			foreach (MonoBehaviour b in behaviours.ToArray ())
				if (Runs (b) && b.started)
					b.Send ("Update");
			foreach (Coroutine co in coroutines.ToArray ()) {
				if (!coroutines.Contains (co) || co.frame == frame || time < co.wakeAt - 1e-6)
					continue;
				if (co.owner == null || !co.owner.gameObject.activeInHierarchy)
					coroutines.Remove (co);
				else
					Resume (co);
			}
			DG.Tweening.DOTween.Update (Time.deltaTime);
			foreach (GameObject g in toDestroy.ToArray ())
				Kill (g);
			toDestroy.Clear ();
			if (sceneToLoad != null)
				LoadScene ();
			Input.keysDown.Clear ();
			Input.touches.Clear ();
		}

		static void LoadScene ()
		{
			activeScene = sceneToLoad;
			sceneToLoad = null;
			foreach (GameObject g in objects.ToArray ())
				if (g.transform.parent == null && g.inScene && !g.kept)
					Kill (g);
			scenes [activeScene] ();
			SceneManager.Loaded (new Scene { name = activeScene });
		}
	}

	public static class Time
	{
		public static float deltaTime { get; internal set; }
		public static float time { get; internal set; }
		public static float timeScale = 1;
	}

	/// <summary>
	/// This enum holds only these seven keys, so "key" with any other name fails to parse, whereas
	/// Unity's KeyCode lists every key.
	/// </summary>
	public enum KeyCode { None, Escape, R, UpArrow, DownArrow, LeftArrow, RightArrow }

	public enum DeviceOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, FaceUp, FaceDown }

	public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

	public struct Touch
	{
		public Vector2 position;
		public TouchPhase phase;
	}

	// What the host says for the current frame; keys and touches last one frame.
	public static class Input
	{
		internal static HashSet<KeyCode> keysDown = new HashSet<KeyCode> ();
		internal static List<Touch> touches = new List<Touch> ();

		public static DeviceOrientation deviceOrientation { get; internal set; }
		public static int touchCount { get { return touches.Count; } }

		public static bool GetKeyDown (KeyCode key)
		{
			return keysDown.Contains (key);
		}

		public static Touch GetTouch (int index)
		{
			return touches [index];
		}
	}

	public static class Screen
	{
		/// <summary>
		/// The size is fixed at 1080 by 1920 in this stub, whereas Unity reports the real window or
		/// device resolution.
		/// </summary>
		public static int width = 1080, height = 1920;
	}

	public static class Application
	{
		public static string dataPath { get; internal set; }
		public static string persistentDataPath { get; internal set; }
	}

	public static class Debug
	{
		public static void Log (object message)
		{
			Console.WriteLine (message);
		}

		public static void LogError (object message)
		{
			Console.WriteLine ("error: " + message);
		}

		/// <summary>
		/// This draws nothing, whereas Unity draws the ray in the Scene view.
		/// </summary>
		public static void DrawRay (Vector3 start, Vector3 dir)
		{
		}
	}

	public static class Resources
	{
		internal static Dictionary<string, Object> assets = new Dictionary<string, Object> ();

		public static Object Load (string path)
		{
			Object asset;
			return assets.TryGetValue (path, out asset) ? asset : null;
		}

		public static Object Load (string path, Type type)
		{
			Object asset = Load (path);
			return type.IsInstanceOfType (asset) ? asset : null;
		}

		public static T Load<T> (string path) where T : Object
		{
			return Load (path) as T;
		}

		// A new prefab, kept out of the scene, for the host to fill.
		internal static GameObject Prefab (string path)
		{
			var prefab = new GameObject (path.Substring (path.LastIndexOf ('/') + 1)) { asset = true };
			assets [path] = prefab;
			return prefab;
		}
	}

	public class Collider : Component
	{
	}

	public class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = Vector3.one;
	}

	public struct RaycastHit
	{
		public Collider collider;
		public float distance;
	}

	public static class Physics
	{
		const float Edge = 1e-4f;

		// The nearest box of an active scene object that the ray touches within maxDistance, edges
		// included; boxes that hold the origin and boxes scaled to zero are left out.
		public static bool Raycast (Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance)
		{
			hit = new RaycastHit { distance = float.MaxValue };
			float length = (float)Math.Sqrt (direction.x * direction.x + direction.y * direction.y + direction.z * direction.z);
			float[] o = { origin.x, origin.y, origin.z }, d = { direction.x / length, direction.y / length, direction.z / length };
			foreach (BoxCollider box in Engine.Live ().SelectMany (g => g.components.OfType<BoxCollider> ())) {
				Transform t = box.transform;
				if (t.lossyScale == Vector3.zero)
					continue;
				Vector3 scale = t.lossyScale;
				Vector3 c = t.position + t.rotation * Vector3.Scale (scale, box.center);
				Vector3 ax = t.rotation * new Vector3 (scale.x * box.size.x / 2, 0, 0);
				Vector3 ay = t.rotation * new Vector3 (0, scale.y * box.size.y / 2, 0);
				Vector3 az = t.rotation * new Vector3 (0, 0, scale.z * box.size.z / 2);
				float[] center = { c.x, c.y, c.z };
				// These half sizes are the axis-aligned bounds of the rotated box, so a rotated
				// box is tested as the larger upright box around it, whereas Unity tests the
				// turned box itself. Only BoxColliders are tested, and each is widened by Edge on
				// every side.
				float[] half = {
					Math.Abs (ax.x) + Math.Abs (ay.x) + Math.Abs (az.x) + Edge,
					Math.Abs (ax.y) + Math.Abs (ay.y) + Math.Abs (az.y) + Edge,
					Math.Abs (ax.z) + Math.Abs (ay.z) + Math.Abs (az.z) + Edge
				};
				float near = 0, far = maxDistance + Edge;
				bool inside = true;
				for (int i = 0; i < 3 && near <= far; i++) {
					float lo = center [i] - half [i] - o [i], hi = center [i] + half [i] - o [i];
					inside &= lo <= 0 && hi >= 0;
					if (Math.Abs (d [i]) < 1e-9f) {
						if (lo > 0 || hi < 0)
							far = -1;
					} else {
						near = Math.Max (near, Math.Min (lo / d [i], hi / d [i]));
						far = Math.Min (far, Math.Max (lo / d [i], hi / d [i]));
					}
				}
				if (!inside && near <= far && near < hit.distance)
					hit = new RaycastHit { collider = box, distance = near };
			}
			if (hit.collider == null)
				hit.distance = 0;
			return hit.collider != null;
		}
	}

	public class Camera : Component
	{
		public float orthographicSize = 5;

		public static Camera main {
			get { return Engine.Live ().Where (g => g.tag == "MainCamera").Select (g => g.GetComponent<Camera> ()).FirstOrDefault (c => c != null); }
		}
	}
}

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name { get; internal set; }
	}

	public enum LoadSceneMode { Single, Additive }

	// LoadScene takes effect at the end of the frame: the scene's objects are destroyed but those
	// kept by DontDestroyOnLoad, the host's builder makes the new ones, then sceneLoaded fires.
	public static class SceneManager
	{
		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

		/// <summary>
		/// This only records the name. The old scene is removed and the new one built at the end of
		/// the current Engine.Frame, after Update, coroutines and tweens, whereas Unity completes
		/// the load in the next frame.
		/// </summary>
		public static void LoadScene (string sceneName)
		{
			Engine.sceneToLoad = sceneName;
		}

		public static Scene GetActiveScene ()
		{
			return new Scene { name = Engine.activeScene };
		}

		internal static void Loaded (Scene scene)
		{
			if (sceneLoaded != null)
				foreach (UnityAction<Scene, LoadSceneMode> handler in sceneLoaded.GetInvocationList ())
					Engine.Guard (() => handler (scene, LoadSceneMode.Single));
		}

		internal static void Reset ()
		{
			sceneLoaded = null;
		}
	}
}
