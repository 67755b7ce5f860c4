// The example host: it does Unity's part for the scripts of src/ with the stand-ins of stubs/. It
// builds the two scenes and the prefabs they load (plain placeholders, no art or sound), runs
// frames of 1/60 s and turns typed lines into key presses, touches and UI clicks.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Rotorz.Demos.HatGuyDemo;
using UnityEngine;
using UnityEngine.Advertisements;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Every typed command goes through Line, which runs at most one frame per call, except wait, which
/// runs many; Start must have run first so that the scene builders and prefabs are registered.
/// </summary>
public static class Host
{
	/// <summary>
	/// Seconds given to wait are turned into frames of this length: wait 0.5 gives Math.Round(0.5 *
	/// 60) = 30 frames.
	/// </summary>
	const float FrameTime = 1f / 60;

	// The level scene's UI: each panel with the Texts and Buttons GameManager names; the dialogs
	// start hidden.
	static readonly string[][] panels = {
		new[] { "finalScore" },
		new[] { "panelNextLevel", "levelBestNumber", "levelBonusNumber", "btnPlayNext", "btnResetNLevel" },
		new[] { "panelPauseLevel", "btnResetPLevel" },
		new[] { "panelUndo", "btnUseUndo", "btnTokenUndo" },
		new[] { "panelLives", "btnUseReset", "btnTokenReset" },
		new[] { "panelShop" },
		new[] { "panelEndGame" },
		new[] { "panelHud", "scoreNumber", "undoNumber", "livesNumber", "tokenNumber", "btnUndo", "btnPause" },
		new[] { "panelTutuorial" },
		new[] { "panelBlocker" },
	};

	/// <summary>
	/// Each entry is "button method": BuildLevel finds the Button in the GameManager field named
	/// first and binds a listener to the GameManager instance method named second, which must
	/// return void and take no arguments to fit UnityAction.
	/// </summary>
	static readonly string[] clicks = {
		"btnUndo UndoMove", "btnUseUndo UseUndo", "btnTokenUndo BuyUndo", "btnPause ShowPauseDialog", "btnResetNLevel ResetLevel",
		"btnResetPLevel ResetLevel", "btnUseReset UseLive", "btnTokenReset BuyLive", "btnPlayNext LevelCompleted"
	};

	// Starts the program afresh: saved preferences in saveFolder, the menu scene loaded.
	public static void Start (string saveFolder, bool debug = false)
	{
		// Reset comes first so that a repeated Start drops the objects, prefabs, tweens and
		// listeners of the earlier run before any new ones are made.
		Engine.Reset ();
		PHreferences.DEBUG = debug;
		Application.dataPath = Directory.GetCurrentDirectory ();
		// CreateDirectory makes the folder if it is missing and returns the existing one
		// otherwise; FullName makes the path absolute, so PHreferences writes its file there.
		Application.persistentDataPath = Directory.CreateDirectory (saveFolder).FullName;

		// For example, level_tut1 has 5 by 3 cells, a spawn point at (2, 0, 2) and two green
		// pieces at local (3, 2) and (5, 2).
		Level ("level_tut1", 5, 3, 2, 2, "green 3 2", "green 5 2");
		Level ("level_2", 5, 5, 1, 3, "red 2 1", "red 5 1", "blue 3 4", "blue 5 4");
		GameObject player = Resources.Prefab ("player_root");
		// The mesh child sits at the prefab's origin; PlayerController turns this child, not the
		// root, toward each move.
		player.AddComponent<PlayerController> ().playerMesh = Child (player, "player_mesh", Vector3.zero);
		Resources.Prefab ("ConnectParticle").AddComponent<AutoKillParticle> ();
		GameObject button = Resources.Prefab ("Button_x");
		button.AddComponent<Button> ().interactable = false;
		Child (button, "label", Vector3.zero).AddComponent<Text> ();
		Resources.Prefab ("hand_tut1");
		// The clips are stored as assets under their own names, so SoundManager's
		// Resources.Load<AudioClip>(clipName) finds them.
		foreach (string clip in new[] { "interlogic_match", "interlogic_element_spawn" })
			Resources.assets [clip] = new AudioClip { name = clip };

		// The builders must be registered before LoadScene. LoadScene only records the name, so
		// the first frame builds the menu at its end, and the second frame runs Start on the new
		// scripts.
		Engine.scenes ["mainmenu"] = BuildMenu;
		Engine.scenes ["level"] = BuildLevel;
		SceneManager.LoadScene ("mainmenu");
		Engine.Frame (FrameTime);
		Engine.Frame (FrameTime);
	}

