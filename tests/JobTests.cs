// One short test for each job of the game, played through the example host as a player would
// type it, then the rules those jobs rest on.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a new instance for each test, so each test gets its own save folder under the temp
/// path, and Dispose deletes it afterwards. The tests share static state such as Console.Out, the
/// Host and the singletons read below, so they run one at a time.
/// </summary>
public class JobTests : IDisposable
{
	/// <summary>
	/// The "N" format gives the Guid as 32 hex digits without hyphens, so the folder name has no
	/// separators.
	/// </summary>
	string saves = Path.Combine (Path.GetTempPath (), "game-tests", Guid.NewGuid ().ToString ("N"));

	public void Dispose ()
	{
		if (Directory.Exists (saves))
			Directory.Delete (saves, true);
	}

	// A fresh start of the program, with a saved preferences file when one is given.
	void Start (string saved = null)
	{
		// The folder is created only when a preferences file is written into it; otherwise
		// Host.Start receives a path that may not exist yet.
		if (saved != null) {
			Directory.CreateDirectory (saves);
			File.WriteAllText (Path.Combine (saves, "phreferences.json"), saved);
		}
		Host.Start (saves);
	}

	/// <summary>
	/// Each argument may hold several commands separated by commas, so Type ("up,wait 4") sends
	/// "up" and then "wait 4"; a command therefore cannot contain a comma. Everything printed
	/// meanwhile is captured and returned, and the finally block restores the console even when a
	/// line throws.
	/// </summary>
	static string Type (params string[] lines)
	{
		TextWriter console = Console.Out;
		var output = new StringWriter ();
		Console.SetOut (output);
		try {
			foreach (string line in lines.SelectMany (l => l.Split (',')))
				Host.Line (line);
		} finally {
			Console.SetOut (console);
		}
		return output.ToString ();
	}

	// Arrow keys, each given time to finish its move.
	static void Moves (string keys)
	{
		// "right up" becomes right, wait 0.2, up, wait 0.2; keys are split on single spaces, so a
		// double space sends an empty line.
		foreach (string key in keys.Split (' '))
			Type (key, "wait 0.2");
	}

	void StartTutorial (string saved = null)
	{
		Start (saved);
		// The level buttons are enabled before the tutorial button is clicked, and the 3 seconds
		// let the level finish loading before any test reads it.
		Type ("LevelSelector.EnableButtons,click button_tut1,wait 3");
	}

	void StartLevel2 (string saved = null)
	{
		Start (saved);
		// This starts level 2 directly through the menu manager instead of clicking a button, so
		// no button has to be unlocked first.
		Type ("MainMenuManager.OnStartClick 2,wait 3");
	}

	/// <summary>
	/// This gives null when no live object has that name, so Text, Interactable and Position then
	/// throw a NullReferenceException instead of failing an assertion.
	/// </summary>
	static GameObject Find (string name) { return GameObject.Find (name); }
	static string Text (string name) { return Find (name).GetComponent<Text> ().text; }
	static bool Interactable (string name) { return Find (name).GetComponent<Button> ().interactable; }
	static Vector3 Position (string name) { return Find (name).transform.position; }
	/// <summary>
	/// Pieces are matched by the Item tag and their exact name, so pieces that a match has shrunk
	/// to zero scale are still returned.
	/// </summary>
	static GameObject[] Pieces (string name) { return GameObject.FindGameObjectsWithTag ("Item").Where (g => g.name == name).ToArray (); }
	static GameManager Game { get { return GameManager.instance; } }
	static TokenManager Tokens { get { return TokenManager.instance; } }

