/*
 * Keeps a list of recorded dice rolls and reads or writes them in a compact little-endian binary
 * file under Resources. Each DiceRoll holds per-die data for up to seven dice plus a flat list of
 * values in groups of six, which Load decodes from 16-bit integers and Save encodes back using the
 * same ranges. Load sets the file name that Save needs, and Save only writes in the editor, where
 * Load also reads the file straight from Assets/Resources; players load it as a TextAsset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One recorded roll: the first diceCount entries of the three per-die arrays are used, at most 7.
/// values holds six numbers per record, the first three in [-0.2, 0.2), [-0.2, 0.2) and [0, 0.2),
/// the last three in [0, 360).
/// </summary>
public class DiceRoll {
	public int diceCount;
	public float[] values;
	public int[] frameCount = new int[7];
	public int[] valueIndex = new int[7];
	public int[] resultingFace = new int[7];
}

public class DiceRollLibrary {
    public DiceRollLibrary() {
        
    }
    private string fileName;

    public string FileName {
        get { return fileName; }
    }

    private List<DiceRoll> rolls = new List<DiceRoll>();

    public int Count {
        get { return rolls.Count; }
    }

    public DiceRoll this[int index] {
        get { return rolls[index]; }
    }

    public void Add(DiceRoll roll) {
        rolls.Add(roll);
    }

    public void Remove(DiceRoll roll) {
        rolls.Remove(roll);
    }

    /// <summary>
    /// Replaces the list with the file's rolls; any read or parse failure is logged and leaves an
    /// empty list instead of propagating.
    /// </summary>
    public void Load(string fileName) {
        this.fileName = fileName;
        rolls = new List<DiceRoll>();
        bool needsRewrite = false;
        try {
            byte[] contents = null;
            if (Application.isEditor) {
				var fs = new FileStream("Assets/Resources/" + fileName + ".bytes", FileMode.Open);
				try {
					contents = new byte[fs.Length];
					fs.Read(contents, 0, ((int)fs.Length));
				} finally {
					fs.Close();
				}
			} else {
				// A missing asset leaves ta null, and the resulting exception is caught below.
				TextAsset ta = Resources.Load(fileName) as TextAsset;
				contents = ta.bytes;
			}
            if (contents != null && contents.Length > 0) {
                int index = 0;
                // Header is the roll count in two bytes, low byte first; example: bytes 10, 1 mean
                // 266 rolls.
                int count = contents[index] + contents[index+1]*256;
                index += 2;
                for (int r = 0; r < count; r++) {
                    DiceRoll roll = new DiceRoll();
                    roll.diceCount = contents[index++];
                    // The per-die arrays have seven entries, so more dice abort the whole load.
                    if (roll.diceCount > 7) {
                        throw new Exception("Invalid library " + fileName + ": too many dice ("+roll.diceCount+") for roll " + r);
                    }
                    // Per die: a frame count byte, a resulting face byte, then a two-byte value
                    // index.
                    for (int d = 0; d < roll.diceCount; d++) {
                        roll.frameCount[d] = contents[index++];
                        roll.resultingFace[d] = contents[index++];
                        roll.valueIndex[d] = contents[index] + 256*contents[index+1];
                        index += 2;
                    }

                    int valueCount = contents[index] + 256*contents[index+1];
                    index += 2;
                    roll.values = new float[valueCount];
                    // A count that is not a multiple of six is trimmed for reading, but the array
                    // keeps the full length and its tail stays 0.
                    if (valueCount % 6 != 0) {
                        Debug.LogError("Invalid value count in library: " + valueCount + " is not a multiple of 6 in roll " + r);
                        valueCount -= valueCount % 6;
                    }
                    for (int i = 0; i < valueCount; ) {
                        // Each value is an unsigned 16-bit number mapped linearly: raw 32768 gives
                        // 0.0 for the first two, 0.1 for the third and 180 for the last three.
                        roll.values[i++] = ((contents[index]   + 256*contents[index+1]) / 65536.0f) * 0.4f - 0.2f;
                        roll.values[i++] = ((contents[index+2] + 256*contents[index+3]) / 65536.0f) * 0.4f - 0.2f;
                        roll.values[i++] =  (contents[index+4] + 256*contents[index+5]) / 65536.0f  * 0.2f;
                        
                        roll.values[i++] = ((contents[index+6]  + 256*contents[index+7]) / 65536.0f) * 360;
                        roll.values[i++] = ((contents[index+8]  + 256*contents[index+9]) / 65536.0f) * 360;
                        roll.values[i++] = ((contents[index+10] + 256*contents[index+11])/ 65536.0f) * 360;
                        index += 12;
                    }
                    rolls.Add(roll);
                }
            }
            Debug.Log("Library " + fileName + " loaded (" + rolls.Count + " rolls)");
        } catch (Exception e) {
            Debug.Log("Exception catched while reading rolls library " + fileName + ": " + e.ToString());
            rolls = null;
        }
        if (rolls == null) {
            Debug.LogError("There was a problem reading saved rolls from file " + fileName);
            rolls = new List<DiceRoll>();
        }
        if (rolls.Count > 0 && needsRewrite) {
            Save();
        }
    }

    /// <summary>
    /// Writes the list in the layout Load reads, and does nothing without a file name or outside
    /// the editor. Each roll's values length must be a multiple of six, since six are consumed per
    /// pass.
    /// </summary>
    public void Save() {
        if (fileName == null) {
            Debug.Log("Attempt to save an invalid dice roll library");
            return;
        }
        if (!Application.isEditor) return;
        MemoryStream mem = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(mem);
        // BinaryWriter writes little-endian, matching Load's low-byte-first reads.
        bw.Write((short)rolls.Count);
        for (int r = 0; r < rolls.Count; r++) {
            DiceRoll roll = rolls[r];
            bw.Write((byte)roll.diceCount);
            for (int d = 0; d < roll.diceCount; d++) {
                bw.Write((byte)roll.frameCount[d]);
                bw.Write((byte)roll.resultingFace[d]);
                bw.Write((short)roll.valueIndex[d]);
            }
            bw.Write((short)roll.values.Length);
            for (int i = 0; i < roll.values.Length; ) {
                // Out-of-range values are only logged and are still written.
                if (roll.values[i]  <= -0.2f || roll.values[i] >= 0.2f) {
                    Debug.LogWarning("Dice went of board: value " + roll.values[i] + " out of range"); 
                }
                // Inverse of Load's mapping: 0.1 becomes 0.3 * 65536 / 0.4 = 49152.
                bw.Write((ushort)((roll.values[i++] + 0.2f) * 65536f / 0.4f));
                if (roll.values[i]  <= -0.2f || roll.values[i] >= 0.2f) {
                    Debug.LogError("Dice went of board: value " + roll.values[i] + " out of range"); 
                }
                bw.Write((ushort)((roll.values[i++] + 0.2f) * 65536f / 0.4f));
                if (roll.values[i]  <= 0.0f || roll.values[i] >= 0.2f) {
                    Debug.LogError("Dice went of board: value " + roll.values[i] + " out of range"); 
                }
                bw.Write((ushort)(roll.values[i++] * 65536f / 0.2f));

                bw.Write((ushort)(roll.values[i++] * 65536f / 360f));
                bw.Write((ushort)(roll.values[i++] * 65536f / 360f));
                bw.Write((ushort)(roll.values[i++] * 65536f / 360f));
            }
        }
        bw.Flush(); mem.Flush();
        
        // FileMode.Create overwrites the existing library file.
        var fileStream = new FileStream("Assets/Resources/" + fileName + ".bytes", FileMode.Create);
        var bytes = mem.ToArray();
        fileStream.Write(bytes, 0, bytes.Length);
        fileStream.Close();
    }
}
