/// <summary>
/// Sends a bare finish_tutorial request with no parameters and no reply handling.
/// </summary>
public class FinishTutorial : Message
{
	public FinishTutorial ()
		: base()
	{
		this.name = "finish_tutorial";
	}
}