	static GameObject Child (GameObject parent, string name, Vector3 localPosition)
	{
		var child = new GameObject (name);
		// Passing false keeps the parent's transform out of the child's local values, so the
		// localPosition set next is relative to the parent.
		child.transform.SetParent (parent.transform, false);
		child.transform.localPosition = localPosition;
		return child;
	}

	// A board of cells 1..sizeX by 1..sizeZ walled round, and its pieces ("name x z") under a root
	// turned 90 degrees about x, so that a piece's local +y is world +z. No piece stands at the
	// origin, since UndoMove reads a zero position as a vanished piece.
	static void Level (string name, int sizeX, int sizeZ, int spawnX, int spawnZ, params string[] pieces)
	{
		GameObject board = Resources.Prefab ("levels/" + name);
		Child (board, "spawn_point", new Vector3 (spawnX, 0, spawnZ));
		// Worked example for level_tut1 (5 by 3): midX = 3 and midZ = 2. The side walls at x = 0
		// and x = 6 are 1 by 5 long in z and span z from -0.5 to 4.5. The end walls at z = 0 and z
		// = 4 are 7 long in x, so they close the corners.
		float midX = (sizeX + 1) / 2f, midZ = (sizeZ + 1) / 2f;
		Wall (board, new Vector3 (0, 0, midZ), new Vector3 (1, 1, sizeZ + 2));
		Wall (board, new Vector3 (sizeX + 1, 0, midZ), new Vector3 (1, 1, sizeZ + 2));
		Wall (board, new Vector3 (midX, 0, 0), new Vector3 (sizeX + 2, 1, 1));
		Wall (board, new Vector3 (midX, 0, sizeZ + 1), new Vector3 (sizeX + 2, 1, 1));

		GameObject collect = Resources.Prefab ("levels/" + name + "_collect");
		// With this rotation, the piece "green 3 2" at local (3, 2, 0) ends up at world (3, 0, 2),
		// level with the player on the board.
		collect.transform.localRotation = Quaternion.Euler (90, 0, 0);
		foreach (string[] piece in pieces.Select (p => p.Split (' '))) {
			GameObject item = Child (collect, piece [0], new Vector3 (int.Parse (piece [1]), int.Parse (piece [2]), 0));
			// PlayerController pushes only colliders tagged Item. The BoxCollider is what its
			// raycast hits, so without it the player would walk through the piece.
			item.tag = "Item";
			item.AddComponent<BoxCollider> ();
			item.AddComponent<ItemController> ();
		}
	}

	static void Wall (GameObject board, Vector3 position, Vector3 size)
	{
		GameObject wall = Child (board, "wall", position);
		// Any hit that is not tagged Item stops the player's move, so walls need only a tag and a
		// box.
		wall.tag = "Wall";
		wall.AddComponent<BoxCollider> ().size = size;
	}

	static T Add<T> (string name) where T : Component, new()
	{
		return new GameObject (name).AddComponent<T> ();
	}

