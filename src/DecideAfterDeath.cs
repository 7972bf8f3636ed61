/*
 * Sends a decide_after_death request with the chosen decision. ASK_FOR_HELP is the only value and
 * maps to "ask_for_help", and the response is ignored.
 */
using System.Collections.Generic;
using UnityEngine;

public class DecideAfterDeath : Message {
  public enum Decision {
    ASK_FOR_HELP,
  }

  public DecideAfterDeath (Decision decision) {
    switch (decision) {
    case Decision.ASK_FOR_HELP:
      parameters["decision"] = "ask_for_help";
      break;
    default: 
      ;
      break;
    }
    name = "decide_after_death";
  }
  
  protected override void Success (Dictionary<string,object> results, WWW query) {
	}
}
