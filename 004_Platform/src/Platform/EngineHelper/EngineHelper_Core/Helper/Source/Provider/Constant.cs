namespace Source.Provider
{
    /// <summary>
    /// The results of the collection of sections.
    /// </summary>
    public sealed class Constant
    {
        /// <summary>The collection succeeded.</summary>
        public const int No_Error = 0;
        /// <summary>A collector failed; the other sections are kept.</summary>
        public const int Error_BuiltIn = -1;
        /// <summary>The collection was stopped; nothing is kept.</summary>
        public const int Error_Stop = -2;
        /// <summary>The snapshot could not be saved for lack of rights.</summary>
        public const int Error_No_Access = -3;

        private Constant()
        {
        }
    }
}
