/*
 * Runs one level-based puzzle scene. It keeps a single static instance, reads saved sound, level,
 * score, undo and life values from PHreferences in Start, and builds each level in the
 * LoadNextLevel coroutine from Resources prefabs with a DOTween spawn sequence. Each recorded
 * change of an element arrives through AddPosition into AllMoves, which UndoMove walks backwards
 * to restore positions. AfterDestroyItems decides whether a level is cleared or stuck, which leads
 * either to FinalScore and LevelCompleted or to GameEnd and the undo and reset dialogs. gameState
 * gates input and undo, while undo and life counts live on TokenManager and are written back to
 * PHreferences on level load, scene load and return to the menu.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Collections;
using System;
using System.Linq;
using DG.Tweening;

public class GameManager : MonoBehaviour
{

	/// <summary>
	/// Idle accepts input and undo. Pause is set while a dialog is open and while a level spawns.
	/// Finished is set once every item is gone. End is set after a dead end, and UndoMove still
	/// accepts it.
	/// </summary>
	public enum State
	{
		Idle,
		Pause,
		Finished,
		End
	}

	//Visualisation
	public GameObject PlayerMesh;
	/// <summary>
	/// Player, LevelX and ElementsCollection are the three instances LoadNextLevel creates for a
	/// level. ResetLevel and LevelCompleted destroy them together only when Player is non-null.
	/// </summary>
	GameObject Player;
	GameObject LevelX;
	GameObject ElementsCollection;
	/// <summary>
	/// Hand prefab instance that ShowTutorial places under the tutorial panel.
	/// </summary>
	GameObject Tutor;

	public GameObject panelBlocker;

	public GameObject finalScore;
	public GameObject panelEndGame;

	public GameObject panelHud;

	public bool soundEnabled;
	public bool musicEnabled;
	public Text scoreNumber;
	public Text levelBestNumber;
	public Text undoNumber;
	public Text livesNumber;
	public Text levelBonusNumber;
	public Button btnPlayNext;
	public Button btnResetNLevel;
	public Button btnResetPLevel;
	public Button btnUseReset;
	public Button btnTokenReset;
	public Button btnUndo;
	public Button btnUseUndo;
	public Button btnTokenUndo;
	public Button btnPause;

	public GameObject panelTutuorial;
	public GameObject panelNextLevel;
	public GameObject panelPauseLevel;
	public GameObject panelUndo;
	public GameObject panelLives;
	public GameObject panelShop;

	public Text tokenNumber;

	/// <summary>
	/// 1 to 4 for the four tutorial levels and 0 for any other level. LoadNextLevel sets it and
	/// ShowTutorial reads it.
	/// </summary>
	int tutorNo;
	/// <summary>
	/// One recorded change of an element's local transform. UndoMove restores the Before values. An
	/// After position of Vector3.zero sends UndoMove to the branch that brings back a zero-scaled
	/// element.
	/// </summary>
	public class Move
	{

		public string elementName;
		public Vector3 elementPositionBefore;
		public Quaternion elementRotationBefore;
		public Vector3 elementPositionAfter;
		public Quaternion elementRotationAfter;

	}

	//Execution
	private int undoPossibility = 2;
	/// <summary>
	/// 1-based index into LevelSelector.LevelsList. GetPrefs raises any stored value below 1 to 1.
	/// </summary>
	private int actualLevel = 1;
	public State gameState;
	/// <summary>
	/// Ordered from oldest to newest. It is replaced with an empty list on every level load and
	/// reset, and UndoMove removes entries from it.
	/// </summary>
	public List<Move> AllMoves = new List<Move>();
	int sumScore;
	/// <summary>
	/// Set to 0 when a level loads and computed in AfterDestroyItems only when the level is
	/// cleared.
	/// </summary>
	int levelScore;
	public bool isPlayingTutorial;

	/// <summary>
	/// Set by the rewarded-ad message. While it is true, BuyUndo and BuyLive skip the token charge.
	/// UndoMove and UseLive clear it again.
	/// </summary>
	bool adSeen;

	bool AchievementLogicBot;
	bool AchievementLogicMachine;
	bool AchievementLogicStreak;
	bool AchievementBlazeOfLogic;
	bool AchievementWillPower;

	/// <summary>
	/// Clean-completion streak, where 0 means broken. LoadNextLevel turns 0 into 1, FinalScore adds
	/// one to any non-zero value, and UndoMove and ResetLevel set it back to 0. Starting at 1, five
	/// clean completions give 6 (Logic Streak) and ten give 11 (Blaze of Logic).
	/// </summary>
	int withoutUndoRetry;
	/// <summary>
	/// Incremented on every ResetLevel call, whether or not a life is left.
	/// </summary>
	int thisLevelRetryCounter;

	/// <summary>
	/// Assigned in Awake. A second GameManager that finds it already set destroys itself.
	/// </summary>
	public static GameManager instance = null;

	/// <summary>
	/// Captured once per level by the "Item" tag, right after the level prefabs are instantiated.
	/// AfterDestroyItems treats any member scaled to zero as gone.
	/// </summary>
	private GameObject[] arrayOfObjects;

	/// <summary>
	/// Appends the move to the end of AllMoves. UndoMove always starts from the newest entry, so
	/// calls must arrive in the order the changes happened.
	/// </summary>
	public void AddPosition (string elementName, Vector3 posiBefore, Quaternion rotaBefore, Vector3 posiAfter, Quaternion rotaAfter)
	{

		AllMoves.Add (new Move{ elementName = elementName, elementPositionBefore = posiBefore, elementRotationBefore = rotaBefore, elementPositionAfter = posiAfter, elementRotationAfter = rotaAfter });

	}

	/// <summary>
	/// These Messenger subscriptions are paired with the removals in OnDisable.
	/// </summary>
	private void OnEnable ()
	{

		Messenger.AddListener<int> ("buy product", OnBuyProduct);
		Messenger.MarkAsPermanent ("buy product");
		Messenger.AddListener ("ad seen", OnAdSeen);
		Messenger.MarkAsPermanent ("ad seen");

		isPlayingTutorial = false;

	}

	private void OnDisable ()
	{
		SceneManager.sceneLoaded -= SceneLoaded;
		Messenger.RemoveListener<int> ("buy product", OnBuyProduct);
		Messenger.RemoveListener ("ad seen", OnAdSeen);

	}

	/// <summary>
	/// The quantity is not used. A purchase only re-evaluates the undo button.
	/// </summary>
	void OnBuyProduct (int quantity)
	{
		OnGotSomething ();
	}

	/// <summary>
	/// The ad reward goes to whichever dialog is open. An open undo panel gets a free undo through
	/// BuyUndo, and an open lives panel gets a free life and reset through BuyLive. Both skip the
	/// token charge because adSeen is now true.
	/// </summary>
	void OnAdSeen ()
	{
		adSeen = true;

		if (panelUndo.activeInHierarchy) {

			HideUndoDialog ();
			if (PHreferences.DEBUG) {
				Debug.Log ("OnAdSeen");
			}
			BuyUndo ();
		}

		if (panelLives.activeInHierarchy) {

			HideResetDialog ();
			BuyLive ();
		}
	}

	void ShowPositions ()
	{

		foreach (Move item in AllMoves) {

			if (PHreferences.DEBUG) {
				Debug.Log (AllMoves.IndexOf (item) + " item.name  " + item.elementName + " item.posiB " + item.elementPositionBefore.ToString () + " item.rotaB " + item.elementRotationBefore.ToString () + " item.posiA " + item.elementPositionAfter.ToString () + " item.rotaA " + item.elementRotationAfter.ToString ());
			}

		}  
	}

	/// <summary>
	/// The scene-load handler is added before the singleton check. A duplicate is destroyed
	/// afterwards, and its OnDisable removes that handler again.
	/// </summary>
	void Awake ()
	{

		if (PHreferences.DEBUG) {
			Debug.Log ("gm awake");
		}

		SceneManager.sceneLoaded += SceneLoaded;

		if (instance == null) {
			instance = this;
		} else if (instance != this) {
			Destroy (gameObject);
		}
	}


	/// <summary>
	/// GetPrefs reads PHreferences.instance and TokenManager.instance, so both must already exist
	/// when Start runs.
	/// </summary>
	void Start ()
	{
		GetPrefs ();
		AllMoves = new List<Move> ();
		gameState = State.Idle;
	}

	/// <summary>
	/// Loads persisted settings and counters into fields and into TokenManager.
	/// </summary>
	void GetPrefs ()
	{


		soundEnabled = PHreferences.instance.GetBool ("sound enabled", false);
		musicEnabled = PHreferences.instance.GetBool ("music enabled", false);

		// The HasKey checks run after the reads, so a key that was never saved turns sound and
		// music on.
		if (!PHreferences.instance.HasKey ("sound enabled")) {
			soundEnabled = true;
		}

		if (!PHreferences.instance.HasKey ("music enabled")) {
			musicEnabled = true;
		}

		actualLevel = PHreferences.instance.GetInt ("current level", false);
		sumScore = PHreferences.instance.GetInt ("sum score", false);

		// A missing "undos" key marks the first run. In that case 5 undos and 3 lives are seeded
		// and saved before the general read below.
		if (!PHreferences.instance.HasKey ("undos")) {
			TokenManager.instance.totalUndos = 5;
			TokenManager.instance.totalLives = 3;

			PHreferences.instance.SetInt ("undos", TokenManager.instance.totalUndos);
			PHreferences.instance.SetInt ("lives", TokenManager.instance.totalLives);

		}

		TokenManager.instance.totalUndos = PHreferences.instance.GetInt ("undos", true);
		TokenManager.instance.totalLives = PHreferences.instance.GetInt ("lives", true);

		if (PHreferences.DEBUG) {
			Debug.Log (actualLevel.ToString () + "|" + TokenManager.instance.totalLives.ToString () + "|" + TokenManager.instance.totalUndos.ToString ());
		}

		if (actualLevel <= 1) {
			actualLevel = 1;
		}
	}


	/// <summary>
	/// R opens the leaderboard, and Escape pauses only from Idle. A landscape orientation selects
	/// camera size 6.3 and a portrait one selects 15. Any other orientation, such as face up,
	/// leaves the size unchanged.
	/// </summary>
	void Update ()
	{
		if (Input.GetKeyDown (KeyCode.R)) {
			SocialManager.instance.LeaderBoard ();
		}
		if (Input.GetKeyDown (KeyCode.Escape)) {

			if (gameState == State.Idle) {
				ShowPauseDialog ();
			}

		}
		if (Input.deviceOrientation == DeviceOrientation.LandscapeLeft || Input.deviceOrientation == DeviceOrientation.LandscapeRight) {
			Camera.main.orthographicSize = 6.3f;
		} else if (Input.deviceOrientation == DeviceOrientation.Portrait || Input.deviceOrientation == DeviceOrientation.PortraitUpsideDown) {
			Camera.main.orthographicSize = 15;
		}

	}

	/// <summary>
	/// Reuses the next-level panel as a menu with the Play Next button hidden.
	/// </summary>
	public void ShowMenuDialog ()
	{

		ShowBlocker ();
		panelNextLevel.SetActive (true);

		btnPlayNext.gameObject.SetActive (false);
		gameState = State.Pause;
		// CheckRetryButton only acts on a visible panel, so it has to run after the panel is
		// activated.
		CheckRetryButton ();
	}

	public void HideMenuDialog ()
	{
		HideBlocker ();
		panelNextLevel.SetActive (false);
		gameState = State.Idle;
	}

	public void ShowPauseDialog ()
	{

		ShowBlocker ();
		panelPauseLevel.SetActive (true);
		gameState = State.Pause;
		CheckRetryButton ();

	}

	public void HidePauseDialog ()
	{

		HideBlocker ();
		panelPauseLevel.SetActive (false);
		gameState = State.Idle;

	}


	public void CheckForUndo ()
	{

		if (AllMoves.Count < 1) {
			btnUndo.interactable = false;
		} else {
			btnUndo.interactable = true;
		}

	}

	/// <summary>
	/// With exactly one life left, closing the shop starts the gift timer and leaves for the main
	/// menu. BackToMainMenu destroys this object.
	/// </summary>
	public void HideShopDialog ()
	{
		panelShop.SetActive (false);

		if (TokenManager.instance.totalLives == 1) {

			if (PHreferences.DEBUG) {
				Debug.Log ("HideShopDialog");
			}
			StartGiftTimer ();
			BackToMainMenu ();
		}
	}

	public void ShowShopDialog ()
	{
		// The undo panel is closed first so the shop does not open on top of it.
		if (panelUndo.activeInHierarchy) {
			HideUndoDialog ();
		}

		ShowBlocker ();
		panelShop.SetActive (true);
	}

	public void HideUndoDialog ()
	{
		HideBlocker ();
		panelUndo.SetActive (false);

	}

	public void ShowUndoDialog ()
	{
		ShowBlocker ();
		ShowLifesAndUndos ();
		panelUndo.SetActive (true);

		if (TokenManager.instance.totalUndos > 0) {
			btnUseUndo.interactable = true;
		} else {
			btnUseUndo.interactable = false;
		}
		// The 100-token threshold matches the charge in BuyUndo.
		if (TokenManager.instance.totalTokenQuantity >= 100) {
			btnTokenUndo.interactable = true;
		} else {
			btnTokenUndo.interactable = false;
		}
	}

	public void HideResetDialog ()
	{
		HideBlocker ();
		panelLives.SetActive (false);
	}

	public void ShowResetDialog ()
	{
		ShowBlocker ();
		ShowLifesAndUndos ();
		panelLives.SetActive (true);

		// The use-a-life button is shown only after a dead end. The token threshold of 150 matches
		// the charge in BuyLive.
		if (gameState == State.End) {
			btnUseReset.gameObject.SetActive (true);
		} else {
			btnUseReset.gameObject.SetActive (false);
		}
		if (TokenManager.instance.totalLives > 0) {
			btnUseReset.interactable = true;
		} else {
			btnUseReset.interactable = false;
		}
		if (TokenManager.instance.totalTokenQuantity >= 150) {
			btnTokenReset.interactable = true;
		} else {
			btnTokenReset.interactable = false;
		}
	}

	/// <summary>
	/// Any reward is handled in OnAdSeen when an "ad seen" message arrives.
	/// </summary>
	public void WatchADS ()
	{
		if (PHreferences.DEBUG) {
			Debug.Log ("wads");
		}

		AdsManager.instance.ShowRewardedAd (0);
	}

	public void DontUndo ()
	{
		if (PHreferences.DEBUG) {
			Debug.Log ("du");
		}

		HideUndoDialog ();

		// After a dead end, declining the undo moves the player on to the reset dialog.
		if (gameState == State.End) {
			ShowResetDialog ();
		}
	}

	/// <summary>
	/// Adds one undo and then spends it through UseUndo and UndoMove, so the undo count ends where
	/// it started. For example, 0 becomes 1 and goes back to 0. The player pays 100 tokens, or an
	/// ad when adSeen is set.
	/// </summary>
	public void BuyUndo ()
	{
		if (!adSeen) {
			TokenManager.instance.RemoveTokens (100);
		}

		TokenManager.instance.totalUndos = TokenManager.instance.totalUndos + 1;

		UseUndo ();
	}

	/// <summary>
	/// Adds one life and resets through UseLive. ResetLevel does not take a life, so the count ends
	/// one higher. This costs 150 tokens unless an ad was seen.
	/// </summary>
	public void BuyLive ()
	{
		if (!adSeen) {
			TokenManager.instance.RemoveTokens (150);
		}

		TokenManager.instance.totalLives = TokenManager.instance.totalLives + 1;
		UseLive ();
	}

	void ShowLifesAndUndos ()
	{
		livesNumber.text = TokenManager.instance.totalLives.ToString ();
		undoNumber.text = TokenManager.instance.totalUndos.ToString ();
	}

	public void UseUndo ()
	{

		HideUndoDialog ();

		// In End state this returns the life that GameEnd removed for the dead end being undone.
		if (gameState == State.End) {
			TokenManager.instance.totalLives = TokenManager.instance.totalLives + 1;
		}

		ShowLifesAndUndos ();
		UndoMove ();

	}

	public void UseLive ()
	{
		adSeen = false;
		HideResetDialog ();
		ResetLevel ();
	}

	/// <summary>
	/// Takes a life with a floor of 0, then resets if any life remains and otherwise offers the
	/// reset dialog. For example, 2 lives become 1 and the level resets, while 1 life becomes 0 and
	/// the dialog opens.
	/// </summary>
	public void UseLiveFromGame ()
	{

		TokenManager.instance.totalLives--;

		if (TokenManager.instance.totalLives < 0) {
			TokenManager.instance.totalLives = 0;
		}
		if (TokenManager.instance.totalLives > 0) {
			ResetLevel ();
		} else {
			ShowResetDialog ();
		}



	}

	/// <summary>
	/// Declining a reset starts the gift timer and leaves the level.
	/// </summary>
	public void DontReset ()
	{

		if (PHreferences.DEBUG) {
			Debug.Log ("dr");
		}

		PHreferences.instance.SetString ("last gift time", DateTime.Now.ToString ());

		BackToMainMenu ();

	}

	public void StartGiftTimer ()
	{


		PHreferences.instance.SetString ("last gift time", DateTime.Now.ToString ());

	}

	/// <summary>
	/// A gift is available once more than 900 seconds have passed since the stored time. Without a
	/// stored time, dif stays TimeSpan.MinValue, whose TotalSeconds is negative, so the result is
	/// false. The stored string is parsed with the current culture, the same one
	/// DateTime.Now.ToString used.
	/// </summary>
	public bool IsGiftAvailable ()
	{
		TimeSpan dif = TimeSpan.MinValue;
		if (PHreferences.instance.HasKey ("last gift time")) {
			dif = DateTime.Now - DateTime.Parse (PHreferences.instance.GetString ("last gift time"));
		}

		if (dif.TotalSeconds > 900.0) {
			return true;
		} else {
			return false;
		}
	}

	/// <summary>
	/// Leaves the level, saves counters and score, and loads the main menu.
	/// </summary>
	public void BackToMainMenu ()
	{
		panelBlocker.GetComponent<CanvasGroup> ().blocksRaycasts = false;

		finalScore.SetActive (false);

		// An open next-level panel means the level was just cleared. The best score is updated and
		// the level advances, so the player resumes at the next one.
		if (panelNextLevel.activeInHierarchy) {

			string levelScoreKey = "levelscore_" + LevelSelector.instance.currentPack + "_" + actualLevel.ToString ();

		

			// sumScore grows by the whole new score, not the improvement. For example, a stored
			// best of 4500 beaten by 4700 adds 4700.
			if (PHreferences.instance.GetInt (levelScoreKey, false) < levelScore) {

				if (PHreferences.DEBUG) {
					Debug.Log (PHreferences.instance.GetInt (levelScoreKey, false).ToString () + levelScore.ToString ());
				}

				PHreferences.instance.SetInt (levelScoreKey, levelScore);
				sumScore = sumScore + levelScore;
			}

			actualLevel++;

		} else {

			// Leaving an unfinished level after at least one move costs a life, unless GameEnd
			// already took one (End state).
			if (gameState != State.End) {
				if (AllMoves.Count () > 0) { 
					if (TokenManager.instance.totalLives > 0) {
						TokenManager.instance.totalLives--;

						if (TokenManager.instance.totalLives < 0) {
							TokenManager.instance.totalLives = 0;
						}

					}
				}
			}

		}

		PHreferences.instance.SetInt ("undos", TokenManager.instance.totalUndos);
		PHreferences.instance.SetInt ("lives", TokenManager.instance.totalLives);
		PHreferences.instance.SetInt ("sum score", sumScore);

		if (PHreferences.instance.GetInt ("top level", false) < actualLevel) {
			PHreferences.instance.SetInt ("top level", actualLevel);
		}

		// After Destroy, Unity's overloaded == makes the static instance compare equal to null, so
		// the next scene's GameManager passes the check in Awake.
		Destroy (gameObject);
		SceneManager.LoadScene ("mainmenu");
	}

	/// <summary>
	/// Rebuilds the current level without taking a life. With no lives left, only the retry counter
	/// and the overlay change.
	/// </summary>
	public void ResetLevel ()
	{
		panelBlocker.GetComponent<CanvasGroup> ().blocksRaycasts = false;
		finalScore.SetActive (false);

		thisLevelRetryCounter++;
		// WillPower is set only on exactly the fifth retry. thisLevelRetryCounter goes back to
		// zero when a level is completed and the next one begins.
		if (thisLevelRetryCounter == 5) {
			AchievementWillPower = true;
			if (PHreferences.DEBUG) {
				Debug.Log ("WILL POWER");
			}
		}

		// Only this branch clears the streak, closes panels and starts the reload.
		if (TokenManager.instance.totalLives > 0) {

			withoutUndoRetry = 0;

			if (panelPauseLevel.activeInHierarchy) {
				gameState = State.Idle;
				HidePauseDialog ();
			}
			if (panelNextLevel.activeInHierarchy) {
				btnPlayNext.gameObject.SetActive (true);
				panelNextLevel.SetActive (false);
			}

			// The move history is emptied because the level objects it refers to are about to be
			// destroyed and recreated.
			AllMoves = new List<Move> ();

			if (Player != null) {

				DestroyImmediate (Player);
				DestroyImmediate (LevelX);
				DestroyImmediate (ElementsCollection);

			}

			CheckRetryButton ();
			undoNumber.text = TokenManager.instance.totalUndos.ToString ();
			StartCoroutine (LoadNextLevel ());
		}
	}



	/// <summary>
	/// Reverts the newest recorded step. It restores the player from its last entry, then reverts
	/// the element entries that follow the previous player entry, and spends one undo.
	/// </summary>
	public void UndoMove ()
	{
		// The purchase dialog opens only when there is something to undo.
		if (TokenManager.instance.totalUndos < 1 && AllMoves.Count > 0) {
			ShowUndoDialog ();
			return;
		}

		// Pause and Finished are rejected. End is allowed so that a dead end can be undone.
		if (gameState != State.Idle && gameState != State.End) {
			return;
		}

		if (PHreferences.DEBUG) {
			Debug.Log ("UM" + TokenManager.instance.totalLives.ToString ());
		}

		if (PHreferences.DEBUG) {
			Debug.Log ("UM2");
		}

		if (TokenManager.instance.totalUndos > 0 && AllMoves.Count > 0) {

			withoutUndoRetry = 0;

			if (panelUndo.activeInHierarchy) {
				gameState = State.Idle;
				HideUndoDialog ();
			}

			// The cOccured and dOccured flags are what AfterDestroyItems reads as "stuck", so they
			// are cleared before positions are reverted.
			foreach (ItemController item in ElementsCollection.GetComponentsInChildren<ItemController> ()) {
				item.cOccured = false;
				item.dOccured = false;
			}

			TokenManager.instance.totalUndos--;
			adSeen = false;
			PHreferences.instance.SetInt ("undos", TokenManager.instance.totalUndos);
			undoNumber.text = TokenManager.instance.totalUndos.ToString ();

			if (PHreferences.DEBUG) {
				Debug.Log (AllMoves [AllMoves.Count - 1].elementPositionBefore.ToString ());
			}

			// The entry name is the player prefab's instance name, because Instantiate appends
			// "(Clone)".
			if (AllMoves [AllMoves.Count - 1].elementName == "player_root(Clone)") {
				PlayerController.instance.transform.localPosition = AllMoves [AllMoves.Count - 1].elementPositionBefore;
				PlayerController.instance.playerMesh.transform.localRotation = AllMoves [AllMoves.Count - 1].elementRotationBefore;
				AllMoves.RemoveAt (AllMoves.Count - 1);
			}

			if (AllMoves.Count == 0) {
				CheckForUndo ();
				gameState = State.Idle;
				return;
			}

			if (AllMoves [AllMoves.Count - 1].elementName != "player_root(Clone)") {


				// movesToSearch is the tail of AllMoves after this index, which holds the element
				// moves made since the last remaining player move. playerDelta is only logged.
				int lastIndexPlayer = AllMoves.FindLastIndex (x => x.elementName == "player_root(Clone)");
				int playerDelta = (AllMoves.Count - (lastIndexPlayer + 1));

				if (PHreferences.DEBUG) {
					Debug.Log (AllMoves.Count + " " + lastIndexPlayer + " " + playerDelta);
				}

				if (AllMoves.Count > 0 && AllMoves [AllMoves.Count - 1].elementName != "player_root(Clone)") {

					var lastIndex = AllMoves.Count - 1;
					List<int> itemsToRemove = new List<int> ();

					// An After position of zero marks a removed element. Every same-named object
					// that is scaled to zero is matched to the tail move whose Before equals its
					// current local position, then scaled back to one, set Idle and moved back.
					if (AllMoves [lastIndex].elementPositionAfter == Vector3.zero) {

						List<Move> movesToSearch = AllMoves.ToList ();
						movesToSearch.RemoveRange (0, lastIndexPlayer + 1);

						foreach (Move item in movesToSearch) {
							if (PHreferences.DEBUG) {
								Debug.Log ("allMovez" + item.elementName + item.elementPositionBefore.ToString () + item.elementPositionAfter.ToString ());
							}
						}

						foreach (GameObject gameObj in (UnityEngine.Object.FindObjectsOfType (typeof(GameObject)) as GameObject[])) {
							if (gameObj.name == AllMoves [AllMoves.Count - 1].elementName && gameObj.transform.localScale == Vector3.zero) {

								if (PHreferences.DEBUG) {
									Debug.Log (gameObj.name + gameObj.transform.localScale.ToString () + gameObj.transform.localPosition.ToString () + gameObj.transform.position.ToString ());
								}
								var search = movesToSearch.Find (x => x.elementName == gameObj.name && x.elementPositionBefore == gameObj.transform.localPosition);

								if (search != null) {

									if (PHreferences.DEBUG) {
										Debug.Log ("la " + AllMoves.IndexOf (search) + search.elementName + search.elementPositionBefore.ToString () + search.elementPositionAfter.ToString () + gameObj.name + gameObj.transform.localPosition.ToString ());
									}
									gameObj.transform.localScale = Vector3.one;
									gameObj.GetComponent<ItemController> ().itemState = ItemController.State.Idle;

									gameObj.transform.localPosition = search.elementPositionBefore;

									// For a connector, a second move that ended where the first
									// began is followed one step further back, and its entry is
									// removed too.
									var searchB = movesToSearch.Find (x => x.elementName == gameObj.name && x.elementPositionAfter == search.elementPositionBefore && gameObj.GetComponent<ItemController> ().isConnector);
									if (searchB != null) {
										gameObj.transform.localPosition = searchB.elementPositionBefore;
										itemsToRemove.Add (AllMoves.IndexOf (searchB));
									}
									gameObj.GetComponent<ItemController> ().isConnector = false;
									// Move has no Equals override, so IndexOf finds the exact
									// entry by reference even though the search ran on a copied
									// list.
									itemsToRemove.Add (AllMoves.IndexOf (search));
								}
							}
						}
					} else {

						// An ordinary move: each same-named object still at the After position
						// goes back to Before.
						foreach (GameObject gameObj in (UnityEngine.Object.FindObjectsOfType (typeof(GameObject)) as GameObject[])) {
							if (gameObj.name == AllMoves [AllMoves.Count - 1].elementName && gameObj.transform.localPosition == AllMoves [lastIndex].elementPositionAfter) {
								gameObj.transform.localPosition = AllMoves [lastIndex].elementPositionBefore;
								itemsToRemove.Add (lastIndex);
							}
						}	
					}

					// Indexes are removed from highest to lowest so the remaining ones stay valid.
					// With 7 and 4, removing 7 first leaves index 4 pointing at the same move.
					var sortedindexes = itemsToRemove.OrderByDescending (i => i);

					foreach (int index in sortedindexes) {
						if (PHreferences.DEBUG) {
							Debug.Log (index.ToString ());
						}
					}

					foreach (var index in sortedindexes) {
						if (PHreferences.DEBUG) {
							Debug.Log (index.ToString ());
							Debug.Log (AllMoves [index].elementName);
						}

						AllMoves.RemoveAt (index);
					}

				}
			}
		}

		CheckForUndo ();
		gameState = State.Idle;
	}

	/// <summary>
	/// Saves tokens, undos and lives, but only when PHreferences has loaded values. Then it starts
	/// a level if this is a level scene.
	/// </summary>
	void SceneLoaded (Scene scene, LoadSceneMode m)
	{

		if (PHreferences.DEBUG) {
			Debug.Log ("gm scene loaded");
		}


		if (TokenManager.instance != null) {
			if (PHreferences.instance != null && PHreferences.instance.AllValues.Count > 0) {


				TokenManager.instance.SaveTokens ();


				PHreferences.instance.SetInt ("undos", TokenManager.instance.totalUndos);
				PHreferences.instance.SetInt ("lives", TokenManager.instance.totalLives);
				PHreferences.instance.SetInt ("il_tokens", TokenManager.instance.totalTokenQuantity);


				PHreferences.instance.SavePHreferences ();
			}
		}

		LevelLoaded ();
	}

	void LevelLoaded ()
	{
		// Only scenes whose name starts with "level" start a level.
		if (SceneManager.GetActiveScene ().name.Substring (0, 5) == "level") {
			StartCoroutine (LoadNextLevel ());
		}
	}

	public void OnGotSomething ()
	{

		CheckForUndo ();
	}

	void ShowEndPackage ()
	{

		if (PHreferences.DEBUG) {
			Debug.Log ("ShowEndPackage");
		}

		panelHud.SetActive (false);
		panelEndGame.SetActive (true);

	}

	/// <summary>
	/// Builds the level for actualLevel. Pause and undo stay disabled and gameState stays Pause
	/// until BackToIdle ends the spawn sequence.
	/// </summary>
	IEnumerator LoadNextLevel ()
	{
		btnPause.interactable = false;
		btnUndo.interactable = false;

		ShowLifesAndUndos ();
		// Waits one frame before resetting the score and saving.
		yield return null;
		levelScore = 0;

		gameState = State.Idle;


		PHreferences.instance.SetBool ("sound enabled", soundEnabled);
		PHreferences.instance.SetBool ("music enabled", musicEnabled);
		PHreferences.instance.SetInt ("undos", TokenManager.instance.totalUndos);
		PHreferences.instance.SetInt ("lives", TokenManager.instance.totalLives);
		PHreferences.instance.SetInt ("sum score", sumScore);

		if (PHreferences.instance.GetInt ("top level", false) < actualLevel) {
			PHreferences.instance.SetInt ("top level", actualLevel);
		}


		PHreferences.instance.SetInt ("current level", actualLevel);
		scoreNumber.text = sumScore.ToString ();

		ShowLifesAndUndos ();

		if (PHreferences.DEBUG) {
			Debug.Log ("load level" + actualLevel.ToString ());
		}

		gameState = State.Pause;

		string levelPackage = string.Empty;

		string levelToLoad = string.Empty;

		if (LevelSelector.instance != null) {

			// actualLevel 5 needs at least five entries and uses index 4. A list that is too short
			// leaves the name empty, which shows the end-of-pack panel.
			if (LevelSelector.instance.LevelsList.Count > actualLevel - 1) {
				levelToLoad = LevelSelector.instance.LevelsList [actualLevel - 1].name;

			} 
		} else {
			levelToLoad = "level_" + actualLevel.ToString ();
		}

		if (PHreferences.DEBUG) {
			Debug.Log (levelPackage + levelToLoad);
		}

		if (levelToLoad != string.Empty) {


			// levelPackage is empty here, so the path is "levels/" plus the level name, and the
			// items prefab adds "_collect".
			LevelX = Instantiate (Resources.Load ("levels/" + levelPackage + levelToLoad, typeof(GameObject))) as GameObject;
			LevelX.SetActive (true);

			ElementsCollection = Instantiate (Resources.Load ("levels/" + levelPackage + levelToLoad + "_collect", typeof(GameObject))) as GameObject;
			ElementsCollection.SetActive (true);


			// The player appears at the new level's "spawn_point" at zero scale and grows later in
			// the sequence.
			Player = Instantiate (PlayerMesh, GameObject.Find ("spawn_point").transform.position, Quaternion.identity) as GameObject;
			Player.transform.localScale = Vector3.zero;

			if (levelToLoad == "level_tut1") {
				tutorNo = 1;
			} else if (levelToLoad == "level_tut2") {
				tutorNo = 2;
			} else if (levelToLoad == "level_tut3") {
				tutorNo = 3;
			} else if (levelToLoad == "level_tut4") {
				tutorNo = 4;
			} else {
				tutorNo = 0;
			}


			arrayOfObjects = GameObject.FindGameObjectsWithTag ("Item");

			// The timeline is a 1 s delay, then a 0.08 s pop with a sound for each item, then a
			// particle, then the player grows over 1 s, then BackToIdle, then any tutorial. Twelve
			// items make about 2.96 s before input opens.
			Sequence mySequence = DOTween.Sequence ();

			mySequence.SetDelay (1f);

			foreach (ItemController item in ElementsCollection.GetComponentsInChildren<ItemController> ()) {
				item.gameObject.transform.localScale = Vector3.zero;

				mySequence.Append (item.gameObject.transform.DOScale (Vector3.one, 0.08f).OnComplete (PlaySpawn));
			}
			mySequence.AppendCallback (InstantiateParticle);

			mySequence.Append (Player.transform.DOScale (Vector3.one, 1f));
			mySequence.AppendCallback (BackToIdle);

			if (tutorNo > 0) {
				mySequence.AppendCallback (ShowTutorial);
			}

			mySequence.Play ();

			AllMoves = new List<Move> ();

			// Leaves a running streak unchanged and restarts a broken one at 1.
			if (withoutUndoRetry == 0) {
				withoutUndoRetry = 1;
			}

		} else {
			ShowEndPackage ();
		}
		yield break;
	}

	/// <summary>
	/// SetParent with false keeps the hand prefab's local UI layout under the tutorial panel.
	/// </summary>
	void ShowTutorial ()
	{
		if (tutorNo == 1) {

			Tutor = Instantiate (Resources.Load ("hand_tut1")) as GameObject;
			Tutor.transform.SetParent (panelTutuorial.transform, false);
			isPlayingTutorial = true;


		} else if (tutorNo == 2) {


			Tutor = Instantiate (Resources.Load ("hand_tut2", typeof(GameObject))) as GameObject;
			Tutor.transform.SetParent (panelTutuorial.transform, false);
			isPlayingTutorial = true;

		} else if (tutorNo == 3) {


			Tutor = Instantiate (Resources.Load ("hand_tut3", typeof(GameObject))) as GameObject;
			Tutor.transform.SetParent (panelTutuorial.transform, false);
			isPlayingTutorial = true;

		} else if (tutorNo == 4) {


			Tutor = Instantiate (Resources.Load ("hand_tut4", typeof(GameObject))) as GameObject;
			Tutor.transform.SetParent (panelTutuorial.transform, false);
			isPlayingTutorial = true;

		}
	}

	public void PlaySpawn ()
	{

		Messenger.Broadcast<string> ("play sfx", "interlogic_element_spawn");

	}

	/// <summary>
	/// The last spawn step, which re-enables pause and lets undo follow the move count.
	/// </summary>
	public void BackToIdle ()
	{
		PlaySpawn ();

		gameState = State.Idle;
		btnPause.interactable = true;

		CheckForUndo ();


	}

	public void InstantiateParticle ()
	{

		// The particle spawns at the player with this object's rotation.
		Instantiate (Resources.Load ("ConnectParticle"), Player.transform.position, transform.rotation);
	}

	/// <summary>
	/// Clears the level, records the best score, submits the total to the leaderboard, advances the
	/// level, resets the retry count and loads the next level.
	/// </summary>
	public void LevelCompleted ()
	{

		if (Player != null) {

			DestroyImmediate (Player);
			DestroyImmediate (LevelX);
			DestroyImmediate (ElementsCollection);

		}

		string levelScoreKey = "levelscore_" + LevelSelector.instance.currentPack + "_" + actualLevel.ToString ();

		// Uses the same best-score rule as BackToMainMenu: sumScore grows only when the stored
		// best is beaten.
		if (PHreferences.instance.GetInt (levelScoreKey, false) < levelScore) {
			PHreferences.instance.SetInt (levelScoreKey, levelScore);
			sumScore = sumScore + levelScore;
		}

		SocialManager.instance.AddScore (sumScore);

		actualLevel++;
		thisLevelRetryCounter = 0;
		panelBlocker.GetComponent<CanvasGroup> ().blocksRaycasts = false;
		finalScore.SetActive (false);
		panelNextLevel.SetActive (false);
		gameState = State.Idle;

		if (Player != null) {

			DestroyImmediate (Player);
			DestroyImmediate (LevelX);
			DestroyImmediate (ElementsCollection);

		}

		StartCoroutine (LoadNextLevel ());
	}

	/// <summary>
	/// Does nothing unless the next-level or pause panel is visible. Retry is enabled on each
	/// visible panel only when at least one life remains.
	/// </summary>
	void CheckRetryButton ()
	{
		if (!panelNextLevel.activeInHierarchy && !panelPauseLevel.activeInHierarchy) {
			return;
		}

		if (PHreferences.DEBUG) {
			Debug.Log ("lives" + TokenManager.instance.totalLives.ToString ());
		}


		if (TokenManager.instance.totalLives < 1) {

			if (panelNextLevel.activeInHierarchy) {
				btnResetNLevel.interactable = false;
			}

			if (panelPauseLevel.activeInHierarchy) {
				btnResetPLevel.interactable = false;
			}
		} else {

			if (panelNextLevel.activeInHierarchy) {
				btnResetNLevel.interactable = true;
			}

			if (panelPauseLevel.activeInHierarchy) {
				btnResetPLevel.interactable = true;
			}

		}
	}

	public void GameEnd ()
	{
		// One dead end costs one life, however many checks find it.
		if (gameState == State.End) {
			return;
		}

		if (PHreferences.DEBUG) {
			Debug.Log ("gameEnd");
		}

		gameState = State.End;


		// The life is taken here. If the player then undoes through UseUndo, the life is returned.
		TokenManager.instance.totalLives--;


		if (TokenManager.instance.totalLives < 0) {
			TokenManager.instance.totalLives = 0;
		}

		ShowUndoDialog ();
	}

	/// <summary>
	/// Shows the final score for 2 s, then the next-level panel with best score, bonus and
	/// achievement checks.
	/// </summary>
	IEnumerator FinalScore ()
	{
		finalScore.SetActive (true);

		yield return new WaitForSeconds (2f);

		panelNextLevel.SetActive (true);

		string levelScoreKey = "levelscore_" + LevelSelector.instance.currentPack + "_" + actualLevel.ToString ();

		string levelBestResult = PHreferences.instance.GetInt (levelScoreKey, false).ToString ();

		// A stored best of 0 means none was saved, so the current score is shown.
		if (levelBestResult == "0") {
			levelBestResult = levelScore.ToString ();
		}

		if (withoutUndoRetry != 0) {
			withoutUndoRetry++;
		}

		if (withoutUndoRetry == 6) {
			if (PHreferences.DEBUG) {
				Debug.Log ("LOGIC STREAK");
			}
			AchievementLogicStreak = true;
			Social.ReportProgress ("ACHIEVEMENT_ID_LOGIC_STREAK", 100.0f, (bool success) => {
			});
		} else if (withoutUndoRetry == 11) {

			AchievementBlazeOfLogic = true;
			Social.ReportProgress ("ACHIEVEMENT_ID_BLAZE_OF_LOGIC", 100.0f, (bool success) => {
			});
			if (PHreferences.DEBUG) {
				Debug.Log ("BLAZE OF LOGIC");
			}
		}

		if (PHreferences.DEBUG) {
			Debug.Log ("top" + PHreferences.instance.GetInt ("top level", false).ToString () + " acl" + actualLevel.ToString ());
		}

		// Level achievements count only on the player's furthest level, reached at levels 10 and
		// 40. Progress 100 completes them.
		if (PHreferences.instance.GetInt ("top level", false) == actualLevel) {
			if (actualLevel == 10) {
				if (PHreferences.DEBUG) {
					Debug.Log ("LOGIC BOT");
				}
				AchievementLogicBot = true;
				Social.ReportProgress ("ACHIEVEMENT_ID_LOGIC_BOT", 100.0f, (bool success) => {
				});
			} else if (actualLevel == 40) {
				if (PHreferences.DEBUG) {
					Debug.Log ("LOGIC MACHINE");
				}
				AchievementLogicMachine = true;
				Social.ReportProgress ("ACHIEVEMENT_ID_LOGIC_MACHINE", 100.0f, (bool success) => {
				});
			}
		}

		levelBestNumber.text = levelBestResult;
		levelBonusNumber.text = levelScore.ToString ();

		CheckRetryButton ();
	}


	/// <summary>
	/// Called after items are removed. It decides between a cleared level and a dead end.
	/// </summary>
	public void AfterDestroyItems ()
	{

		// Live items are those from the level's captured array whose scale is not zero.
		GameObject[] items = arrayOfObjects.Where (x => x.transform.localScale != Vector3.zero).ToArray ();

		if (PHreferences.DEBUG) {
			Debug.Log (items.Count ().ToString ());
		}


		// One object from each name group that has exactly one live member. A lone item can never
		// be paired, so any such group ends the game.
		var loneItems = items
			.GroupBy (e => e.name)
			.Where (e => e.Count () == 1)
			.Select (e => e.First ());

		if (items.Count () == 0) {
			panelBlocker.GetComponent<CanvasGroup> ().blocksRaycasts = true;
			if (PHreferences.DEBUG) {
				Debug.Log ("LEVEL COMPLETED CONGRATULATIONS!!!" + AllMoves.FindAll (x => x.elementName == "player_root(Clone)").Count + levelScore + " " + sumScore);
			}

			gameState = State.Finished;

			// The score falls by 10 for each player move, out of a base of 500. For example, 37
			// player moves give (500 - 37) * 10 = 4630.
			levelScore = (500 - AllMoves.FindAll (x => x.elementName == "player_root(Clone)").Count) * 10;

			StartCoroutine (FinalScore ());
		} else {

			foreach (GameObject entry in loneItems) {

				if (PHreferences.DEBUG) {
					Debug.Log ("samo je Jedan " + entry.name);
				}
				if (PHreferences.DEBUG) {
					Debug.Log ("GAME END");
				}

				GameEnd ();
				break;

			}

			// One representative object per name, used to test each group for being stuck.
			var groupItems = items
				.GroupBy (e => e.name)
				.Select (e => e.First ());

			foreach (GameObject go in groupItems) {

				if (PHreferences.DEBUG) {
					Debug.Log ("ima po dva" + go.name);
				}
				// A group counts as stuck only when every member has cOccured or dOccured set. One
				// free member keeps the group alive.
				bool stuckAll = true;

				foreach (GameObject stuck in items.Where(e=> e.name == go.name)) {
					if (!stuck.GetComponent<ItemController> ().cOccured && !stuck.GetComponent<ItemController> ().dOccured) {
						stuckAll = false;
					}
				}

				if (stuckAll) {
					
					if (PHreferences.DEBUG) {
						Debug.Log ("svi " + go.name + " su zaglavljeni ");
					}
					if (PHreferences.DEBUG) {
						Debug.Log ("GAME END");
					}

					GameEnd ();
				}

				CheckRetryButton ();
			}
		}
	}



	/// <summary>
	/// Raycasts are blocked at once while the overlay fades in over 0.5 s.
	/// </summary>
	void ShowBlocker ()
	{
		panelBlocker.GetComponent<CanvasGroup> ().blocksRaycasts = true;
		DOTween.To (() => panelBlocker.GetComponent<CanvasGroup> ().alpha, x => panelBlocker.GetComponent<CanvasGroup> ().alpha = x, 1, 0.5f);
	}

	void HideBlocker ()
	{
		// Raycasts are released at once, so input goes through while the overlay fades out.
		DOTween.To (() => panelBlocker.GetComponent<CanvasGroup> ().alpha, x => panelBlocker.GetComponent<CanvasGroup> ().alpha = x, 0, 0.5f);
		panelBlocker.GetComponent<CanvasGroup> ().blocksRaycasts = false;
	}

}
