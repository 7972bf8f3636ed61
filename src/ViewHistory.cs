/*
 * Keeps, for each long key, how many times it has been seen and when it was last seen, and decides
 * from that whether it still counts as new. The history loads lazily from PlayerPrefs under the
 * given pref name on the first call that needs it, and it is written back only when Save is
 * called.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using MiniJSON;
using System.Globalization;

/// <summary>
/// A new entry counts as seen once, at the current local time.
/// </summary>
class ViewHistoryEntry {
    public System.DateTime lastSeen;
    public int timesSeen;
    public ViewHistoryEntry() {
        this.lastSeen = DateTime.Now;
        this.timesSeen = 1;
    }
}

class ViewHistory : Dictionary<long, ViewHistoryEntry> {
    bool loaded;
    string prefName;

    public ViewHistory(string prefName) {
        this.prefName = prefName;
        this.loaded = false;
    }

    /// <summary>
    /// Private and hides the base indexer; reading a missing key creates and stores a fresh entry.
    /// </summary>
    new ViewHistoryEntry this[long key] {
        get {
            if(!loaded) Load();
            ViewHistoryEntry val;
            if(this.TryGetValue(key, out val)) {
                return val;
            }
            else {
                return this[key] = new ViewHistoryEntry();
            }
        }
        set {
            if(!loaded) Load();
            base[key] = value;
        }
    }

    public void RemoveAll(IEnumerable<long> keys) {
        if(!loaded) Load();
        // Copying the keys first lets callers pass this dictionary's own Keys without changing it
        // during enumeration; keys that are absent are ignored.
        List<long> memOnly = new List<long>();
        foreach(var key in keys) memOnly.Add(key);
        foreach(var key in memOnly) {
            base.Remove(key);
        }
    }

    public bool IsNew(long key) {
        if(!loaded) Load();

        ViewHistoryEntry val;
        if(this.TryGetValue(key, out val)) {
            // For example, 2 views with the last one 30 minutes ago count as new, while a third
            // view, or a last view over an hour ago, does not.
            bool isNew = (val.timesSeen < 3) &&
                (val.lastSeen >= DateTime.Now.AddHours(-1));
            return isNew;
        }
        else {
            Debug.Log(prefName + " view history instance " + key + " is new: not in history");
            return true;
        }
    }

    public void Update(long key) {
        if(!loaded) Load();

        ViewHistoryEntry val;
        if(this.TryGetValue(key, out val)) {
            val.lastSeen = DateTime.Now;
            val.timesSeen++;
        }
        else {
            this[key] = new ViewHistoryEntry();
        }
    }

    public void Load() {
        // Set before reading so that the indexer assignments below do not call Load again.
        loaded = true;

        var json = PlayerPrefs.GetString(prefName);
        if(!string.IsNullOrEmpty(json)) {
            // Expects an object mapping key strings to [lastSeen, timesSeen] string pairs, the
            // format Save writes.
            var data = MiniJSON.Json.Deserialize(json) as Dictionary<string, object>;
            foreach(var elem in data) {
                var key = long.Parse(elem.Key);
                var timingData = elem.Value as List<object>;
                this[key] = new ViewHistoryEntry() {
                    lastSeen = DateTime.ParseExact(timingData[0].ToString(), @"MM/dd/yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    timesSeen = int.Parse(timingData[1].ToString()),
                };
            }
            Debug.Log(prefName + " view history loaded (" + this.Count + " entries)");
        } else {
            Debug.Log(prefName + " view history is empty");
        }
    }

    public void Save() {
        if(!loaded) Load();
        var saveData = new Dictionary<string, object>();
        foreach(var elem in this) {
            // The date pattern matches the ParseExact pattern in Load, and the invariant culture
            // keeps it readable across locales.
            saveData[elem.Key.ToString()] = new string[] {
                elem.Value.lastSeen.ToString(@"MM/dd/yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture),
                elem.Value.timesSeen.ToString()
            };
        }
        var json = MiniJSON.Json.Serialize(saveData);
        PlayerPrefs.SetString(prefName, json);
        Debug.Log(prefName + " view history saved (" + this.Count + " entries)");
    }
}
