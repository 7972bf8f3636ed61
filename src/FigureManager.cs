/*
 * Caches creature prefabs that are fetched asynchronously from asset bundles, and instantiates one
 * at a time under a scene transform. Every request is keyed by model name plus bundle:
 * loadedFigures holds finished prefabs, pendingRequests marks downloads in flight with their start
 * time, and callbacks chains the delegates waiting on each key. ShowFigure and LoadFigure either
 * serve the cache, join a pending key's callback chain, or start a download whose result goes to
 * RequestCompleted. A null result there retries one evolution lower, down to a shared placeholder,
 * while Update evicts the oldest cached prefab whenever more than ten are held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class FigureManager : MonoBehaviour {
    public delegate void FigureLoadedCallback(GameObject creature);
    /// <summary>
    /// Cache entry holding the prefab as returned by the bundle load, plus a timestamp that Update
    /// uses to pick which entry to evict; after creation, only LoadFigure refreshes it.
    /// </summary>
    private class LoadedFigure {
        public GameObject figure;
        public DateTime   loadTime;
        
        public LoadedFigure(GameObject f) {
            figure = f;
            loadTime = DateTime.Now;
        }
    }
    
    /// <summary>
    /// Maps each key to its request start time; an entry older than 60 seconds is treated as stale
    /// and replaced by a fresh download on the next request for that key.
    /// </summary>
    Dictionary<string, DateTime>                   pendingRequests = new Dictionary<string, DateTime>();
    Dictionary<string, LoadedFigure>               loadedFigures   = new Dictionary<string, LoadedFigure>();
    List<GameObject>                               visibleFigures  = new List<GameObject>();
    /// <summary>
    /// Holds at most one delegate per key; each new waiter is wrapped together with the previous
    /// delegate so that both run, oldest first, and the entry is removed once invoked.
    /// </summary>
    Dictionary<string, FigureLoadedCallback>       callbacks       = new Dictionary<string, FigureLoadedCallback>();    
    /// <summary>
    /// Key of the figure most recently instantiated, e.g. Zomon_Fire_level3@zomons/pack-1;
    /// DestroyVisibleFigures does not clear it.
    /// </summary>
    [HideInInspector] public string                FigureShown = null;

    /// <summary>
    /// Only one figure is on screen at a time, because both show paths call this before
    /// instantiating the new copy.
    /// </summary>
    void DestroyVisibleFigures() {
        foreach (GameObject f in visibleFigures) {
            Destroy(f);
        }
        visibleFigures.Clear();
    }

    /// <summary>
    /// Offset applied with Transform.Translate in the figure's local space after parenting; the
    /// three altar scenes push it 0.142 units along z, and the other roots leave it in place.
    /// </summary>
    Vector3 GetTranslationForRoot(string rootName) {
        switch (rootName) {
        case "Enhance Altar":
        case "Evolve Altar":
        case "Engrave Altar":
            return new Vector3(0.0f, 0.0f, 0.142f);
        case "Figures":
        case "Altar":
            return Vector3.zero;
        default:
            Debug.LogWarning("Unrecognized figure scene: " + rootName);
            return Vector3.zero;
        }
    }

    // Shows the requested figure immediatly, downloading it if required
    public void ShowFigure(string baseModelName, string bundleName, int evolution, Transform root) {    
        string   fullModelName = FullModelName(baseModelName, evolution);
        string   modelNameWithBundle = FullModelNameWithBundle(baseModelName, bundleName, evolution);
        if (root == null) {
            Debug.LogError("Attempt to show figure at a null destination");
            return;
        }
        LoadedFigure figure;
        if (loadedFigures.TryGetValue(modelNameWithBundle, out figure)) {
            DestroyVisibleFigures();
            
            // Clones the cached prefab rather than moving it, so the cache entry stays usable; its
            // loadTime is not refreshed on this path.
            GameObject visibleFigure = Instantiate(figure.figure) as GameObject;
            // Passing false for worldPositionStays keeps the prefab's local pose relative to root.
            visibleFigure.transform.SetParent(root, false);
            visibleFigure.transform.Translate( GetTranslationForRoot(root.gameObject.name) );
            visibleFigures.Add(visibleFigure);
            FigureShown = modelNameWithBundle;
            Debug.Log (fullModelName + " was in memory, added to " + root.gameObject.name);
            return;
        } else if (pendingRequests.ContainsKey(modelNameWithBundle)) {
            if (callbacks.ContainsKey(modelNameWithBundle) == false) {
                callbacks[modelNameWithBundle] = delegate(GameObject creature) {
                    ShowFigure(baseModelName, bundleName, evolution, root); // no need to pass along the original callback, it will never be executed
                };
            } else {
                FigureLoadedCallback previousCallback = callbacks[modelNameWithBundle];
                callbacks[modelNameWithBundle] = delegate(GameObject creature) {
                    previousCallback(creature);
                    ShowFigure(baseModelName, bundleName, evolution, root);
                };                
            }
            // In the stale case, the callback chain built above is kept, the pending mark is
            // dropped, and control falls through to a new download whose completion runs the
            // chain.
            if (pendingRequests[modelNameWithBundle] < DateTime.Now.AddSeconds(-60)) {
                Debug.LogWarning(fullModelName + " is pending download, but the request is too old! Forcing reload.");
                pendingRequests.Remove(modelNameWithBundle);
            } else {
                Debug.Log(fullModelName + " is pending download, adding callback to show at " + root.gameObject.name);
                return;
            }
        }
        Debug.Log (fullModelName + " will be downloaded and be show at " + root.gameObject.name);
        pendingRequests[modelNameWithBundle] = DateTime.Now;
        // The root is passed through so RequestCompleted can show the result, including any
        // lower-evolution fallback, without needing a callback.
        AssetManager.GetAssetFromBundleAsync<GameObject>(bundleName, fullModelName, delegate(GameObject figure) {
            RequestCompleted(modelNameWithBundle, figure, root);
        });    
    }
    
    // Loads the requested figure downloading it if required
    public void LoadFigure(string baseModelName, string bundleName, int evolution, FigureLoadedCallback callback = null) {    
        string   fullModelName = FullModelName(baseModelName, evolution);
        string   modelNameWithBundle = FullModelNameWithBundle(baseModelName, bundleName, evolution);
        // On a cache hit, loadTime is refreshed so Update evicts this entry later, and the
        // callback runs synchronously before returning.
        if (loadedFigures.ContainsKey(modelNameWithBundle)) {
            loadedFigures[modelNameWithBundle].loadTime = DateTime.Now;
            if (callback != null) {
                callback(loadedFigures[modelNameWithBundle].figure);
            }
        } else {
            // The callback is registered before the pending check, so it joins an in-flight
            // download as well as a newly started one.
            if (callback != null) {
                if (callbacks.ContainsKey(modelNameWithBundle) && callbacks[modelNameWithBundle] != null) {
                    FigureLoadedCallback previousCallback = callbacks[modelNameWithBundle];
                    callbacks[modelNameWithBundle] = delegate(GameObject creature) {
                        previousCallback(creature);
                        callback(creature);
                    }; 
                } else {
                    callbacks[modelNameWithBundle] = callback;
                }
            }
            if (pendingRequests.ContainsKey(modelNameWithBundle)) {
                if (pendingRequests[modelNameWithBundle] < DateTime.Now.AddSeconds(-60)) {
                    Debug.LogWarning(fullModelName + " is pending download, but the request is too old! Forcing reload.");
                    pendingRequests.Remove(modelNameWithBundle);
                } else {
                    Debug.LogWarning("Figure " + modelNameWithBundle + " was already pending load");
                    return;
                }
            }
            Debug.Log (fullModelName + " will be downloaded, callback " + (callback == null ? "is null" : "present"));
            pendingRequests[modelNameWithBundle] = DateTime.Now;
            // With no destination, the prefab is only cached and handed to the callbacks.
            AssetManager.GetAssetFromBundleAsync<GameObject>(bundleName, fullModelName, delegate(GameObject figure) {
                RequestCompleted(modelNameWithBundle, figure);
            });    
        }
    }
        
    void RequestCompleted(string modelNameWithBundle, GameObject asset, Transform destination = null) {
        Debug.Log ("Request completed for model: " + modelNameWithBundle + ". Asset is " + (asset == null ? "null" : "named '"+asset.name+"'"));
        // On a missing asset, the evolution one lower is requested: Zomon_Fire_level3@b leads to
        // Zomon_Fire_level2@b, level1 leads to the placeholder, and the placeholder maps to
        // itself, which ends the chain with an error.
        if (asset == null) {
            // Downlaod the previous evolution, note that this will mess up callbacks
            string   previousModelNameWithBundle = PreviousModelName(modelNameWithBundle);
            if (previousModelNameWithBundle == modelNameWithBundle) {
                Debug.LogError("Creature model named '" + modelNameWithBundle + "' not found");
                return;
            }
            FigureLoadedCallback previousCallback = null;
            FigureLoadedCallback currentCallback = null;
            callbacks.TryGetValue(modelNameWithBundle, out currentCallback);
            callbacks.TryGetValue(previousModelNameWithBundle, out previousCallback);
            // Waiters on the failed key move onto the lower key, combined with any already waiting
            // there; the wrapper clears the failed key's pending mark only when the lower model
            // arrives. The fallback prefab is cached under its own key, not the requested one.
            callbacks[previousModelNameWithBundle] = delegate(GameObject loadedFigure) {
                pendingRequests.Remove(modelNameWithBundle);
                if (previousCallback != null) {
                    previousCallback(loadedFigure);
                }
                if (currentCallback != null) {
                    currentCallback(loadedFigure);
                }
            };
            if (currentCallback != null) {
                callbacks.Remove(modelNameWithBundle);
            }
            // pendingRequests is set for the lower key so that later requests for it merge into
            // this download instead of starting another.
            string   bundleName = ExtractBundleName(previousModelNameWithBundle);
            string   modelName = ExtractModelName(previousModelNameWithBundle);
            pendingRequests[previousModelNameWithBundle] = DateTime.Now;
            AssetManager.GetAssetFromBundleAsync<GameObject>(bundleName, modelName, delegate(GameObject figure) {
                RequestCompleted(previousModelNameWithBundle, figure, destination);
            });    
        } else if (!(asset is GameObject)) {
            Debug.LogError(modelNameWithBundle + " contains a non-game object of type " + asset.GetType().Name);
        } else {
            // On success, the prefab is cached and the pending mark cleared before showing it and
            // running callbacks, so callbacks that call ShowFigure or LoadFigure find the key
            // already cached.
            loadedFigures[modelNameWithBundle] = new LoadedFigure(asset);
            pendingRequests.Remove(modelNameWithBundle);
            
            if (destination != null) {
                DestroyVisibleFigures();
                GameObject visibleFigure = Instantiate(asset) as GameObject;
                visibleFigure.transform.SetParent(destination, false);
                visibleFigure.transform.Translate( GetTranslationForRoot(destination.gameObject.name) );
                visibleFigures.Add(visibleFigure);
                FigureShown = modelNameWithBundle;
            }
            
            if (callbacks.ContainsKey(modelNameWithBundle)) {
                callbacks[modelNameWithBundle](asset);
                // The entry is removed after running, so each waiter fires once per completed
                // download.
                callbacks.Remove(modelNameWithBundle);
            }
        }
    }
    
    /// <summary>
    /// Splits at the first '@': the text before it is the asset name and the text after it is the
    /// bundle; a key without '@' logs an error and returns null.
    /// </summary>
    string ExtractModelName(string modelWithBundleName) {
        int   location = modelWithBundleName.IndexOf("@");
        if (location < 0) {
            Debug.LogError(string.Format("Cannot extract figure's model name from: {0}", modelWithBundleName));
            return null;
        }
        return modelWithBundleName.Substring(0, location);
    }
    
    string ExtractBundleName(string modelWithBundleName) {
        int   location = modelWithBundleName.IndexOf("@");
        if (location < 0) {
            Debug.LogError(string.Format("Cannot extract figure's bundle name from: {0}", modelWithBundleName));
            return null;
        }
        return modelWithBundleName.Substring(location+1);
    }
    
    string FullModelName(string modelName, int evolution) {
        // evolution is zero-based while asset names are one-based, so base name fire with
        // evolution 0 gives Zomon_Fire_level1.
        return string.Format("Zomon_{0}{1}_level{2}", char.ToUpper(modelName[0]), modelName.Substring(1), string.Format("{0}", evolution+1));
    }

    string FullModelNameWithBundle(string modelName, string bundleName, int evolution) {
        // Builds the same name as FullModelName plus '@' and the bundle; this string is the key
        // for every dictionary here.
        return string.Format("Zomon_{0}{1}_level{2}@{3}", char.ToUpper(modelName[0]), modelName.Substring(1), string.Format("{0}", evolution+1), bundleName);
    }

    string PreviousModelName(string modelWithBundleName) {
        int   evolution = 0;
        int   location = modelWithBundleName.IndexOf("@");
        if (location < 0) {
            Debug.LogError(string.Format("Invalid figure modelWithBundleName: {0}", modelWithBundleName));
            return ZomonPlaceholderModelWithBundleName();
        }
        
        string   modelName = ExtractModelName(modelWithBundleName);
        // Only the final character of the model name is parsed as the level; if it is not a digit,
        // TryParse leaves evolution at 0 and the placeholder is returned.
        int.TryParse(modelName.Substring(modelName.Length-1), out evolution);
        if (evolution > 1) {
            // Replaces the level text anywhere in the key, e.g. level3 becomes level2.
            return modelWithBundleName.Replace("level"+evolution, "level"+(evolution-1));
        }
        
        return ZomonPlaceholderModelWithBundleName();
    }
    
    string ZomonPlaceholderModelWithBundleName() {
        // The placeholder's name ends in a letter, so PreviousModelName returns it unchanged,
        // which stops the fallback.
        return string.Format("Zomon_Placeholder@{0}", "zomons/pack-0");
    }
    
    void Update() {
        // Runs every frame: with more than ten entries, the one with the earliest loadTime is
        // removed, at most one per frame.
        if (loadedFigures.Count > 10) {
            string    oldestModelName = null;
            DateTime  oldestLoadTime = DateTime.MaxValue;
            foreach (KeyValuePair<string, LoadedFigure> entry in loadedFigures) {
                // The null check makes the first entry the initial candidate; on a tie, the entry
                // enumerated earlier is kept.
                if (oldestModelName == null || oldestLoadTime > entry.Value.loadTime) {
                    oldestLoadTime = entry.Value.loadTime;
                    oldestModelName = entry.Key;
                }
            }
            if (oldestModelName != null) {
                Debug.LogWarning("Unloading figure " + oldestModelName + " to free some memory");
                // we do not destroy the gameobject as it is not required. If there is space above some high watermark, then we should destroy it.
                loadedFigures.Remove(oldestModelName);
                // Dropping the cache reference lets the collection and unload calls reclaim the
                // prefab if nothing else references it.
                System.GC.Collect();
                Resources.UnloadUnusedAssets();
            }
        }
    }

}
