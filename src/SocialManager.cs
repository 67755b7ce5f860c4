/*
 * Keeps one SocialManager across scene loads, with later copies destroying their own objects, and
 * passes leaderboard work to Unity's Social API: showing the leaderboard UI and reporting a score
 * to the high-score board.
 */
using UnityEngine;

/// <summary>
/// The leaderboard of the social platform.
/// </summary>
public class SocialManager : MonoBehaviour
{
	public const string LEADERBOARD_ID_HIGH_SCORE = "LEADERBOARD_ID_HIGH_SCORE";

	public static SocialManager instance = null;

	void Awake ()
	{
		if (instance == null) {
			instance = this;
			DontDestroyOnLoad (gameObject);
		} else if (instance != this)
			Destroy (gameObject);
	}

	public void LeaderBoard ()
	{
		Social.ShowLeaderboardUI ();
	}

	public void AddScore (int score)
	{
		Social.ReportScore (score, LEADERBOARD_ID_HIGH_SCORE, (bool success) => {
		});
	}
}
