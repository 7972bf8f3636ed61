using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TimedTextRotator : MonoBehaviour 
{
	public float timeIntervalSeconds = 3;
	
	public List<string> rotatingTexts;
	public Text targetTextUI;
	
	float nextRotation;
	int textIndex;
	
	// Use this for initialization
	void Start () 
	{
		textIndex = -1;
		if( targetTextUI == null )
			targetTextUI = GetComponent< Text >();
	}
	
	// Update is called once per frame
	void Update ()
	{
		if( Time.time > nextRotation )
            ShowNextText();
	}

    public void ShowNextText()
    {
		nextRotation = Time.time + timeIntervalSeconds;
		if( targetTextUI == null )
			return;
		if( rotatingTexts != null && rotatingTexts.Count > 0 && targetTextUI != null && targetTextUI.enabled ) 
		{
			//	increment text index or loop
			textIndex = (textIndex + 1) % rotatingTexts.Count;
            string text = rotatingTexts[textIndex];
			
			targetTextUI.text = text;
		}
		else
			targetTextUI.text = string.Empty;
	}
	
	public void Reset()
	{
		if( targetTextUI == null )
			targetTextUI = GetComponent< Text >();
		textIndex = -1;		// so that first tick starts at index 0
		ShowNextText();
	}
}