	[Fact]
	public void LevelMenuUnlocksUpToTopLevelAndStartsOnlyUnlockedLevels ()
	{
		Start ();
		Type ("LevelSelector.EnableButtons");
		Assert.True (Interactable ("button_tut1"));
		// With no saved file only the tutorial is unlocked, and the click on button_2 below must
		// leave the menu scene active.
		Assert.False (Interactable ("button_2"));
		Type ("click button_2");
		Assert.Equal ("mainmenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene ().name);
		Type ("click button_tut1");
		Assert.Equal ("level", UnityEngine.SceneManagement.SceneManager.GetActiveScene ().name);
	}

	[Fact]
	public void LevelLoadsFirstRunStateBoardPlayerAndTutorial ()
	{
		StartTutorial ();
		Assert.Equal (GameManager.State.Idle, Game.gameState);
		Assert.Equal ("5", Text ("undoNumber"));
		Assert.Equal ("3", Text ("livesNumber"));
		// Assert.Equal on Vector3 falls back to the overridden Equals, which uses the approximate
		// ==, so positions reached by animated moves pass when they are within 1e-5 of the
		// expected value.
		Assert.Equal (new Vector3 (2, 0, 2), Position ("player_root(Clone)"));
		// Checking the scale of the first green piece shows that it starts at full size, unlike
		// the zero scale a match leaves behind.
		Assert.Equal (Vector3.one, Pieces ("green") [0].transform.localScale);
		Assert.NotNull (Find ("hand_tut1(Clone)"));
	}

	[Fact]
	public void LevelPastTheLastShowsTheEndOfThePackage ()
	{
		Start ();
		// Level 3 is one past the last level, so the end panel appears and no HUD is built.
		Type ("MainMenuManager.OnStartClick 3,wait 1");
		Assert.NotNull (Find ("panelEndGame"));
		Assert.Null (Find ("panelHud"));
	}

	[Fact]
	public void PlayerMovesPushesAPieceAndStopsWhereItCannotMove ()
	{
		StartTutorial ();
		Moves ("right up left");
		Assert.Equal (new Vector3 (3, 0, 3), Pieces ("green") [0].transform.position);
		Assert.Equal (new Vector3 (3, 0, 2), Position ("player_root(Clone)"));
		// The second left is the blocked move: both the piece and the player keep the positions
		// asserted just before it.
		Moves ("left");
		Assert.Equal (new Vector3 (3, 0, 3), Pieces ("green") [0].transform.position);
		Assert.Equal (new Vector3 (3, 0, 2), Position ("player_root(Clone)"));
	}

	[Fact]
	public void PieceCannotBePushedIntoAnotherPiece ()
	{
		StartLevel2 ();
		Moves ("left left up up up up right right right");
		// Two blue pieces share the name, and the one with z below 3 is the one the last push
		// would have moved.
		Assert.Equal (new Vector3 (5, 0, 2), Pieces ("blue").First (b => b.transform.position.z < 3).transform.position);
		Assert.Equal (new Vector3 (5, 0, 3), Position ("player_root(Clone)"));
	}

	[Fact]
	public void MatchVanishesThePiecesAndWinScoresAndMovesOn ()
	{
		StartTutorial ();
		// The 4 seconds cover the match animation and the win, which is why the sound and the
		// Finished state can be checked right after.
		string output = Type ("up,wait 4");
		Assert.Contains ("sound interlogic_match", output);
		// Matched pieces stay in the scene with their scale at zero instead of being destroyed.
		Assert.All (Pieces ("green"), p => Assert.Equal (Vector3.zero, p.transform.localScale));
		Assert.Equal (GameManager.State.Finished, Game.gameState);
		Assert.Equal ("4990", Text ("levelBonusNumber"));
		Assert.Equal ("4990", Text ("levelBestNumber"));
		// Output is captured again here because the score report to the leaderboard is printed
		// only when Play Next is clicked.
		output = Type ("click btnPlayNext,wait 3");
		Assert.Contains ("score 4990 to " + SocialManager.LEADERBOARD_ID_HIGH_SCORE, output);
		Assert.Equal ("4990", Text ("scoreNumber"));
		Assert.NotNull (Find ("level_2(Clone)"));
	}

	[Fact]
	public void DeadEndCostsOneLifeAndUndoingOutOfItGivesItBack ()
	{
		StartLevel2 ();
		Moves ("left up up");
		Type ("wait 1.5");
		Moves ("right right right down");
		Assert.Equal (GameManager.State.End, Game.gameState);
		// Lives start at 3, so reaching the dead end leaves 2, and the undo clicked below restores
		// 3.
		Assert.Equal (2, Tokens.totalLives);
		Assert.NotNull (Find ("panelUndo"));
		Type ("click btnUseUndo,wait 0.2");
		Assert.Equal (3, Tokens.totalLives);
		Assert.Equal (GameManager.State.Idle, Game.gameState);
		// Of the two red pieces, the one with x below 5 is the one the undone push had moved.
		Assert.Equal (new Vector3 (2, 0, 1), Pieces ("red").First (r => r.transform.position.x < 5).transform.position);
	}

	[Fact]
	public void UndoTakesBackTheLastPushAndUsesAnUndo ()
	{
		StartTutorial ();
		Moves ("right up left");
		Type ("click btnUndo");
		Assert.Equal (new Vector3 (3, 0, 2), Pieces ("green") [0].transform.position);
		Assert.Equal (new Vector3 (3, 0, 1), Position ("player_root(Clone)"));
		Assert.Equal ("4", Text ("undoNumber"));
		Type ("click btnUndo,click btnUndo");
		Assert.Equal (new Vector3 (2, 0, 2), Position ("player_root(Clone)"));
		Assert.False (Interactable ("btnUndo"));
	}

	[Fact]
	public void UndoAfterAMatchBringsBothPiecesBackAndRemovesOnlyThatStep ()
	{
		StartLevel2 ();
		Moves ("right right up up");
		Type ("wait 1.5");
		Assert.All (Pieces ("red"), p => Assert.Equal (Vector3.zero, p.transform.localScale));
		Type ("GameManager.UndoMove");
		// Assert.Equal compares sequences element by element, so the x values are sorted first to
		// make the check independent of the order the pieces are found in.
		Assert.Equal (new[] { 3f, 5f }, Pieces ("red").Select (p => p.transform.localPosition.x).OrderBy (x => x));
		Assert.All (Pieces ("red"), p => Assert.Equal (Vector3.one, p.transform.localScale));
		Assert.Equal (new Vector3 (2, 0, 1), Position ("player_root(Clone)"));
		Assert.Equal (4, Game.AllMoves.Count);
	}

	[Fact]
	public void UndoWithNoUndosLeftOpensTheDialogWhereTokensOrAnAdBuyOne ()
	{
		// Stored preference values are JSON strings, even numbers: here there are no undos and 150
		// tokens.
		StartTutorial ("{\"undos\":\"0\",\"il_tokens\":\"150\"}");
		Moves ("right");
		Type ("click btnUndo");
		Assert.NotNull (Find ("panelUndo"));
		Assert.Equal (new Vector3 (2, 0, 1), Position ("player_root(Clone)"));
		Type ("click btnTokenUndo");
		// 150 tokens fall to 50, so a token-bought undo costs 100 tokens, and it takes back the
		// move at once.
		Assert.Equal (50, Tokens.totalTokenQuantity);
		Assert.Equal (new Vector3 (2, 0, 2), Position ("player_root(Clone)"));
		Moves ("right");
		Type ("click btnUndo,GameManager.WatchADS,wait 0.1");
		// The ad-bought undo leaves the tokens at 50 while still returning the player to (2, 0, 2)
		// and closing the dialog.
		Assert.Equal (50, Tokens.totalTokenQuantity);
		Assert.Equal (new Vector3 (2, 0, 2), Position ("player_root(Clone)"));
		Assert.Null (Find ("panelUndo"));
	}

	[Fact]
	public void DeclinedUndoAfterADeadEndOpensTheLivesDialog ()
	{
		StartLevel2 ();
		Moves ("up up right right down");
		Type ("GameManager.DontUndo");
		Assert.Null (Find ("panelUndo"));
		Assert.NotNull (Find ("btnUseReset"));
	}

	[Fact]
	public void LivesResetTheLevelAndDecliningGoesToTheMenuWithTheGiftTimer ()
	{
		// The game starts with 200 tokens so that a life can be bought later in the test.
		StartTutorial ("{\"il_tokens\":\"200\"}");
		Moves ("right");
		Type ("GameManager.UseLiveFromGame,wait 3");
		Assert.Equal (2, Tokens.totalLives);
		Assert.Equal (new Vector3 (2, 0, 2), Position ("player_root(Clone)"));
		Type ("GameManager.BuyLive,wait 3");
		// Of the saved 200 tokens 50 remain once BuyLive has run, and lives return from 2 to 3.
		Assert.Equal (50, Tokens.totalTokenQuantity);
		Assert.Equal (3, Tokens.totalLives);
		Type ("GameManager.DontReset");
		Assert.Equal ("mainmenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene ().name);
		Assert.True (PHreferences.instance.HasKey ("last gift time"));
	}

	[Fact]
	public void RetryIsDisabledWithNoLivesLeft ()
	{
		// With a single saved life, using it from the game leaves 0, and the Retry button in the
		// pause dialog becomes non-interactable.
		StartTutorial ("{\"lives\":\"1\"}");
		Type ("key Escape");
		Assert.True (Interactable ("btnResetPLevel"));
		Type ("GameManager.HidePauseDialog,GameManager.UseLiveFromGame,key Escape");
		Assert.Equal (0, Tokens.totalLives);
		Assert.False (Interactable ("btnResetPLevel"));
	}

	[Fact]
	public void EscapePausesAndTheDialogsOpenAndClose ()
	{
		StartTutorial ();
		Type ("key Escape");
		Assert.NotNull (Find ("panelPauseLevel"));
		Moves ("up");
		Assert.Equal (new Vector3 (2, 0, 2), Position ("player_root(Clone)"));
		Type ("GameManager.HidePauseDialog,GameManager.ShowMenuDialog");
		Assert.Null (Find ("panelPauseLevel"));
		Assert.NotNull (Find ("panelNextLevel"));
		Assert.Null (Find ("btnPlayNext"));
		Type ("GameManager.HideMenuDialog");
		Assert.Null (Find ("panelNextLevel"));
		Assert.Equal (GameManager.State.Idle, Game.gameState);
	}

	[Fact]
	public void LeavingALevelCostsALifeOnlyWithMoves ()
	{
		StartTutorial ();
		// Leaving and re-entering before any move keeps all 3 lives; only the exit after the move
		// to the right costs one.
		Type ("GameManager.BackToMainMenu,LevelSelector.EnableButtons,click button_tut1,wait 3");
		Assert.Equal (3, Tokens.totalLives);
		Moves ("right");
		Type ("GameManager.BackToMainMenu");
		// The second argument true means the key must be stored: as the last test shows, a missing
		// key then throws instead of giving 0.
		Assert.Equal (2, PHreferences.instance.GetInt ("lives", true));
	}

	[Fact]
	public void LeavingAWonLevelBanksTheBestScoreAndUnlocksTheNext ()
	{
		StartTutorial ();
		Type ("up,wait 4,GameManager.BackToMainMenu,LevelSelector.EnableButtons");
		// With false, a missing key would read as 0, so 4990 here proves the score was banked.
		Assert.Equal (4990, PHreferences.instance.GetInt ("levelscore__1", false));
		Assert.Equal (4990, PHreferences.instance.GetInt ("sum score", false));
		Assert.Equal (3, PHreferences.instance.GetInt ("lives", true));
		Assert.True (Interactable ("button_2"));
	}

	[Fact]
	public void ClosingTheShopWithOneLifeLeftGoesToTheMenu ()
	{
		StartTutorial ("{\"lives\":\"1\"}");
		Moves ("right");
		Type ("GameManager.ShowUndoDialog,GameManager.ShowShopDialog");
		Assert.Null (Find ("panelUndo"));
		Assert.NotNull (Find ("panelShop"));
		Type ("GameManager.HideShopDialog");
		Assert.Equal ("mainmenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene ().name);
		Assert.True (PHreferences.instance.HasKey ("last gift time"));
	}

	[Fact]
	public void GiftIsAvailableOnlyMoreThanFifteenMinutesAfterTheStoredTime ()
	{
		StartTutorial ();
		Assert.False (Game.IsGiftAvailable ());
		// DateTime.ToString uses the current culture, and the stored time is local; 14 minutes
		// back is not enough, 16 minutes back is, so the limit lies at 15.
		PHreferences.instance.SetString ("last gift time", DateTime.Now.AddMinutes (-14).ToString ());
		Assert.False (Game.IsGiftAvailable ());
		PHreferences.instance.SetString ("last gift time", DateTime.Now.AddMinutes (-16).ToString ());
		// Through the host the call's result is printed, so the captured output, trimmed of its
		// line break, reads "True".
		Assert.Equal ("True", Type ("GameManager.IsGiftAvailable").Trim ());
	}

	[Fact]
	public void AdFreezesGameTimeUntilItCloses ()
	{
		Start ();
		// A value other than 1 is set so the checks show that the earlier time scale comes back
		// when the ad closes, not a fixed 1.
		Time.timeScale = 0.5f;
		AdsManager.instance.ShowAd ();
		Assert.Equal (0, Time.timeScale);
		Type ("wait 0.1");
		Assert.Equal (0.5f, Time.timeScale);
		// Skip makes the next ad end as skipped; the rewarded ad shown after it must still freeze
		// time until it closes.
		Type ("skip");
		AdsManager.instance.ShowRewardedAd (0);
		Assert.Equal (0, Time.timeScale);
		Type ("wait 0.1");
		Assert.Equal (0.5f, Time.timeScale);
	}

	[Fact]
	public void RewardedAdInTheMenuGivesTokensOnlyWhenFinished ()
	{
		Start ();
		// The skipped rewarded ad gives no tokens, while the finished one with option 0 gives 100
		// and stores the last ads time.
		Type ("skip,AdsManager.ShowRewardedAd 0,wait 0.1");
		Assert.Equal (0, Tokens.totalTokenQuantity);
		Type ("AdsManager.ShowRewardedAd 0,wait 0.1");
		Assert.Equal (100, Tokens.totalTokenQuantity);
		Assert.True (PHreferences.instance.HasKey ("last ads time"));
	}

	[Fact]
	public void RewardedAdWithOptionNineUnlocksAStartLockedByZeroLives ()
	{
		// With 0 saved lives the tutorial button does not leave the menu until the option 9 ad has
		// given one life.
		Start ("{\"lives\":\"0\"}");
		Type ("LevelSelector.EnableButtons,click button_tut1");
		Assert.Equal ("mainmenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene ().name);
		Type ("AdsManager.ShowRewardedAd 9,wait 0.1,click button_tut1,wait 3");
		Assert.Equal ("level", UnityEngine.SceneManagement.SceneManager.GetActiveScene ().name);
		Assert.Equal (1, Tokens.totalLives);
	}

	[Fact]
	public void RShowsTheLeaderboard ()
	{
		StartTutorial ();
		Assert.Contains ("leaderboard shown", Type ("key R"));
	}

	[Fact]
	public void OrientationSetsTheCameraSize ()
	{
		StartTutorial ();
		Type ("orient Portrait");
		// Assert.Equal on floats is exact here: portrait gives 15 and landscape 6.3.
		Assert.Equal (15f, Camera.main.orthographicSize);
		Type ("orient LandscapeLeft");
		Assert.Equal (6.3f, Camera.main.orthographicSize);
	}

	[Fact]
	public void CameraFollowsThePlayer ()
	{
		StartTutorial ();
		Type ("CameraFollow.InterInit");
		Moves ("right");
		// After InterInit and one move, the camera hangs under the player's root and sits at world
		// position (2, 0, 1).
		Assert.Equal ("player_root(Clone)", Find ("Main Camera").transform.parent.name);
		Assert.Equal (new Vector3 (2, 0, 1), Position ("Main Camera"));
	}

	[Fact]
	public void ParticleRemovesItselfThreeSecondsAfterItStarts ()
	{
		StartTutorial ();
		Assert.NotNull (Find ("ConnectParticle(Clone)"));
		// StartTutorial has already waited 3 seconds, so the particle is gone 5.5 seconds after
		// the level click.
		Type ("wait 2.5");
		Assert.Null (Find ("ConnectParticle(Clone)"));
	}

	[Fact]
	public void TouchOnTheRightHalfPressesTheButton ()
	{
		StartTutorial ();
		// Touches are given in screen pixels, and the button must report both pressed and
		// button-down; the touch at x 100 releases it.
		Type ("touch 900 100");
		// FindObjectsOfType builds an array of the requested type, so the first element can be
		// cast to the button type.
		var button = (Rotorz.Demos.HatGuyDemo.HatGuyTouchButton)UnityEngine.Object.FindObjectsOfType (typeof(Rotorz.Demos.HatGuyDemo.HatGuyTouchButton)) [0];
		Assert.True (button.isPressed && button.isButtonDown);
		Type ("touch 100 100");
		Assert.False (button.isPressed);
	}

	[Fact]
	public void EveryResourcesFolderUnderTheDataPathIsFound ()
	{
		string data = Path.Combine (saves, "data");
		// CreateDirectory also makes the intermediate data/Resources, so three Resources folders
		// exist: data/Resources, data/Resources/levels/Resources and data/other/Resources.
		Directory.CreateDirectory (Path.Combine (data, "Resources", "levels", "Resources"));
		Directory.CreateDirectory (Path.Combine (data, "other", "Resources"));
		string current = Directory.GetCurrentDirectory ();
		// The working directory is switched only while Host.Start runs, and the finally block
		// restores it even if Start throws; the folder lies under saves, so Dispose removes it.
		Directory.SetCurrentDirectory (data);
		try {
			Start ();
		} finally {
			Directory.SetCurrentDirectory (current);
		}
		Assert.Equal (3, LevelSelector.GetResourcesDirectories ().Length);
	}

	[Fact]
	public void SavedStateSurvivesARestart ()
	{
		StartTutorial ();
		Type ("up,wait 4,GameManager.BackToMainMenu,AdsManager.ShowRewardedAd 0,wait 0.1,click button_tut1,wait 1");
		// The second start uses the same save folder without a new file, so the 100 tokens from
		// the ad and the unlock from the win must come from what the first run stored.
		Start ();
		Type ("LevelSelector.EnableButtons");
		Assert.Equal (100, Tokens.totalTokenQuantity);
		Assert.True (Interactable ("button_2"));
	}

	[Fact]
	public void SoundEffectsPlayTheNamedClips ()
	{
		Start ();
		// The spawn sound is printed while the tutorial loads, so the output of the start commands
		// themselves is checked.
		Assert.Contains ("sound interlogic_element_spawn", Type ("LevelSelector.EnableButtons,click button_tut1,wait 3"));
	}

	[Fact]
	public void MissingPreferenceIsZeroWhereItMayBeMissingAndAnErrorWhereItMustBeStored ()
	{
		Start ();
		// With false, a missing integer reads as 0 and a missing bool as false; with true, the
		// missing undos key throws KeyNotFoundException.
		Assert.Equal (0, PHreferences.instance.GetInt ("top level", false));
		Assert.False (PHreferences.instance.GetBool ("sound enabled", false));
		Assert.Throws<System.Collections.Generic.KeyNotFoundException> (() => PHreferences.instance.GetInt ("undos", true));
	}
}
