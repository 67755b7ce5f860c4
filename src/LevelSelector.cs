/*
 * Keeps one persistent LevelSelector across scenes and rebuilds the level-button grid from
 * LevelsList, whose order sets each button's shown number. Each button passes the suffix after its
 * level name's last underscore to SelectLevel, which maps it back to a 1-based index for
 * MainMenuManager.OnStartClick. Buttons within the menu's topLevel are made interactable. Helper
 * methods list level suffixes from LevelsList and scan the file system for level prefabs and
 * Resources folders.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class LevelSelector : MonoBehaviour
{
    public GameObject panelAllLevels;
    public MainMenuManager menuManager;
    public string currentPack;
    public List<GameObject> LevelsList = new List<GameObject>();

    // Singleton reference
    public static LevelSelector instance = null;

    void Awake ()
    {
        // The first instance becomes the singleton, and any later one destroys its own GameObject,
        // so a reloaded scene keeps the original and its LevelsList.
        if (instance == null)
            instance = this;
        else if (instance != this)
            Destroy(gameObject);
    }

    void OnEnable ()
    {
        DontDestroyOnLoad (gameObject);
        // Looked up again on every enable because the selector outlives scenes. If no active
        // object named MainMenuManager exists, Find returns null and GetComponent throws.
        menuManager = GameObject.Find("MainMenuManager").GetComponent<MainMenuManager>();
    }

    public void EnableButtons ()
    {
        menuManager = GameObject.Find("MainMenuManager").GetComponent<MainMenuManager>();

        // A panel destroyed with an earlier scene compares equal to null in Unity, so it is found
        // again by name.
        if (panelAllLevels == null)
            panelAllLevels = GameObject.Find("levels_group");

        foreach (var item in panelAllLevels.GetComponentsInChildren<Button>())
        {
            // Destroy would leave the old buttons in the hierarchy until frame end, alongside the
            // new ones.
            DestroyImmediate(item.gameObject);
        }

        foreach (var level in LevelsList)
        {
            // For example, 'level_12' yields '12'. The label instead shows the list position, so
            // the tenth entry reads '10' whatever its suffix.
            string levelNo = level.name.Substring(level.name.LastIndexOf("_") + 1);

            GameObject newButton = Instantiate(Resources.Load("Button_x"), transform.position, transform.rotation) as GameObject;
            newButton.transform.SetParent(panelAllLevels.transform);
            newButton.GetComponentInChildren<Text>().text = (LevelsList.FindIndex(x => x.name == level.name) + 1).ToString();
            newButton.name = "button_" + levelNo;
            Button btn = newButton.GetComponent<Button>();
            // levelNo is declared inside the loop, so each button's lambda keeps its own level
            // suffix.
            btn.onClick.AddListener(() => SelectLevel(levelNo));

            // The index is 0-based, so with topLevel 3 the first three entries are enabled; other
            // buttons keep the prefab's interactable value.
            if (LevelsList.FindIndex(x => x.name == level.name) <= menuManager.topLevel - 1) {
                btn.interactable = true;
            }
            // SetParent keeps world scale by default, so the local scale is reset to one after
            // reparenting under the UI panel.
            btn.transform.localScale = Vector3.one;
        }
    }

    void Start ()
    {
    }

    void Update ()
    {
    }

    /// <summary>
    /// Ignores its argument. Returns the suffixes of names shaped 'level_&lt;suffix&gt;' with no
    /// further underscore and no '(', excluding 'level_label'; a name shorter than six characters
    /// makes Substring throw.
    /// </summary>
    private string[] GetLevelsInPack (string levelDirectoryPath)
    {
        List<string> directoryItems = new List<string>();

        foreach (var item in LevelsList)
        {
            if (item.name.Substring(0, 6) == "level_" && item.name.LastIndexOf("_") == 5 && item.name.LastIndexOf("(") == -1 && item.name != "level_label")
            {
                if (PHreferences.DEBUG) 
                    Debug.Log(item.name);
                if (PHreferences.DEBUG) 
                    Debug.Log(item.name.Substring(item.name.LastIndexOf("_") + 1));
                directoryItems.Add(item.name.Substring(item.name.LastIndexOf("_") + 1));
            }
        }

        return directoryItems.ToArray();
    }

    public void SelectLevel (string levelNo)
    {
        if (PHreferences.DEBUG)
            Debug.Log(levelNo);
        // Reverses the button mapping by looking up 'level_' plus the suffix. An unknown suffix
        // makes FindIndex return -1, so 0 is passed.
        menuManager.OnStartClick(LevelsList.FindIndex(x => x.name == "level_" + levelNo) + 1);
    }

    /// <summary>
    /// Searches every file under the path recursively and returns, without extension, the .prefab
    /// names shaped 'level_&lt;suffix&gt;' with no further underscore.
    /// </summary>
    private string[] GetResources (string levelDirectoryPath)
    {
        System.IO.DirectoryInfo inf = new System.IO.DirectoryInfo(levelDirectoryPath);
        List<string> directoryItems = new List<string>();

        System.IO.FileInfo[] fileInfos = inf.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
        foreach (System.IO.FileInfo fi in fileInfos) 
        {
            if (fi.Name.Substring(0, 6) == "level_" && fi.Extension == ".prefab" && fi.Name.LastIndexOf("_") == 5) {
                if (PHreferences.DEBUG) 
                    Debug.Log(fi.Name);
                directoryItems.Add(fi.Name.Substring(0, fi.Name.IndexOf(fi.Extension)));
            }
        }

        return directoryItems.ToArray();
    }

    /// <summary>
    /// Walks Application.dataPath depth-first with an explicit stack. Each folder named exactly
    /// Resources is collected and still descended into, so nested ones are listed, and a folder
    /// that cannot be read is skipped.
    /// </summary>
    public static string[] GetResourcesDirectories ()
    {        
        List<string> directoryItems = new List<string>();
        Stack<string> stack = new Stack<string>();

        stack.Push(Application.dataPath);

         while (stack.Count > 0)
         {
             string dir = stack.Pop();

             try
             {
                 foreach (string subDir in System.IO.Directory.GetDirectories(dir))
                 {
                     if (System.IO.Path.GetFileName(subDir).Equals("Resources"))
                         directoryItems.Add(subDir);
                     stack.Push(subDir);
                 }
             }
             catch
             {
                  if (PHreferences.DEBUG)
                    Debug.LogError("Directory " + dir + " couldn't be read from.");
             }
         }

        return directoryItems.ToArray();
    }
}