	static void BuildMenu ()
	{
		// TokenManager's Start reads PHreferences.instance, which PHreferences' Awake sets; Start
		// runs only in a later frame, after every Awake.
		Add<PHreferences> ("PHreferences");
		Add<TokenManager> ("TokenManager");
		Add<AdsManager> ("AdsManager");
		Add<SocialManager> ("SocialManager");
		// SoundManager plays clips through GetComponent<AudioSource>, so the AudioSource must sit
		// on the same object.
		Add<AudioSource> ("SoundManager").gameObject.AddComponent<SoundManager> ();
		Add<MainMenuManager> ("MainMenuManager");
		new GameObject ("levels_group");
		var selector = new GameObject ("LevelSelector");
		// The selector stays inactive while LevelsList is filled, so its scripts are woken with
		// both levels already listed.
		selector.SetActive (false);
		LevelSelector levels = selector.AddComponent<LevelSelector> ();
		levels.LevelsList.Add ((GameObject)Resources.Load ("levels/level_tut1"));
		levels.LevelsList.Add ((GameObject)Resources.Load ("levels/level_2"));
		selector.SetActive (true);
	}

	static void BuildLevel ()
	{
		// The MainMenuCamera tag is what Camera.main looks for.
		Add<Camera> ("Main Camera").gameObject.AddComponent<CameraFollow> ().tag = "MainCamera";
		Add<HatGuyTouchButton> ("TouchButton");
		var manager = new GameObject ("GameManager");
		manager.SetActive (false);
		GameManager game = manager.AddComponent<GameManager> ();
		game.PlayerMesh = (GameObject)Resources.Load ("player_root");
		var canvas = new GameObject ("Canvas");
		foreach (string[] panel in panels) {
			GameObject group = Child (canvas, panel [0], Vector3.zero);
			// Only the HUD, tutorial and blocker panels start shown; every dialog panel starts
			// hidden.
			group.SetActive (new[] { "panelHud", "panelTutuorial", "panelBlocker" }.Contains (panel [0]));
			// Each panel name must be a public field of GameManager; otherwise GetField gives null
			// and SetValue throws.
			typeof(GameManager).GetField (panel [0]).SetValue (game, group);
			foreach (string name in panel.Skip (1)) {
				GameObject element = Child (group, name, Vector3.zero);
				FieldInfo field = typeof(GameManager).GetField (name);
				// A field of type Text gets a Text component; every other listed field gets a
				// Button.
				field.SetValue (game, field.FieldType == typeof(Text) ? (object)element.AddComponent<Text> () : element.AddComponent<Button> ());
			}
		}
		// The blocker is invisible and lets raycasts through, so it does not hide or catch
		// anything until GameManager changes it.
		CanvasGroup blocker = game.panelBlocker.AddComponent<CanvasGroup> ();
		blocker.alpha = 0;
		blocker.blocksRaycasts = false;
		foreach (string[] click in clicks.Select (c => c.Split (' ')))
			((Button)typeof(GameManager).GetField (click [0]).GetValue (game)).onClick.AddListener ((UnityAction)Delegate.CreateDelegate (typeof(UnityAction), game, click [1]));
		manager.SetActive (true);
	}

