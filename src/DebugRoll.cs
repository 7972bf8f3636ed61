/*
 * A debug tool that records dice rolls and replays saved ones. A live roll's per-die recorded
 * states are packed into one DiceRoll and added to a DiceRollLibrary loaded under a key that
 * includes the die count. A slider selects which saved roll to replay. Reuse unpacks a saved roll
 * back into each die's record and replays it. It marks the result as a trick, so Reset replays it
 * again and SaveLastRoll refuses to store it. While a roll replays, Update overwrites a die's
 * saved face with the face it actually stopped on whenever they differ.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class DebugRoll : MonoBehaviour
{
	private DiceRollLibrary savedRolls = new DiceRollLibrary();

	public int diceCount = 7;
	public List<DiceBehaviour> dice;
	public Text savedLabel;
	public Slider slider;

	/// <summary>
	/// -1 means nothing is replaying, and Update returns at once.
	/// </summary>
	private int playingRoll = -1; // roll currently being replayed
	private bool lastRollWasATrick;

	public void Reset()
	{
		if(lastRollWasATrick)
			ViewSelected();
		else
		{
			foreach(DiceBehaviour db in dice)
				db.Reset();
		}
	}
	
	public void Reroll()
	{
		foreach(DiceBehaviour db in dice)
			db.Reroll();

		lastRollWasATrick = false;
	}

	private void Load()
	{
		// Each die count has its own library key, for example "diceRolls5". Only the first
		// diceCount dice stay active.
		savedRolls.Load("diceRolls"+diceCount);

		for(int i = 0; i < dice.Count; ++i)
			dice[i].gameObject.SetActive(i < diceCount);
	}

	private void Save()
	{
		savedRolls.Save();

		savedLabel.text = savedRolls.Count+" rolls saved, roll "+slider.value+" selected";

		Load ();
	}

	private void Start()
	{
		Load ();
		savedLabel.text = savedRolls.Count+" rolls saved";
		// With no saved rolls, the slider maximum becomes -1.
		slider.maxValue = savedRolls.Count-1;
	}

	private void Update()
	{
		if(playingRoll == -1 || playingRoll >= savedRolls.Count)
			return;

		for(int i = 0; i < diceCount; ++i)
		{
			DiceBehaviour db = dice[i];
			if(db.playing && db.stopped && savedRolls[playingRoll].resultingFace[i] != db.resultingFace)
			{
				Debug.LogError("Changing saved resulting face of die "+i+", please reroll");
				savedRolls[playingRoll].resultingFace[i] = db.resultingFace;
			}
		}
	}

	public void SaveLastRoll()
	{
		if(lastRollWasATrick)
			return;

		DiceRoll newRoll = new DiceRoll();
		newRoll.diceCount = diceCount;
		int size = 0;
		// Packing always covers seven dice regardless of diceCount. Each frame takes 6 floats, so
		// 100 frames on each of 7 dice gives 4200 values.
		for(int d = 0; d < 7; ++d)
			size += 6 * dice[d].record.Count;

		newRoll.values = new float[size];
		int index = 0;
		for(int d = 0; d < 7; ++d)
		{
			newRoll.frameCount[d] = dice[d].record.Count;
			// valueIndex holds each die's start offset, so frame i of die d begins at
			// valueIndex[d] + 6 * i in values.
			newRoll.valueIndex[d] = index;

			for(int i = 0; i < dice[d].record.Count; ++i)
			{
				DiceBehaviour.State state = dice[d].record[i];
				newRoll.values[index++] = state.x;
				newRoll.values[index++] = state.y;
				newRoll.values[index++] = state.z;
				newRoll.values[index++] = state.a;
				newRoll.values[index++] = state.b;
				newRoll.values[index++] = state.c;
				// all six values in one array (sequentially for better reading performance)
			}

			newRoll.resultingFace[d] = dice[d].resultingFace;
		}

		savedRolls.Add(newRoll);

		// The byte figure is the float count times sizeof(float), plus a fixed 64.
		Debug.Log("Roll saved, "+newRoll.values.Length+" values "+(newRoll.values.Length*sizeof(float)+64)+" bytes");

		slider.maxValue = savedRolls.Count-1;
		// Selects the new roll, and ViewSelected below replays it at once.
		slider.value = slider.maxValue;
		Save();
		ViewSelected();
	}

	public void SliderChange()
	{
		savedLabel.text = savedRolls.Count+" rolls saved, roll "+slider.value+" selected";
		slider.maxValue = savedRolls.Count-1;
	}

	public void ViewSelected()
	{
		Reuse((int)slider.value);
	}

	public void ViewRandom()
	{
		if(savedRolls.Count == 0)
			return;
		Reuse(Random.Range(0, savedRolls.Count));
	}

	private bool doFlip;
	public void Reuse(int index)
	{
		// doFlip toggles on every call, so consecutive replays alternate the flip flag on all
		// dice.
		doFlip = !doFlip;

		DiceRoll savedRoll = savedRolls[index];
		for(int d = 0; d < 7; ++d)
		{
			dice[d].desiredResult = Dice.Type.MISS;
			dice[d].flip = doFlip;
		}
		slider.value = index;
		for(int d = 0; d < 7; ++d)
		{
			dice[d].trick = true;
			// Rebuilds each die's record by reading six floats per frame from its offset, the
			// reverse of the packing in SaveLastRoll.
			dice[d].record = new List<DiceBehaviour.State>(savedRoll.frameCount[d]);
			// all six values in one array (sequentially for better reading performance)
			int index2 = savedRoll.valueIndex[d];
			for(int i = 0; i < savedRoll.frameCount[d]; ++i)
			{
				DiceBehaviour.State state = new DiceBehaviour.State();
				state.x = savedRoll.values[index2++];
				state.y = savedRoll.values[index2++];
				state.z = savedRoll.values[index2++];
				state.a = savedRoll.values[index2++];
				state.b = savedRoll.values[index2++];
				state.c = savedRoll.values[index2++];
				dice[d].record.Add (state);
			}
			
			dice[d].resultingFace = savedRoll.resultingFace[d];
			dice[d].Reset();
			dice[d].Replay();
		}
		SliderChange();

		// Update uses this index to compare faces while the replay runs.
		playingRoll = index;
		lastRollWasATrick = true;
	}

	public void RemoveSelected()
	{
		savedRolls.Remove(savedRolls[(int)slider.value]);
		slider.maxValue = savedRolls.Count-1;
		SliderChange();
	}

	public void LessDice()
	{
		if(diceCount > 1)
		{
			// Changing the count reloads the library for the new count and clears replay state, so
			// Reset and saving treat the next roll as live.
			diceCount--;
			Load ();
			SliderChange();
			lastRollWasATrick = false;
			playingRoll = -1;
		}
	}

	public void MoreDice()
	{
		if(diceCount < 7)
		{
			diceCount++;
			Load ();
			SliderChange();
			lastRollWasATrick = false;
			playingRoll = -1;
		}
	}
}
