/*
 * Shows Unity Ads and pauses the game while they play. The manager is a scene-persistent singleton
 * reached through instance. ShowAd plays a plain ad, and ShowRewardedAd plays the "rewardedVideo"
 * placement with a result handler picked by option. Both start WaitForAd, which freezes
 * Time.timeScale until the ad closes. The reward handlers act only on a Finished result and pass
 * rewards on through Messenger broadcasts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using UnityEngine.Advertisements;

public class AdsManager : MonoBehaviour
{
    public static AdsManager instance = null;

    private void OnEnable()

    {

        DontDestroyOnLoad(gameObject);

    }


    void Awake()
    {
        // The first AdsManager to wake becomes instance, and any later copy destroys its own
        // GameObject, so only one remains.
        if (instance == null)
            instance = this;
        else if (instance != this)
            Destroy(gameObject);
    }

    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {

    }

    public void ShowAd()
    {
        if (Advertisement.IsReady())
        {

            Advertisement.Show();
            StartCoroutine(WaitForAd());
        }
    }

    

    public void ShowRewardedAd(int option)
    {
        if (Advertisement.IsReady("rewardedVideo"))
        {
            if (PHreferences.DEBUG)
                Debug.Log("show rew");
            var options = new ShowOptions();
            // Option 0 pays tokens, and option 9 unlocks the start. Any other value keeps the
            // empty ShowOptions, so no result handler runs and no reward is given.
            if (option == 0)
            {
                options = new ShowOptions { resultCallback = HandleShowRewardedResult };
            }
            else if (option == 9)
            {
                options = new ShowOptions { resultCallback = HandleShowRewardedMMResult };
            }
            Advertisement.Show("rewardedVideo", options);
            StartCoroutine(WaitForAd());
        }
    }

    void HandleShowRewardedMMResult(ShowResult result)
    {
        switch (result)
        {
            case ShowResult.Finished:
                if (PHreferences.DEBUG)
                    Debug.Log("The ad was successfully shown.");
                Messenger.Broadcast("unlock start");

                break;
            case ShowResult.Skipped:
                if (PHreferences.DEBUG)
                    Debug.Log("The ad was skipped before reaching the end.");
                break;
            case ShowResult.Failed:
                if (PHreferences.DEBUG)
                    Debug.LogError("The ad failed to be shown.");
                break;
        }
    }

    void HandleShowRewardedResult(ShowResult result)
    {
        switch (result)
        {
            case ShowResult.Finished:
                if (PHreferences.DEBUG)
                    Debug.Log("The ad was successfully shown.");
                // A null GameManager.instance means no gameplay scene is running, so the 100
                // tokens are paid here and the watch time is saved as a local-format string.
                if (GameManager.instance == null)
                {
                    TokenManager.instance.AddTokens(100);
                    PHreferences.instance.SetString("last ads time", DateTime.Now.ToString());
                }

                Messenger.Broadcast<int>("buy product", 0);
                if (GameManager.instance != null)
                {
                    Messenger.Broadcast("ad seen");
                }

                break;
            case ShowResult.Skipped:
                if (PHreferences.DEBUG)
                    Debug.Log("The ad was skipped before reaching the end.");
                break;
            case ShowResult.Failed:
                if (PHreferences.DEBUG)
                    Debug.LogError("The ad failed to be shown.");
                break;
        }
    }
    IEnumerator WaitForAd()
    {
        float currentTimeScale = Time.timeScale;
        Time.timeScale = 0f;
        // Waiting one frame first gives Advertisement.isShowing a chance to turn true before the
        // loop checks it.
        yield return null;

        // Waiting by null frames still works at timeScale 0, unlike WaitForSeconds.
        while (Advertisement.isShowing)
            yield return null;

        Time.timeScale = currentTimeScale;
    }
}
