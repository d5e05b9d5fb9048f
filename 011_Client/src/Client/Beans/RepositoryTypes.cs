namespace Tvsu.Beans
{
    /// <summary>
    /// Where an update was found. Of two copies of one package the clean-up keeps the one of the later kind.
    /// </summary>
    public enum RepositoryTypes
    {
        SUPPORTCENTER,
        LOCAL,
        PRELOAD
    }
}
