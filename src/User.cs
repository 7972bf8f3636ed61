/*
 * Describes another player as received from the server, with a nested inventory built from tabular
 * message data. Display helpers turn the rank fields and the lastConnection seconds into text, and
 * Leader takes the first creature instance.
 */
using UnityEngine;
using System.Collections.Generic;

public class User
{
    public enum Type
    {
        USER,
        FRIEND,
        ALLY,
    }

    public class Inventory : MessageComponent
    {
        // data from message
        public List<CreatureInstance> CreatureInstances = new List<CreatureInstance>();
        public List<RuneInstance> RuneInstances = new List<RuneInstance>();

        public override void Unserialize(Dictionary<string, object> dictionary)
        {
            if (dictionary.ContainsKey("zomon_instances")) {
                var list = dictionary["zomon_instances"] as Dictionary<string, object>;
                // Each section holds a "fields" list of column names and a "rows" list, both
                // handed to Message.BuildObjects; a missing section keeps the previous list.
                var items = list["rows"] as List<object>;
                var fields = list["fields"] as List<object>;
                var fieldIds = fields.ConvertAll<string>(i => i.ToString());
                CreatureInstances = Message.BuildObjects<CreatureInstance>(fieldIds, items);
            }
            if (dictionary.ContainsKey("rune_instances")) {
                var list = dictionary["rune_instances"] as Dictionary<string, object>;
                var items = list["rows"] as List<object>;
                var fields = list["fields"] as List<object>;
                var fieldIds = fields.ConvertAll<string>(i => i.ToString());
                RuneInstances = Message.BuildObjects<RuneInstance>(fieldIds, items);
            }
        }
    }

    public int userId;
    public string userName;
    public int userLevel;
    public Type playerType;
    public int palCoins;
    public int rank;
    public int rankStars;
    public int rankLegend;
    public Inventory inventory;
    public int? lastConnection;

    public string RankString {
        get {
            // A non-zero rank takes precedence over the legend rank; both zero give "Not ranked".
            if (rank != 0) {
                return string.Format("Rank {0:n0}", rank);
            }
            else if (rankLegend != 0) {
                return string.Format("Legend {0:n0}", rankLegend);
            }
            else {
                return "Not ranked";
            }
        }
    }

    public CreatureInstance Leader {
        get {
            // Needs inventory to be set. With no creatures it logs an error and returns a new
            // empty CreatureInstance rather than null.
            if (inventory.CreatureInstances.Count > 0) {
                return inventory.CreatureInstances[0];
            }
            else {
                Debug.LogError("User " + userName + " (id " + userId + ") has no leader zomon");
                return new CreatureInstance();
            }
        }
    }

    public string LastConnectionString {
        get {
            // Buckets lastConnection seconds by integer division: 10000 gives 10000/3600 = 2, "2
            // hours ago"; 1500000 gives 1500000/604800 = 2, "2 weeks ago". A null value fails
            // every comparison and reaches the months branch.
            if (lastConnection < 3600) {
                return "few minutes ago";
            }
            else if (lastConnection < 7200) {
                return "1 hour ago";
            }
            else if (lastConnection < 86400) {
                return string.Format("{0:n0} hours ago", lastConnection / 3600);
            }
            else if (lastConnection < 172800) {
                return "1 day ago";
            }
            else if (lastConnection < 604800) {
                return string.Format("{0:n0} days ago", lastConnection / 86400);
            }
            else if (lastConnection < 1209600) {
                return "1 week ago";
            }
            else if (lastConnection < 2592000) {
                return string.Format("{0:n0} weeks ago", lastConnection / 604800);
            }
            else if (lastConnection < 5184000) {
                return "1 month ago";
            }
            else {
                return string.Format("{0:n0} months ago", lastConnection / 2592000);
            }
        }
    }
}
