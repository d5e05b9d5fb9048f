namespace Telrevex.Helpcenter.LocalRepository
{
    /// <summary>
    /// Receives each folder the repository search enters, for a window to show it.
    /// </summary>
    public delegate void searchingFolderDelegate(string folder);
}
