using UnityEngine;

/// <summary>
/// Main script for creating and managing the game for this project.
/// The GameManager object must be singleton and should use DontDestroyOnLoad.
/// </summary>
/// <remarks>
/// This script initializes global variables for easier access:
/// <list type="bullet">
/// <item><description><c>GameManager.instance</c> - singleton global instance</description></item>
/// <item><description><c>GameManager.instance.assetManager</c> - global asset manager</description></item>
/// </list>
/// It is important to note that the order that <c>GameManager</c> is executed matters.
/// Setting the execution order is recommended to have <c>GameManager</c> be ahead
/// of any other scripts that use this initialized data. You can change it at:
/// <c>Project Settings -&gt; Script Execution Order</c>.
/// </remarks>
public class GameManager: MonoBehaviour
{
    [Header("Configuration Prefabs")]
    /// <summary>Configuration prefab that is used as a default when one is not set.</summary>
    public Configuration defaultConfiguration;
    /// <summary>Configuration prefab that will be active for this game.</summary>
    [Header("Active Configuration")]
    public Configuration configuration;

    /// <summary>
    /// This game manager will auto-populate the asset manager if one is assigned.
    /// Alternatively, one can initialize a global instance from any script and take advantage
    /// of the GameManager's DontDestroyOnLoad property.
    /// </summary>
    [HideInInspector]
    public AssetManager assetManager;

    [HideInInspector]
    public bool gameLoadedFromLoadScene = false;

    public static GameManager instance = null;

    public static bool isActive
    {
        get { return instance != null; }
    }

    void Awake()
    {
        Debug.Log("[GameManager] Performing Awake");
        if (instance == null)
        {
            instance = this;
            // Do any other adjustments that apply to a singleton that persists
            DontDestroyOnLoad(gameObject);

            // Populate asset manager from the game manager
            AssetManager component = GetComponent<AssetManager>();
            if (component != null && component.enabled)
            {
                assetManager = component;
            }
            else
            {
                assetManager = null;
            }

            SetupConfiguration();
        }
        else if (instance != this)
        {
            Destroy(gameObject);
        }
    }

    void SetupConfiguration()
    {
        Debug.Log("[GameManager] Performing SetupConfiguration");
        if (configuration == null)
        {
            if (defaultConfiguration != null)
            {
                configuration = defaultConfiguration;
            }
            else
            {
                Debug.LogWarning("[GameManager] There is no default configuration defined!");
            }
        }

        if (configuration != null)
        {
            Debug.Log(string.Format("[GameManager] Using configuration {0} from object {1}",
                configuration.name, name));
        }
        else
        {
            Debug.LogError("[GameManager] Could not find a valid configuration!");
        }
    }
}
