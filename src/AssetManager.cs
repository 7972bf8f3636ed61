/*
 * Downloads the game's data at startup and hands out assets from it. SetupAndBoot waits for
 * GameManager, then Bootstrap fetches a JSON document from the configured URL and builds the
 * platform bundle path from its base_url. LoadBundlesCoroutineFromBootstrap then loads each listed
 * bundle in turn through Unity's versioned cache, deleting older cached versions first. Loaded
 * bundles go into a name-keyed dictionary that the static lookup helpers read through
 * GameManager's instance. Progress, the current request and any error sit in public fields that a
 * loading screen polls every frame, and that screen can set loading to null to abort a stalled
 * download.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using UnityEngine;
using MiniJSON;

/// <summary>
/// Asset manager - Manages the initial loading of the game's data (packs and player config)
/// </summary>
public class AssetManager : MonoBehaviour
{
    /// <summary>
    /// -1 until the bundle list has been counted, then the number of bundles still to load;
    /// reaching 0 makes AreBundlesLoaded true.
    /// </summary>
    private int loadingPending = -1;
    /// <summary>
    /// Request currently being awaited, or null; the loading screen may dispose it and set this to
    /// null, which the download loop treats as a timeout.
    /// </summary>
    public WWW loading;
    [HideInInspector]
    public string loadingText;
    /// <summary>
    /// Null while there is no error; set to a user-facing message when any step fails, and reset to
    /// null by each SetupAndBoot.
    /// </summary>
    [HideInInspector]
    public string loadingError;
    /// <summary>
    /// Expected byte size of the bundle being fetched; 0 when it comes from the cache or its size
    /// could not be read.
    /// </summary>
    [HideInInspector]
    public int loadingFileSize;
    /// <summary>
    /// Position of the bundle being loaded, counted from 1 up to loadingCount.
    /// </summary>
    [HideInInspector]
    public int loadingIndex;
    [HideInInspector]
    public int loadingCount;
    /// <summary>
    /// Summed remote sizes of the bundles that are not cached, and the bytes of bundles finished so
    /// far; both are reset at the start of each load pass.
    /// </summary>
    private int totalLoadingFileSize;
    private int totalLoadedFileSize;

    private Configuration configuration;
    /// <summary>
    /// Same component fetched through GameManager; Load reads the bundles dictionary through this
    /// reference.
    /// </summary>
    private AssetManager assetManager;

    private string pathToBundles;

    /// <summary>
    /// Loaded bundles by name; kept across repeated SetupAndBoot calls, so bundles that are already
    /// loaded are skipped on a retry.
    /// </summary>
    private Dictionary<string, AssetBundle> bundles;

    /// <summary>
    /// Bundle name and cache version pairs gathered in the first pass, in bootstrap order.
    /// </summary>
    private List<KeyValuePair<string, int>> bundlesPendingList;

    private Dictionary<string, object> bootstrap;

    private string platform;

    /// <summary>
    /// Count of old cached versions removed during the current load pass, used only for the log.
    /// </summary>
    private int oldBundlesDeleted;

    public int TotalBytes
    {
        get { return this.totalLoadingFileSize; }
    }

    public int DownloadedBytes
    {
        // Finished bytes plus the current request's share of its expected size; for example, 3000
        // bytes done and a 2000-byte bundle at 0.5 progress gives 4000. A cached bundle adds
        // nothing because loadingFileSize is 0.
        get { return this.totalLoadedFileSize + (this.loading == null ? 0 : (int)(this.loadingFileSize * this.loading.progress)); }
    }

    public bool isReady
    {
        // True once the bootstrap body parsed to a JSON object, even if its base_url later proves
        // missing, so callers must also check loadingError.
        get { return !object.ReferenceEquals(bootstrap, null); }
    }

    public bool AreBundlesLoaded
    {
        get { return loadingPending == 0; }
    }

    /// <summary>
    /// Accepts the server certificate when TLS reports no policy errors. Otherwise a missing
    /// certificate or a name mismatch rejects it. Chain errors reject it only if some chain element
    /// has a status other than unknown revocation, offline revocation or no error, so a chain whose
    /// only problem is RevocationStatusUnknown is accepted. The outcome and reasons are logged
    /// either way.
    /// </summary>
    private static bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        if (sslPolicyErrors == SslPolicyErrors.None)
        {
            return true;
        }

        // Do not allow this client to communicate with unauthenticated servers.

        var result = true;

        string errorMessage = "The server could not be validated for the following reason(s):\r\n";
        if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) == SslPolicyErrors.RemoteCertificateNotAvailable)
        {
            errorMessage += "\r\n    -The server did not present a certificate.\r\n";
            result = false;
        }
        else
        {
            // The errors are not due to RemoteCertificateNotAvailable being the only problem. so we check the rest.
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                errorMessage += "\r\n    -The certificate name does not match the authenticated name.\r\n";
                result = false;
            }

            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                foreach (var t in chain.ChainStatus)
                {
                    if (t.Status != X509ChainStatusFlags.RevocationStatusUnknown && t.Status != X509ChainStatusFlags.OfflineRevocation && t.Status != X509ChainStatusFlags.NoError)
                    {
                        // bad!
                        errorMessage += "\r\n    -" + t.StatusInformation;
                        result = false;
                    }
                }
            }
        }

        Debug.Log("Remote certificate " + (result ? "accepted" : "not accepted!") + "\n" + errorMessage);
        return result;
    }

    /// <summary>
    /// Adds the validation callback process-wide on ServicePointManager, which applies to
    /// WebRequest calls such as the HEAD requests in RemoteFileSize.
    /// </summary>
    void Awake()
    {
        Debug.Log("[AssetManager] Performing Awake");
        
        // Validate remote SSL certificates
        ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidationCallback;

        // Appended to base_url to form pathToBundles, so bundle URLs always point into the Android
        // folder.
        platform = "Android";
    }

    /// <summary>
    /// Starts Bootstrap without waiting for it to finish; callers track completion through isReady,
    /// AreBundlesLoaded and loadingError. Calling it again, as the loading screen's retry does,
    /// keeps the bundles that are already loaded.
    /// </summary>
    public IEnumerator SetupAndBoot()
    {
        Debug.Log("[AssetManager] Performing SetupAndBoot (waiting GameManager to activate)");

        // The do-while yields at least one frame even when GameManager is already active.
        do
        {
            yield return null;
        } while (!GameManager.isActive);

        Debug.Log("[AssetManager] Continuing with SetupAndBoot (GameManager activated)");

        // Initialize references
        configuration = GameManager.instance.configuration;
        assetManager = GameManager.instance.assetManager;

        GameManager.instance.gameLoadedFromLoadScene = true;

        if (bundles == null)
        {
            bundles = new Dictionary<string, AssetBundle>();
        }
        else {
            Debug.Log("[AssetManager] Resetup: not recreating bundles dictionary!");
        }
        // Back to -1 so AreBundlesLoaded stays false until the new bundle list is counted.
        loadingPending = -1;
        loadingError = null;

        StartCoroutine(Bootstrap());
    }

    public bool IsBundleLoaded(string bundleName)
    {
        if (bundleName == null)
        {
            Debug.LogWarning("Null bundleName in IsBundleLoaded!");
            return false;
        }
        return bundles.ContainsKey(bundleName);
    }

    /// <summary>
    /// Synchronous lookup that returns null, with a logged error, when the bundle isn't loaded or
    /// holds no matching asset; event bundle names are first reduced to the file name.
    /// </summary>
    public T LoadAssetFromBundle<T>(string bundleName, string assetName) where T : UnityEngine.Object
    {
        if (!IsBundleLoaded(bundleName))
        {
            Debug.LogError("Bundle " + bundleName + " not loaded");
            return null;
        }

        assetName = GetBundleAssetName(bundleName, assetName);

        T asset = bundles[bundleName].LoadAsset<T>(assetName);
        if (asset == null)
        {
            Debug.LogError("No asset " + assetName + " on bundle " + bundleName);
        }
        return asset;
    }

    /// <summary>
    /// Invokes the callback once after the async request completes: with the asset when it is a T,
    /// otherwise with null, logging a type mismatch if an object of another type came back. Expects
    /// the bundle to be loaded already, which GetAssetFromBundleAsync checks.
    /// </summary>
    IEnumerator Load<T>(string bundleName, string assetName, System.Action<T> callback) where T : UnityEngine.Object
    {
        AssetBundleRequest op = assetManager.bundles[bundleName].LoadAssetAsync(assetName, typeof(T));

        yield return op;

        Debug.Log("Asset " + assetName + " loaded from bundle " + bundleName);

        if (op.asset != null && op.asset is T)
        {
            callback(op.asset as T);
        }
        else
        {
            if (op.asset != null)
            {
                Debug.LogError(bundleName + "/" + assetName + " returns an object of type " + op.asset.GetType().Name + " instead of " + typeof(T).Name);
            }
            callback(null);
        }
    }

    public static void GetAssetFromBundleAsync<T>(string bundleName, string assetName, System.Action<T> callback) where T : UnityEngine.Object
    {
        if (null == callback)
        {
            Debug.LogError("Attempt to load asset async with no callback");
            return;
        }

        AssetManager assetManager = GameManager.instance.assetManager;
        if (assetManager != null && assetManager.IsBundleLoaded(bundleName))
        {
            // The coroutine runs on the manager component; when the manager or the bundle is
            // missing, the callback instead gets null at once, within this same call.
            assetManager.StartCoroutine(assetManager.Load<T>(bundleName, GetBundleAssetName(bundleName, assetName), callback));
        }
        else
        {
            Debug.LogError("Asset '" + assetName + "' not found on bundle '" + bundleName + "'");
            callback(null);
        }
    }

    // Event bundle asset names are full paths, so only the file name is used
    private static string GetBundleAssetName(string bundleName, string assetName)
    {
        // Applies to any bundle name beginning with "event": for example, an asset name
        // "a/b/Icon.png" becomes "Icon.png", while other bundles keep the name as given.
        if (bundleName.StartsWith("event"))
        {
            assetName = Path.GetFileName(assetName);
        }
        return assetName;
    }
    

    // Helper method to build the editor path to a Bundled resource using resource file extensions
    // i.e.: GetEditorAssetPath<GameObject>("zomons/enemies", "Charlie") 
    //       Gives us "Assets/Bundled/zomons/enemies/Prefabs/Charlie.prefab"
    private static string GetEditorAssetPath<T>(string bundleName, string assetName)
    {
        // A leading slash is added so the asset name joins the bundle name as a path segment.
        if (!assetName.StartsWith("/"))
        {
            assetName = "/" + assetName;
        }
        // Zomons exception
        if (bundleName.StartsWith("zomons/"))
        {
            // Zomons bundles put each type in its own subfolder; any other type gets neither a
            // folder nor an extension.
            if (typeof(T).Equals(typeof(GameObject))) {
                assetName = "/Prefabs" + assetName + ".prefab";
            }
            else if (typeof(T).Equals(typeof(AudioClip))) {
                assetName = "/Audios" + assetName + ".wav";
            }
            else if (typeof(T).Equals(typeof(Texture))) {
                assetName = "/Icons" + assetName + ".png";
            }
            else if (typeof(T).Equals(typeof(Sprite))) {
                assetName = "/Icons" + assetName + ".png";
            }
            
        }
        // Regular exports (no directory)
        else if (typeof(T).Equals(typeof(GameObject))) {
            assetName += ".prefab";
        }
        else if (typeof(T).Equals(typeof(AudioClip))) {
            assetName += ".wav";
        }
        else if (typeof(T).Equals(typeof(Texture))) {
            assetName += ".png";
        }
        else if (typeof(T).Equals(typeof(Sprite))) {
            assetName += ".png";
        }

        return "Assets/Bundled/" + bundleName + assetName;
    }

    public static T GetAssetFromBundle<T>(string bundleName, string assetName) where T : UnityEngine.Object
    {
        AssetManager assetManager = GameManager.instance.assetManager;
        if (assetManager != null)
        {
            T asset = assetManager.LoadAssetFromBundle<T>(bundleName, assetName);
            if (asset != null)
            {
                Debug.Log("Asset " + assetName + " loaded from bundle " + bundleName);
                return asset;
            }
        }
        // Reached both when there is no manager and when the load fails; in the latter case
        // LoadAssetFromBundle has already logged its own error too.
        Debug.LogError("Asset '" + assetName + "' not found on bundle '" + bundleName + "'");

        return null;
    }

    /// <summary>
    /// Issues a blocking HEAD request for the size in bytes; any exception is logged and gives 0.
    /// The long length is cast to int. A size of 0 makes the loading screen show "Loading part"
    /// instead of byte counts for that bundle.
    /// </summary>
    private int RemoteFileSize(string url)
    {
        int length = 0;
        try
        {
            WebRequest req = WebRequest.Create(url);
            req.Method = "HEAD";
            using (WebResponse resp = req.GetResponse())
            {
                length = (int)resp.ContentLength;
            }
        }
        catch (Exception e)
        {
            Debug.Log("[RemoteFileSize] Exception requesting remote url " + url + ":\n" + e.ToString());
        }
        return length;
    }

    /// <summary>
    /// Fetches and parses the bootstrap JSON, sets pathToBundles, then starts the bundle loader.
    /// Each failure sets loadingError and stops. A body that doesn't yield a JSON object leaves
    /// bootstrap null and reports "Invalid data (1)".
    /// </summary>
    IEnumerator Bootstrap()
    {
        Debug.Log("[AssetManager] Performing Bootstrap");

        loadingText = "Initializing...";
        using (WWW www = new WWW(configuration.BootstrapURL))
        {
            yield return www;
            if (!string.IsNullOrEmpty(www.error))
            {
                Debug.Log(www.error + "\nAccesing bootstrap url: " + configuration.BootstrapURL);
                loadingError = www.error + "\nInitialization data";
                yield break;
            }

            bootstrap = Json.Deserialize(www.text) as Dictionary<string,object>;
            yield return null;
        }

        object baseUrlObj;
        if(bootstrap != null && bootstrap.TryGetValue("base_url", out baseUrlObj)) {
            string baseUrl = baseUrlObj as string;
            // Nothing is inserted between the parts: a base_url of "X/" gives "X/Android/", so
            // base_url must carry its own trailing slash.
            pathToBundles = baseUrl + platform + "/";
        }
        else {
            Debug.LogWarning("[AssetManager] Invalid bootstrap JSON");
            loadingError = "Invalid data (1)";
            yield break;
        }
        if (!isReady) {
            Debug.LogWarning("[AssetManager] There was an error loading bootstrap file");
            yield break;
        }

        Debug.Log("[AssetManager] Bootstrap loaded successfully");
        StartCoroutine(LoadBundlesCoroutineFromBootstrap());
    }

    /// <summary>
    /// Makes two passes over the bootstrap's bundles list. The first validates each entry, skips
    /// loaded bundles, purges older cached versions, marks cached ones as used and sums the remote
    /// sizes of the rest. The second loads the pending bundles one at a time. On a timeout or error
    /// it sets loadingError and stops, leaving loadingPending above 0 so AreBundlesLoaded stays
    /// false.
    /// </summary>
    IEnumerator LoadBundlesCoroutineFromBootstrap()
    {
        Debug.Log("[AssetManager] Loading bundles...");
        // Unity's cache must be ready before any version check or cached load.
        while (!Caching.ready)
        {
            yield return null;
        }
        oldBundlesDeleted = 0;

        loadingText = null;

        if (bootstrap.ContainsKey("version") && bootstrap["version"] != null) {
            Message.DataVersion = bootstrap["version"].ToString();
        }

        totalLoadingFileSize = 0;
        totalLoadedFileSize = 0;
        object bundlesObj;
        if (bootstrap.TryGetValue("bundles", out bundlesObj))
        {
            var bundlesList = bundlesObj as List<object>;

            bundlesPendingList = new List<KeyValuePair<string, int>>();
            // Each bundle will be downloaded
            Dictionary<string,int> remoteFileSizes = new Dictionary<string, int>();

            // Each entry is cast to a JSON object; its "version" is converted to int and used as
            // the cache version.
            foreach (Dictionary<string,object> bundle in bundlesList)
            {
                object bundleNameObj;
                object bundleVersionObj;
                if (bundle.TryGetValue("bundle", out bundleNameObj) && bundle.TryGetValue("version", out bundleVersionObj))
                {
                    string bundleName = bundleNameObj.ToString();
                    int bundleVersion = Convert.ToInt32(bundleVersionObj);
                    string url = pathToBundles + bundleName;

                    if (IsBundleLoaded(bundleName))
                    {
                        Debug.Log("[AssetManager] Skipped already loaded bundle " + bundleName + " at version " + bundleVersion);
                        continue;
                    }

                    // Old versions of this URL are purged before the cache check, so only the
                    // wanted version counts as cached.
                    yield return StartCoroutine(DeleteOldBundleVersions(url, bundleVersion));
                    if (Caching.IsVersionCached(url, bundleVersion))
                    {
                        Caching.MarkAsUsed(url, bundleVersion);
                    }
                    else
                    {
                        // Fetch file size
                        int fileSize = RemoteFileSize(url);
                        remoteFileSizes[url] = fileSize;
                        // Only uncached bundles count toward TotalBytes, matching DownloadedBytes,
                        // which adds 0 for cached ones.
                        totalLoadingFileSize += fileSize;
                    }
                    bundlesPendingList.Add(new KeyValuePair<string, int>(bundleName, bundleVersion));
                }
                else {
                    loadingError = "Invalid data (3)";
                    yield break;
                }
            }
            if (oldBundlesDeleted != 0) {
                Debug.Log(string.Format("[AssetManager] Caching - Deleted {0} old bundles",oldBundlesDeleted));
            }
            Debug.Log(string.Format("[AssetManager] Caching - Space Occupied: {0}",BytesToString(Caching.spaceOccupied)));

            // Load asset bundles
            loadingCount = loadingPending = bundlesPendingList.Count;
            loadingIndex = 0;
            foreach (KeyValuePair<string,int> bundle in bundlesPendingList)
            {
                ++loadingIndex;
                string bundleName = bundle.Key;
                int bundleVersion = bundle.Value;
                string url = pathToBundles + bundleName;

                if (Caching.IsVersionCached(url, bundleVersion))
                {
                    Debug.Log("[AssetManager] Loading bundle " + bundleName + " at version " + bundleVersion + " from cache");
                    loadingFileSize = 0;
                }
                else
                {
                    Debug.Log("[AssetManager] Downloading bundle " + bundleName + " at version " + bundleVersion + " from " + url);
                    // Falls back to a fresh HEAD request when the first pass found the bundle
                    // cached but it has since left the cache, so it has no recorded size.
                    if (!remoteFileSizes.TryGetValue(url, out loadingFileSize)) {
                        Debug.LogWarning("Remote URL "+url+" not in fetched file sizes list");
                        loadingFileSize = RemoteFileSize(url);
                    }
                }

                loadingError = null;
                // Download or load cached bundle
                using(WWW www = WWW.LoadFromCacheOrDownload(url, bundleVersion))
                {             
                    // Published so the loading screen can read its progress and, after 10 s
                    // without progress, dispose it and null this field.
                    loading = www;
                    yield return www;
                    // Null here means the loading screen aborted the stalled request.
                    if (loading == null)
                    {
                        Debug.Log("[AssetManager] Timeout accesing pack url: " + url);
                        loading = null;
                        loadingError = "Download timed out.\n\nPlease check your network connectivity and try again.";
                        break;
                    }
                    if (!string.IsNullOrEmpty(www.error))
                    {
                        Debug.Log(www.error + "\nAccesing pack url: " + url);
                        loading = null;
                        loadingError = "Error downloading " + bundleName + "\n\n" + www.error;
                        break;
                    }

                    // A bundle's bytes and pending count change only after its request succeeds.
                    totalLoadedFileSize += loadingFileSize;

                    loadingPending--;
                    bundles.Add(bundleName, www.assetBundle);

                    // Clears the field only if it still points at this request.
                    if (loading == www)
                    {
                        loading = null;
                    }
                }
                Debug.Log("[AssetManager] Finished loading " + bundleName);

                // Runs after each bundle, releasing memory from the finished request and any
                // unreferenced assets before the next load.
                GC.Collect();
                Resources.UnloadUnusedAssets();
            }
        }
        else {
            loadingError = "Invalid data (2)";
            yield break;
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches EB, keeping at most one
    /// decimal: 1536 gives "1.5KB" and 512 gives "512B".
    /// </summary>
    static string BytesToString(long byteCount)
    {
        string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
        double bytes = byteCount;
        int place = 0;
        while (bytes >= 1024 && place+1 < suf.Length)
        {
            place++;
            bytes /= 1024;
        }
        return string.Format("{0:0.#}{1}", bytes, suf[place]);
    }

    /// <summary>
    /// Walks versions from version-1 down to 1, waiting one frame per step. For each version still
    /// cached it issues a versioned cache request that drops it; for example, version 4 checks 3, 2
    /// and 1. Version 0 is never checked.
    /// </summary>
    IEnumerator DeleteOldBundleVersions(string url, int version)
    {
        int v=version-1;
        while (v > 0)
        {
            if (Caching.IsVersionCached(url, v)) {
                Debug.Log(string.Format("[AssetManager] Deleting old bundle version {0}@{1}", url, v));
                // WWW.LoadFromCacheOrDownload is called with a fake URL and version, it wouldn't delete otherwise
                string fileName = Path.GetFileName(url);
                string fakeUrl = string.Format("http://www.example.com/{0}", fileName);
                uint fakeCRC = 1; // whatever

                // This call will delete the old cached version, as this method is the only way for the WWW object to detect outdated cache versions
                using (WWW www = WWW.LoadFromCacheOrDownload(fakeUrl, v, fakeCRC))
                {
                    yield return www;
                }
                oldBundlesDeleted++;
            }
            yield return null;
            v--;
        }
    }

    /// <summary>
    /// Unload(false) frees the bundles but keeps assets already loaded from them alive. Clearing
    /// the dictionary means the next load pass fetches every bundle again.
    /// </summary>
    public void UnloadAllBundles()
    {
        foreach (KeyValuePair<string,AssetBundle> pair in bundles)
        {
            Debug.Log("[AssetManager] Unloading bundle " + pair.Key);
            pair.Value.Unload(false);
        }
        bundles.Clear();
        Debug.Log("[AssetManager] Bundles Unloaded");
    }
}
