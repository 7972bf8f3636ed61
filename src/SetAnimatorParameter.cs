/*
 * Logs the change, then sets the named bool on this object's Animator to true or false.
 */
using UnityEngine;

public class SetAnimatorParameter : MonoBehaviour {
    public void SetBoolTrue(string name){
        Debug.Log("Setting parameter " + name + " to true");
        GetComponent<Animator>().SetBool(name, true);
    }

    public void SetBoolFalse(string name){
        Debug.Log("Setting parameter " + name + " to false");
        GetComponent<Animator>().SetBool(name, false);
    }
}
