namespace Evritra.Vantage.CoreAddin.ContractHandlers.SelfSelectContract
{
    /// <summary>
    /// Handle self select contract
    /// </summary>
    public class SelfSelectContract
    {
    }
}