	// One typed line; every line but wait and an unknown one is followed by one frame.
	public static void Line (string line)
	{
		// Repeated spaces are collapsed, and a blank line is ignored without running a frame.
		string[] words = line.Split (new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0)
			return;
		try {
			switch (words [0]) {
			case "up":
			case "down":
			case "left":
			case "right":
				// The word is capitalised and given "Arrow", so "up" becomes KeyCode.UpArrow; the
				// key lasts only the next frame.
				Input.keysDown.Add (Enum.Parse<KeyCode> (char.ToUpper (words [0] [0]) + words [0].Substring (1) + "Arrow"));
				break;
			case "key":
				Input.keysDown.Add (Enum.Parse<KeyCode> (words [1]));
				break;
			case "touch":
				Input.touches.Add (new Touch { position = new Vector2 (float.Parse (words [1]), float.Parse (words [2])), phase = TouchPhase.Began });
				break;
			case "orient":
				Input.deviceOrientation = Enum.Parse<DeviceOrientation> (words [1]);
				break;
			case "click":
				// The first active scene object with this name that has a Button is used. A button
				// that is not interactable is found but not clicked, and no error is printed.
				Button button = Engine.Live ().Where (g => g.name == words [1]).Select (g => g.GetComponent<Button> ()).FirstOrDefault (b => b != null);
				if (button == null)
					throw new ArgumentException ("no active button " + words [1]);
				if (button.interactable)
					button.onClick.Invoke ();
				break;
			case "skip":
				// The next ad shown reports Skipped instead of Finished.
				Advertisement.skipNext = true;
				break;
			case "wait":
				// wait returns without the extra frame that other lines get.
				for (int i = (int)Math.Round (float.Parse (words [1]) * 60); i > 0; i--)
					Engine.Frame (FrameTime);
				return;
			case "show":
				Console.WriteLine ("scene " + SceneManager.GetActiveScene ().name);
				// Only root objects are listed here; Show then descends into the active children.
				foreach (GameObject root in Engine.Live ().Where (g => g.transform.parent == null))
					Show (root, "");
				break;
			default:
				Call (words);
				break;
			}
		} catch (Exception e) {
			// Methods called through reflection throw TargetInvocationException, so the inner
			// exception's message is printed. After any error no frame runs.
			Console.WriteLine ("error: " + (e.InnerException ?? e).Message);
			return;
		}
		Engine.Frame (FrameTime);
	}

	static void Show (GameObject shown, string indent)
	{
		// The line shows the world position, then the scale only when it is not one, then any Text
		// content and the Button's state.
		string line = indent + shown.name + " " + shown.transform.position;
		if (shown.transform.localScale != Vector3.one)
			line += " scale " + shown.transform.localScale;
		Text text = shown.GetComponent<Text> ();
		Button button = shown.GetComponent<Button> ();
		if (text != null)
			line += " text \"" + text.text + "\"";
		if (button != null)
			line += button.interactable ? " button" : " button (not interactable)";
		Console.WriteLine (line);
		foreach (Transform child in shown.transform.children.Where (c => c.gameObject.activeSelf))
			Show (child.gameObject, indent + "  ");
	}

	// Type.Member [argument]: the scene's component of that type, or the static member, as a UI
	// event would reach it; a method's result and a field's or property's value are printed.
	static void Call (string[] words)
	{
		string[] names = words [0].Split ('.');
		// The type is matched by its simple name among this assembly's types, and the first match
		// is used.
		Type type = typeof(Host).Assembly.GetTypes ().FirstOrDefault (t => t.Name == names [0]);
		// The name must be exactly Type.Member. For an overloaded method, the first member
		// returned is used.
		MemberInfo member = type == null || names.Length != 2 ? null : type.GetMember (names [1]).FirstOrDefault ();
		if (member == null)
			throw new ArgumentException ("unknown line: " + string.Join (" ", words));
		// A property is read through its getter. A property without one leaves method null.
		var method = member as MethodInfo ?? (member as PropertyInfo)?.GetMethod;
		var field = member as FieldInfo;
		bool isStatic = field != null ? field.IsStatic : method.IsStatic;
		// An instance member acts on the first object of that type that FindObjectsOfType returns.
		object target = isStatic ? null : UnityEngine.Object.FindObjectsOfType (type).FirstOrDefault ();
		if (target == null && !isStatic)
			throw new ArgumentException ("no active " + type.Name);
		object result;
		if (field != null)
			result = field.GetValue (target);
		else {
			// Each parameter takes the next word, converted to its type:
			// "MainMenuManager.OnStartClick 2" passes the int 2. Too few words throw, and Line
			// prints the error.
			object[] args = method.GetParameters ().Select ((p, i) => Convert.ChangeType (words [i + 1], p.ParameterType)).ToArray ();
			result = method.Invoke (target, args);
			if (method.ReturnType == typeof(void))
				return;
		}
		// A string array prints one element per line; any other result prints through its
		// ToString.
		Console.WriteLine (result is string[] ? string.Join (Environment.NewLine, (string[])result) : result);
	}
}
