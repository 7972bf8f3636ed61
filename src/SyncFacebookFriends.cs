/*
 * Sends the given friend ids as one comma-separated string.
 */
using System.Collections.Generic;

public class SyncFacebookFriends : Message {
    public SyncFacebookFriends(List<string> ids) {
        this.name = "sync_facebook_friends";
        this.parameters["friends"] = string.Join(",", ids.ToArray());
    }
}
