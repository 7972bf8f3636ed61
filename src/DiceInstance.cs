
/// <summary>
/// Pairs a dice code and owned count with a Dice reference.
/// </summary>
public class DiceInstance
{
    public string diceCode;
    public int count;
    public Dice dice;
}
