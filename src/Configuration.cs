/*
 * Holds endpoint URLs set on the component; AssetManager fetches its bootstrap JSON from
 * BootstrapURL.
 */
using UnityEngine;
using MiniJSON;

public class Configuration : MonoBehaviour
{
    public string BootstrapURL;
    public string AuthorizationURL;
    public string AccessTokenURL;
    public string APIURL;
}
