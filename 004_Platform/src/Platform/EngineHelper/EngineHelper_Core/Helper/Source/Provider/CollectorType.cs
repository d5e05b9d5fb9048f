namespace Source.Provider
{
    /// <summary>
    /// How a section's collector is run: the CLTTYPE of its SECTION in metadata.xml.
    /// </summary>
    public enum CollectorType
    {
        /// <summary>A .NET assembly whose static Execute(path) is called (RegularStub).</summary>
        Source = 0,
        /// <summary>A native collector of IA, run through the proxy (NativeStub).</summary>
        BuiltInNative = 1,
        /// <summary>A native collector registered from a manifest (NativeStub).</summary>
        CustomNative = 2,
        /// <summary>A signed collector program run with the output path (ExeStub).</summary>
        Executional = 3
    }
}
