using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Checks a proposed user name and updates the change-name dialog. Availability is read only for a
/// valid name, so an invalid name always reports as unusable.
/// </summary>
public class CheckName : Message {
  public CheckName (string newUserName) {
    name = "check_name";
    parameters["user_name"] = newUserName;
  }
  
  protected override void Success (Dictionary<string,object> results, WWW query) {
    bool valid = false;
    bool usable = false;
    if (results.ContainsKey ("valid")) {
      valid = (bool)results["valid"];
      if (valid) {
        if (results.ContainsKey ("available")) usable = (bool)results["available"];
      }
    }
    
    Zomon.Popup.UpdateChangeNameDialog (valid, usable);
  }
}
