using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Simplified OAuth v2 client, containing the client login flows and authorized API calls
/// </summary>
public class OAuth2Client : MonoBehaviour {

    #region Variables&Types

    /// <summary>
    /// Flow type enumeration
    /// </summary>
    public enum FlowType {
        AssertionGrant, //!< use this flow when previously logged into a different system, even server-two-server communication
        AuthorizationCode//!< use this flow when not logged into a different system yet
    }

    /// <summary>
    /// Assertion type URI
    /// </summary>
    [HideInInspector]
    public string AssertionTypeURI;
    /// <summary>
    /// Assertion data
    /// </summary>
    [HideInInspector]
    public Dictionary<string, object> AssertionData;
    /// <summary>
    /// Flow to use for authenticating
    /// </summary>
    [HideInInspector]
    public FlowType Flow;

    /// <summary>
    /// The client ID obtained from the provider
    /// </summary>
    public string ClientID;
    /// <summary>
    /// The client secret obtained from the provider (can be left empty to turn off the secret use)
    /// </summary>
    public string ClientSecret; //!< the client secret, can be empty and therefore will not be used
    #endregion

    #region Properties

    /// <summary>
    /// Error code
    /// </summary>
    public string Error { get; private set; }
    /// <summary>
    /// Verbose error description
    /// </summary>
    public string ErrorDescription { get; private set; }
    /// <summary>
    /// Link to a page about this error
    /// </summary>
    public string ErrorURI { get; private set; }
    /// <summary>
    /// Is the OAuth transaction happening right now
    /// </summary>
    public bool Busy { get; private set; }
    /// <summary>
    /// The retargeted access token, it's the token we need from the login, it can contain anything, this class has no control about the format
    /// </summary>
    public string AccessToken { get; private set; }
    /// <summary>
    /// When will the access token expire (DateTime.MaxValue if never)
    /// </summary>
    public DateTime AccessTokenExpires { get; private set; }
    /// <summary>
    /// This flags that there is a connection between the client (this class) and the provider (a website, a social site etc)
    /// </summary>
    public bool Connected { get; private set; }
    /// <summary>
    /// Constructor for the OAuth handling class
    /// </summary>
    public OAuth2Client() {
        AssertionData = new Dictionary<string, object>();
    }

    #endregion

    #region PublicMethods
    /// <summary>
    /// Start the login with the configured flow and notify the callback after success or failure
    /// </summary>
    public void Login(LoginEventHandler callback) {
        if (Busy || Connected)
            return;

        Error = null;
        ErrorDescription = null;
        ErrorURI = null;

        switch (Flow) {
            case FlowType.AuthorizationCode:
                StartCoroutine(LoginWithAuthorizationCode(callback));
                break;
            case FlowType.AssertionGrant:
                StartCoroutine(LoginWithAssertionGrant(callback));
                break;
        }
    }

    /// <summary>
    /// Allow us to reopen a session again from storage for example, this class doesn't save anything
    /// </summary>
    /// <param name="accessToken">The access token from the login</param>
    /// <param name="expiration">The expiration date of the token</param>
    public void Reopen(string accessToken, DateTime expiration) {
        if (Busy) {
            StopAllCoroutines();
            Busy = false;
        }
        Connected = true;
        AccessToken = accessToken;
        AccessTokenExpires = expiration;
    }
    /// <summary>
    /// Set the class to disconnect mode (reset all important variables and allow new login attempts
    /// </summary>
    public void Disconnect() {
        if (Busy) {
            StopAllCoroutines();
            Busy = false;
        }
        AccessToken = null;
        Connected = false;
    }

    /// <summary>
    /// Call an API method with the current access token
    /// </summary>
    public void APICall(string name, Dictionary<string, object> parameters, APICallResultsDelegate callback, APICallErrorDelegate errorCallback = null) {
        StartCoroutine(PerformAPICall(name, parameters, callback, errorCallback));
    }

    #endregion

    #region CommonStuff

    private void FillError(string error, string description, string url, WWWForm form) {
        Debug.Log("OAUTH2 error: " + error + ": " + description + "\nURL: " + url);
        Error = error;
        ErrorDescription = description;
        ErrorURI = null;
        Busy = false;
        Connected = false;
    }

    private void FillErrorFromResponse(Dictionary<string, object> response, string url, WWWForm form) {
        if (response == null) {
            FillError("empty_response", "The server answer is an invalid or empty JSON", url, form);
            return;
        }

        string error = response.ContainsKey("error") ? (string)response["error"] : null;
        string errorDescription = response.ContainsKey("error_description") ? (string)response["error_description"] : null;
        string errorURI = null;

        if (response.ContainsKey("error_uri"))
            errorURI = (string)response["error_uri"];

        Debug.Log("OAUTH2 error: " + error + ": " + errorDescription + "\nURL: " + url);
        Error = error;
        ErrorDescription = errorDescription;
        ErrorURI = errorURI;
        Busy = false;
        Connected = false;
        if (string.IsNullOrEmpty(Error)) {
            Error = "invalid_response";
            ErrorDescription = "Received an unexpected response with no error";
        }
    }

