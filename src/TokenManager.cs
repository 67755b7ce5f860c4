using UnityEngine;

/// <summary>
/// Tokens, undos and lives, loaded from the saved "il_tokens", "undos" and "lives" (5 undos and 3
/// lives on the first run). GameManager stores undos and lives; tokens are saved here.
/// </summary>
public class TokenManager : MonoBehaviour
{
	public static TokenManager instance = null;

	public int totalUndos;
	public int totalLives;
	public int totalTokenQuantity;

	void Awake ()
	{
		if (instance == null) {
			instance = this;
			DontDestroyOnLoad (gameObject);
		} else if (instance != this)
			Destroy (gameObject);
	}

	void Start ()
	{
		totalTokenQuantity = PHreferences.instance.GetInt ("il_tokens", false);
		// GameManager stores these at each level load before it reads them, so they start from
		// the saved values, or from the first run's.
		totalUndos = PHreferences.instance.HasKey ("undos") ? PHreferences.instance.GetInt ("undos", true) : 5;
		totalLives = PHreferences.instance.HasKey ("lives") ? PHreferences.instance.GetInt ("lives", true) : 3;
	}

	public void AddTokens (int quantity)
	{
		totalTokenQuantity += quantity;
		SaveTokens ();
	}

	public void RemoveTokens (int quantity)
	{
		totalTokenQuantity -= quantity;
		SaveTokens ();
	}

	public void SaveTokens ()
	{
		PHreferences.instance.SetInt ("il_tokens", totalTokenQuantity);
		PHreferences.instance.SavePHreferences ();
	}
}
