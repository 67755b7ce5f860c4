// Stand-in for Unity's object model (UnityEngine is not on this machine): Object with Unity's null,
// GameObject, Component, Transform and MonoBehaviour, with only the members the scripts call.
// Prefabs are assets (Resources): nothing of theirs runs until Instantiate puts a copy in the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public virtual string name { get; set; }
		internal bool destroyed;

		// A destroyed object compares equal to null, as in Unity.
		public static bool operator == (Object a, Object b)
		{
			bool aNull = (object)a == null || a.destroyed;
			bool bNull = (object)b == null || b.destroyed;
			return aNull || bNull ? aNull && bNull : ReferenceEquals (a, b);
		}

		public static bool operator != (Object a, Object b) { return !(a == b); }
		public static implicit operator bool (Object o) { return o != null; }
		public override bool Equals (object o) { return base.Equals (o); }
		public override int GetHashCode () { return base.GetHashCode (); }
		/// <summary>
		/// This stub gives only the name; Unity's Object.ToString adds the type in parentheses
		/// after it.
		/// </summary>
		public override string ToString () { return name; }

		public static Object Instantiate (Object original)
		{
			// Only a GameObject can be passed here, unlike Unity, which also takes a component,
			// copies its GameObject and returns the copy's matching component.
			Transform t = ((GameObject)original).transform;
			return Instantiate (original, t.localPosition, t.localRotation);
		}

		public static Object Instantiate (Object original, Vector3 position, Quaternion rotation)
		{
			GameObject copy = Copy ((GameObject)original);
			copy.transform.position = position;
			copy.transform.rotation = rotation;
			copy.asset = false;
			Engine.Enable (copy);
			return copy;
		}

		// Copies the whole hierarchy, kept out of the scene until placed, with each component's
		// fields; a field that points into the copied hierarchy is pointed at the copy.
		static GameObject Copy (GameObject original)
		{
			var map = new Dictionary<Object, Object> ();
			GameObject copy = CopyTree (original, null, map);
			copy.name = original.name + "(Clone)";
			foreach (var pair in map) {
				if (!(pair.Key is Component) || pair.Key is Transform)
					continue;
				for (Type t = pair.Key.GetType (); t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType) {
					// This copies every instance field, private and non-serialized ones included,
					// and a List or other reference that is neither in the map nor ICloneable
					// stays shared with the original; Unity's Instantiate copies only serialized
					// fields and gives the copy its own lists.
					foreach (FieldInfo f in t.GetFields (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
						object v = f.GetValue (pair.Key);
						Object mapped;
						if (v is Object && map.TryGetValue ((Object)v, out mapped))
							v = mapped;
						else if (v is ICloneable)
							v = ((ICloneable)v).Clone ();
						f.SetValue (pair.Value, v);
					}
				}
			}
			return copy;
		}

		static GameObject CopyTree (GameObject source, Transform parent, Dictionary<Object, Object> map)
		{
			var copy = new GameObject (source.name) { tag = source.tag, active = source.active, asset = parent == null };
			map [source] = copy;
			map [source.transform] = copy.transform;
			copy.transform.SetParent (parent, false);
			copy.transform.localPosition = source.transform.localPosition;
			copy.transform.localRotation = source.transform.localRotation;
			copy.transform.localScale = source.transform.localScale;
			foreach (Component c in source.components.Skip (1))
				map [c] = copy.Attach ((Component)Activator.CreateInstance (c.GetType ()));
			foreach (Transform child in source.transform.children)
				CopyTree (child.gameObject, copy.transform, map);
			return copy;
		}

		public static void Destroy (Object obj)
		{
			// Only a GameObject is accepted here, so a Component fails the cast; Unity's Destroy
			// also takes a component and removes just that component.
			Engine.toDestroy.Add ((GameObject)obj);
		}

		public static void DestroyImmediate (Object obj)
		{
			Engine.Kill ((GameObject)obj);
		}

		public static void DontDestroyOnLoad (Object target)
		{
			GameObject g = target as GameObject ?? ((Component)target).gameObject;
			g.transform.root.gameObject.kept = true;
		}

		// Active scene objects for typeof(GameObject), else their components of that type.
		public static Object[] FindObjectsOfType (Type type)
		{
			if (type == typeof(GameObject))
				return Engine.Live ().ToArray ();
			Object[] found = Engine.Live ().SelectMany (g => g.components).Where (type.IsInstanceOfType).ToArray ();
			Array typed = Array.CreateInstance (type, found.Length);
			Array.Copy (found, typed, found.Length);
			return (Object[])typed;
		}
	}

	public class GameObject : Object
	{
		public string tag = "Untagged";
		internal List<Component> components = new List<Component> ();
		internal bool active = true, asset, kept;

		public GameObject (string name)
		{
			this.name = name;
			Attach (new Transform ());
			Engine.objects.Add (this);
		}

		public Transform transform { get { return (Transform)components [0]; } }
		public GameObject gameObject { get { return this; } }
		public bool activeSelf { get { return active; } }
		public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
		internal bool inScene { get { return !destroyed && !transform.root.gameObject.asset; } }

		public void SetActive (bool value)
		{
			bool was = activeInHierarchy;
			active = value;
			if (!was && activeInHierarchy)
				Engine.Enable (this);
			else if (was && !activeInHierarchy)
				Engine.Disable (this);
		}

		internal Component Attach (Component c)
		{
			c.gameObject = this;
			components.Add (c);
			if (c is MonoBehaviour)
				Engine.behaviours.Add ((MonoBehaviour)c);
			return c;
		}

		public T AddComponent<T> () where T : Component, new()
		{
			T c = (T)Attach (new T ());
			Engine.Enable (this);
			return c;
		}

		public T GetComponent<T> ()
		{
			return components.OfType<T> ().FirstOrDefault ();
		}

		public T GetComponentInChildren<T> ()
		{
			return GetComponentsInChildren<T> ().FirstOrDefault ();
		}

		// Depth first over the active objects of this hierarchy, this one included.
		public T[] GetComponentsInChildren<T> ()
		{
			return Tree ().Where (g => g.activeInHierarchy).SelectMany (g => g.components.OfType<T> ()).ToArray ();
		}

		internal IEnumerable<GameObject> Tree ()
		{
			return new[] { this }.Concat (transform.children.ToArray ().SelectMany (c => c.gameObject.Tree ()));
		}

		public static GameObject Find (string name)
		{
			// In this stub a name containing '/' is compared whole; Unity's GameObject.Find reads
			// it as a path through the hierarchy.
			return Engine.Live ().FirstOrDefault (g => g.name == name);
		}

		public static GameObject[] FindGameObjectsWithTag (string tag)
		{
			// A tag that is not defined gives an empty array in this stub, unlike Unity, which
			// throws.
			return Engine.Live ().Where (g => g.tag == tag).ToArray ();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
		public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }

		public T GetComponent<T> ()
		{
			return gameObject.GetComponent<T> ();
		}

		public T GetComponentInChildren<T> ()
		{
			return gameObject.GetComponentInChildren<T> ();
		}

		public T[] GetComponentsInChildren<T> ()
		{
			return gameObject.GetComponentsInChildren<T> ();
		}
	}

	// A child's world position is parent.position + parent.rotation * localPosition: the parent's
	// scale does not stretch it.
	public class Transform : Component
	{
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;
		Transform parentTransform;
		internal List<Transform> children = new List<Transform> ();

		public Transform parent { get { return parentTransform; } set { SetParent (value); } }
		public Transform root { get { return parent == null ? this : parent.root; } }
		public Vector3 lossyScale { get { return parent == null ? localScale : Vector3.Scale (parent.lossyScale, localScale); } }

		public Vector3 position {
			get { return parent == null ? localPosition : parent.position + parent.rotation * localPosition; }
			set { localPosition = parent == null ? value : Quaternion.Inverse (parent.rotation) * (value - parent.position); }
		}

		public Quaternion rotation {
			get { return parent == null ? localRotation : parent.rotation * localRotation; }
			set { localRotation = parent == null ? value : Quaternion.Inverse (parent.rotation) * value; }
		}

		public void SetParent (Transform parent)
		{
			SetParent (parent, true);
		}

		public void SetParent (Transform parent, bool worldPositionStays)
		{
			Vector3 p = position;
			Quaternion r = rotation;
			if (parentTransform != null)
				parentTransform.children.Remove (this);
			parentTransform = parent;
			if (parent != null)
				parent.children.Add (this);
			if (worldPositionStays) {
				position = p;
				rotation = r;
			}
		}
	}

	public class MonoBehaviour : Component
	{
		internal bool awoken, enabledCalled, started;

		public Coroutine StartCoroutine (IEnumerator routine)
		{
			var co = new Coroutine { owner = this, routine = routine };
			Engine.Resume (co);
			return co;
		}

		static Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo> ();

		// Calls Awake, OnEnable, Start, Update or OnDisable where the script has it; an exception is
		// printed and the game goes on, as in Unity.
		internal void Send (string message)
		{
			string key = GetType ().FullName + "." + message;
			MethodInfo m;
			if (!messages.TryGetValue (key, out m))
				messages [key] = m = GetType ().GetMethod (message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (m != null)
				Engine.Guard (() => m.Invoke (this, null));
		}
	}

	public class Coroutine
	{
		internal MonoBehaviour owner;
		internal IEnumerator routine;
		internal double wakeAt;
		internal int frame;
	}

	public class WaitForSeconds
	{
		internal float seconds;

		public WaitForSeconds (float seconds)
		{
			this.seconds = seconds;
		}
	}

	[AttributeUsage (AttributeTargets.Field)]
	public class HideInInspector : Attribute
	{
	}
}
