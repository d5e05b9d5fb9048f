namespace Evritra.Vantage.CoreAddin.ContractHandlers.RegContract
{
    /// <summary>
    /// Contract options functionality is defined by.
    /// </summary>
    public static class RegContracts
    {
        /// <summary>
        /// Main contract header string "SystemUtilities.Registry". Appended by CRUD operation.
        /// </summary>
        public const string Contract = "SystemUtilities.Registry";
        }
}
