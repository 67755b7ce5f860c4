using UnityEngine;

/// <summary>
/// Plays the clip named by each "play sfx" message once on its AudioSource.
/// </summary>
public class SoundManager : MonoBehaviour
{
	public static SoundManager instance = null;

	void Awake ()
	{
		if (instance == null) {
			instance = this;
			DontDestroyOnLoad (gameObject);
		} else if (instance != this)
			Destroy (gameObject);
	}

	void OnEnable ()
	{
		Messenger.AddListener<string> ("play sfx", PlaySfx);
		Messenger.MarkAsPermanent ("play sfx");
	}

	void OnDisable ()
	{
		Messenger.RemoveListener<string> ("play sfx", PlaySfx);
	}

	void PlaySfx (string clipName)
	{
		GetComponent<AudioSource> ().PlayOneShot (Resources.Load<AudioClip> (clipName));
	}
}
