using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

/// <summary>
/// The game's saved preferences: every value is kept under its key in memory and written to one
/// file in Application.persistentDataPath by SavePHreferences.
/// </summary>
public class PHreferences : MonoBehaviour
{
	public static bool DEBUG = false;

	public static PHreferences instance = null;

	public Dictionary<string, string> AllValues = new Dictionary<string, string> ();

	string FilePath { get { return Path.Combine (Application.persistentDataPath, "phreferences.json"); } }

	void Awake ()
	{
		if (instance == null) {
			instance = this;
			DontDestroyOnLoad (gameObject);
			if (File.Exists (FilePath))
				AllValues = JsonSerializer.Deserialize<Dictionary<string, string>> (File.ReadAllText (FilePath));
		} else if (instance != this)
			Destroy (gameObject);
	}

	public bool HasKey (string key)
	{
		return AllValues.ContainsKey (key);
	}

	// mustExist: the caller has made sure the key is stored, so a missing one is an error;
	// otherwise a missing key reads as empty.
	public string GetString (string key, bool mustExist = false)
	{
		if (!HasKey (key) && mustExist)
			throw new KeyNotFoundException ("PHreferences: no value stored for \"" + key + "\"");
		return HasKey (key) ? AllValues [key] : null;
	}

	public int GetInt (string key, bool mustExist)
	{
		string value = GetString (key, mustExist);
		return value == null ? 0 : int.Parse (value);
	}

	public bool GetBool (string key, bool mustExist)
	{
		string value = GetString (key, mustExist);
		return value != null && bool.Parse (value);
	}

	public void SetString (string key, string value)
	{
		AllValues [key] = value;
	}

	public void SetInt (string key, int value)
	{
		SetString (key, value.ToString ());
	}

	public void SetBool (string key, bool value)
	{
		SetString (key, value.ToString ());
	}

	public void SavePHreferences ()
	{
		File.WriteAllText (FilePath, JsonSerializer.Serialize (AllValues));
	}
}
