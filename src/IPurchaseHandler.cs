/// <summary>
/// Receives the progress of a store purchase started through ZomonIAP.
/// </summary>
public interface IPurchaseHandler
{
	void purchaseInitiated();
	void purchaseCancelled();
	void purchaseProcessedWithResult(string result, string error);
}