    private void FillAccessTokenFromResponse(Dictionary<string, object> response, string url, WWWForm form) {
        if (response == null) {
            FillErrorFromResponse(response, url, form);
            return;
        }

        if (response.ContainsKey("access_token"))
            AccessToken = (string)response["access_token"];

        if (string.IsNullOrEmpty(AccessToken)) { // We were expecting an access token, but we got none, so let's get the error
            FillErrorFromResponse(response, url, form);
        }
        if (response.ContainsKey("expires_in")) {
            AccessTokenExpires = DateTime.Now + new TimeSpan(0, 0, (int)(long)response["expires_in"]);
        }
        else {
            AccessTokenExpires = DateTime.MaxValue;
        }
    }

    #endregion

    private IEnumerator LoginWithAssertionGrant(LoginEventHandler callback) {
        Busy = true;
        Connected = false;

        WWWForm form = new WWWForm();
        form.AddField("grant_type", "assertion");
        form.AddField("assertion_type", AssertionTypeURI);
        form.AddField("assertion", MiniJSON.Json.Serialize(AssertionData));
        form.AddField("client_id", ClientID);
        if (!string.IsNullOrEmpty(ClientSecret))
            form.AddField("client_secret", ClientSecret);

        WWW query = new WWW(Zomon.Instance.configuration.AccessTokenURL, form);
        yield return query;

        if (!string.IsNullOrEmpty(query.error)) {
            FillError("http_error", query.error, query.url, form);
            Busy = false;
            callback(this);
            yield break;
        }

        var response = MiniJSON.Json.Deserialize(query.text) as Dictionary<string, object>;
        FillAccessTokenFromResponse(response, query.url, form);

        Busy = false;
        Connected = string.IsNullOrEmpty(Error);

        callback(this);

        if (Connected)
            Debug.Log("User logged in");
    }

    private IEnumerator LoginWithAuthorizationCode(LoginEventHandler callback) {
        Busy = true;
        Connected = false;

        WWWForm form = new WWWForm();
        form.AddField("response_type", "code");
        form.AddField("client_id", ClientID);

        WWW query = new WWW(Zomon.Instance.configuration.AuthorizationURL, form);
        yield return query;

        if (!string.IsNullOrEmpty(query.error)) {
            FillError("http_error", query.error, query.url, form);
            callback(this);
            yield break;
        }

        var response = MiniJSON.Json.Deserialize(query.text) as Dictionary<string, object>;
        if (response == null) {
            FillErrorFromResponse(response, query.url, form);
            callback(this);
            yield break;
        }
        string code = response.ContainsKey("code") ? (string)response["code"] : null;
        if (string.IsNullOrEmpty(code)) {
            FillErrorFromResponse(response, query.url, form);
            callback(this);
            yield break;
        }

        form = new WWWForm();
        form.AddField("grant_type", "authorization_code");
        form.AddField("client_id", ClientID);
        form.AddField("client_secret", ClientSecret);
        form.AddField("code", code);

        query = new WWW(Zomon.Instance.configuration.AccessTokenURL, form);
        yield return query;

        if (!string.IsNullOrEmpty(query.error)) {
            FillError("http_error", query.error, query.url, form);
            callback(this);
            yield break;
        }

        response = MiniJSON.Json.Deserialize(query.text) as Dictionary<string, object>;
        FillAccessTokenFromResponse(response, query.url, form);

        Busy = false;
        Connected = string.IsNullOrEmpty(Error);

        callback(this);
    }

    private IEnumerator PerformAPICall(string name, Dictionary<string, object> parameters, APICallResultsDelegate callback, APICallErrorDelegate errorCallback) {
        string url = Zomon.Instance.configuration.APIURL + "/" + name;

        WWWForm form = new WWWForm();
        foreach (string key in parameters.Keys) {
            object value = parameters[key];
            if (value is string)
                form.AddField(key, value as string);
            else if (value is IEnumerable)
                form.AddField(key, MiniJSON.Json.Serialize(value));
            else if (value == null)
                form.AddField(key, string.Empty);
            else
                form.AddField(key, value.ToString());
        }

        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers["Authorization"] = "Bearer " + AccessToken;

        WWW query = new WWW(url, form.data, headers);
        yield return new WaitForEndOfFrame();
        yield return query;
        yield return new WaitForEndOfFrame();

        int begin = Environment.TickCount;
        if (!string.IsNullOrEmpty(query.error)) {
            string errorString = query.error;
            if (query.responseHeaders != null && query.responseHeaders.ContainsKey("STATUS")) {
                errorString = Regex.Replace(query.responseHeaders["STATUS"], "^HTTP[^ ]* +", string.Empty);
                if (!char.IsDigit(errorString, 0))
                    errorString = query.error;
            }
            if (errorCallback != null)
                yield return StartCoroutine(errorCallback(errorString, query));
        }
        else {
            var results = MiniJSON.Json.Deserialize(query.text) as Dictionary<string, object>;
            if (results == null) {
                Debug.LogError("Unable to parse server results:\n" + query.text);
                if (errorCallback != null)
                    yield return StartCoroutine(errorCallback("500 Wrong Response", query));
            }
            else {
                yield return StartCoroutine(callback(results, query));
            }
        }

        int elapsed = Environment.TickCount - begin;
        if (elapsed > 100)
            Debug.LogWarning(name + " has a slow callback, took " + elapsed + " ms [frame: " + Time.frameCount + "]");
    }

    public delegate IEnumerator APICallErrorDelegate(string error, WWW query);
    public delegate IEnumerator APICallResultsDelegate(Dictionary<string, object> results, WWW query);
    public delegate void LoginEventHandler(OAuth2Client sender);
}
