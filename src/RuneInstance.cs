/*
 * One owned rune placed in a creature slot; the rune property finds its definition in Rune.byId by
 * runeId on first read and caches it.
 */
using UnityEngine;

public class RuneInstance
{
    // data from message
    public long id;
    public int runeId;
    public long zomonInstanceId;
    public int zomonSlot;
    private Rune m_rune;
    public CreatureInstance creatureInstance;

    public Rune rune {
        get {
            if (m_rune == null) {
                if (!Rune.byId.TryGetValue(runeId, out m_rune)) {
                    if (id == 0 && runeId == 0) {
                        return null;
                    }
                    Debug.LogError("Rune instance " + id
                        + " references invalid rune id " + runeId);
                    // An unknown runeId logs an error and caches the table's first enumerated
                    // entry instead. When id and runeId are both 0 it returns null without
                    // caching, and an empty table leaves null.
                    if (Rune.byId.Count > 0) {
                        var enumerator = Rune.byId.GetEnumerator();
                        enumerator.MoveNext();
                        m_rune = enumerator.Current.Value;
                    }
                    else {
                        Debug.LogError("Rune list is empty");
                    }
                }
            }
            return m_rune;
        }
    }
}
