/*
 * Drives the startup loading screen. Start launches LoadGame, which runs the AssetManager's setup
 * and waits for the bootstrap and all bundles, then loads the target scene asynchronously. It
 * stops quietly whenever the manager reports an error. Each frame, Update polls the manager to
 * fill the labels and the 256-unit progress bar, aborts a download that makes no progress for 10
 * seconds, and shows any error in a popup. HideMessage closes the popup and runs LoadGame again as
 * a retry.
 */
using System;
using System.Collections;
using Facebook;
using UnityEngine;
using UnityEngine.UI;

public class LoadScene : MonoBehaviour
{
    public string sceneBundle;
    public string sceneName;
    private AsyncOperation loadLevelAsync;

    public RectTransform progressBarMask;
    public Text progressLabel;
    public Text completionLabel;

    public Text messageLabel;
    public GameObject messagePopup;

    private GameManager gameManager;

    private AssetManager manager;

    /// <summary>
    /// Last seen progress of the current request, used to detect stalls.
    /// </summary>
    private float previousProgress;

    /// <summary>
    /// Seconds the current request's progress has stayed unchanged.
    /// </summary>
    private float stallTime;

    void Awake()
    {
        Debug.Log("[LoadScene] Performing Awake");

        // The flag is set before Init's callback runs, so a later Awake only activates the app
        // instead of initialising again.
        if (Zomon.FacebookIsInitialized)
        {
            FB.ActivateApp();
        }
        else {
            Debug.Log("[LoadScene] Initializing Facebook from Awake...");
            // Initialize the Facebook SDK
            Zomon.FacebookIsInitialized = true;
            FB.Init(delegate {
                Debug.Log("[LoadScene] Facebook initialized from Awake");
                FB.ActivateApp();
            }, null);
        }
    }

    void Start()
    {
        Debug.Log("[LoadScene] Performing Start");

        StartCoroutine(LoadGame());
    }

    private IEnumerator LoadGame()
    {
        Debug.Log("[LoadScene] Performing LoadGame");

        previousProgress = 0f;
        stallTime = 0f;

        // Keeps the screen on and caps the frame rate at 10 during loading; 60 is restored once
        // the scene has loaded.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        Application.targetFrameRate = 10;

        Debug.Log("[LoadScene] Setup AssetManager");
        manager = GameManager.instance.assetManager;

        // Returns once GameManager is active and Bootstrap has been started, not when loading
        // ends.
        yield return StartCoroutine(manager.SetupAndBoot());

        Debug.Log("[LoadScene] Waiting for AssetManager to be ready");
        // Either readiness or an error ends each wait; on an error, Update shows the popup and
        // this coroutine just stops.
        while (!manager.isReady && manager.loadingError == null) {
            yield return null;
        }
        if (manager.loadingError != null) {
            yield break;
        }

        while (!manager.AreBundlesLoaded && manager.loadingError == null) {
            yield return null;
        }
        if (manager.loadingError != null) {
            yield break;
        }

        Debug.Log("[LoadScene] Loading level "+sceneName);

        loadLevelAsync = Application.LoadLevelAsync(sceneName);

        yield return loadLevelAsync;

        Debug.Log("[LoadScene] LoadGame completed");
        Application.targetFrameRate = 60;
    }

    void Update()
    {
        float progress = 0f;
        string progressText = manager.loadingText ?? "Loading...";
        string completionText = string.Empty;
        if (loadLevelAsync != null)
        {
            progress = loadLevelAsync.progress;
            if (loadLevelAsync.isDone)
            {
                Debug.Log("[LoadScene] Level loading done");
                loadLevelAsync = null;
            }
        }
        // A download's progress overrides the scene-load progress.
        if (manager.loading != null)
        {
            try {
                progress = manager.loading.progress;
                if (manager.loadingFileSize > 0)
                {
                    progressText = "Downloading part " + manager.loadingIndex + "/" + manager.loadingCount;
                    // With 2048 KB total and 1024 KB received, the label reads "1,024K of 2,048K"
                    // and the bar is half full.
                    float totalKB = manager.TotalBytes / 1024f;
                    float downloadedKB = manager.DownloadedBytes / 1024f;
                    if (totalKB > 0)
                    {
                        completionText = string.Format("{0:n0}K of {1:n0}K", downloadedKB, totalKB);
                        // Shown when every byte is counted but the request has stalled past half a
                        // second.
                        if (totalKB == downloadedKB && stallTime > 0.5f)
                        {
                            progressText = "Checking part " + manager.loadingIndex + "/" + manager.loadingCount;
                        }
                        progress = downloadedKB / totalKB;
                    }
                    else {
                        // Spreads the bar over the bundles: with 4 bundles, part 2 at 0.5 gives (2
                        // + 0.5 - 1) / 4 = 0.375.
                        progress = (1f / manager.loadingCount) * (manager.loadingIndex + progress - 1);
                    }
                }
                else {
                    progressText = "Loading part " + manager.loadingIndex + "/" + manager.loadingCount;
                    progress = (1f / manager.loadingCount) * (manager.loadingIndex + progress - 1);
                }
            }
            catch (Exception e) {
                Debug.Log("Exception reading loading status: " + e.ToString());
            }
            if (manager.loading.progress != previousProgress)
            {
                stallTime = 0f;
                previousProgress = manager.loading.progress;
            }
            else {
                stallTime += Time.deltaTime;
                // Forced timeout after a progress-less 10s download
                if (stallTime >= 10f && manager.loading.progress < 1.0f)
                {
                    Debug.LogError("Forcing timeout, download stalled at " + (previousProgress*100) + "% for " + stallTime + "s");
                    // Disposing the request and clearing loading is what AssetManager's loop reads
                    // as a timeout, so it reports the timeout message and stops.
                    manager.loading.Dispose();
                    manager.loading = null;
                }
            }
        }
        // Runs every frame while an error is set, so the popup keeps being shown until the next
        // SetupAndBoot clears the error.
        if (!string.IsNullOrEmpty(manager.loadingError))
        {
            ShowMessage(manager.loadingError);
            progressText = string.Empty;
        }
        progressLabel.text = progressText;
        completionLabel.text = completionText;
        progressBarMask.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 256 * progress);
    }

    /// <summary>
    /// Retry path: LoadGame calls SetupAndBoot again, which resets the error and skips bundles
    /// already loaded.
    /// </summary>
    public void HideMessage()
    {
        messagePopup.GetComponent<AutoHide>().Hide();
        StartCoroutine(LoadGame());
    }

    public void ShowMessage(string message)
    {
        messageLabel.text = message;
        messagePopup.SetActive(true);
    }
}
