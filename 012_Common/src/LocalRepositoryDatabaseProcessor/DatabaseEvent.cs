namespace Telrevex.LocalRepositoryDatabase
{
    /// <summary>
    /// Progress of the database query: the package <paramref name="current"/> of <paramref name="total"/>.
    /// </summary>
    public delegate void DatabaseEvent(int total, int current);
}
