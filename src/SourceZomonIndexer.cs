// Maps source zomons to figure indexes and back
public static class SourceZomonIndexer
{
    public static bool IsPlayer(this SourceZomon source) {
        return (int)source >= 0 && (int)source <= 4;
    }
    public static bool IsEnemy(this SourceZomon source) {
        return (int)source >= 5 && (int)source <= 8;
    }
    public static int FigureIndex(this SourceZomon source) {
        if (IsPlayer(source)) {
            return (int)source;
        }
        else if (IsEnemy(source)) {
            return (int)source - 5;
        }
        else {
            return -1;
        }
    }
    public static SourceZomon LeaderSource(this SourceZomon source) {
        if (IsPlayer(source)) {
            return SourceZomon.PLAYER_LEADER;
        }
        else {
            return SourceZomon.ENEMY_LEADER;
        }
    }

    public static SourceZomon Player(int index) {
        if (index < 0 || index > 4) {
            return SourceZomon.NONE;
        }
        return (SourceZomon) index;
    }
    public static SourceZomon Enemy(int index) {
        if (index < 0 || index > 3) {
            return SourceZomon.NONE;
        }
        return (SourceZomon) (index + 5);
    }
    // A source seen from the enemy's side (its own zomons as players) to the enemy's figures here
    public static SourceZomon FromEnemy(SourceZomon source) {
        return IsPlayer(source) ? Enemy(FigureIndex(source)) : source;
    }
    public static SourceZomon For(bool player, int index) {
        // Based on each function validations, this should return
        // NONE when index is invalid, otherwise a valid source zomon
        return player ? Player(index) : Enemy(index);
    }
}
