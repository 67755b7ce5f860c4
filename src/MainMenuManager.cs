using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The menu scene's manager: starts a level, locked while no lives are left, and unlocks the start
/// after a rewarded ad.
/// </summary>
public class MainMenuManager : MonoBehaviour
{
	public int topLevel { get { return System.Math.Max (PHreferences.instance.GetInt ("top level", false), 1); } }

	void OnEnable ()
	{
		Messenger.AddListener ("unlock start", UnlockStart);
		Messenger.MarkAsPermanent ("unlock start");
	}

	void OnDisable ()
	{
		Messenger.RemoveListener ("unlock start", UnlockStart);
	}

	public void OnStartClick (int level)
	{
		if (PHreferences.instance.HasKey ("lives") && PHreferences.instance.GetInt ("lives", true) == 0)
			return;
		PHreferences.instance.SetInt ("current level", level);
		SceneManager.LoadScene ("level");
	}

	void UnlockStart ()
	{
		TokenManager.instance.totalLives = PHreferences.instance.GetInt ("lives", false) + 1;
		PHreferences.instance.SetInt ("lives", TokenManager.instance.totalLives);
	}
}
