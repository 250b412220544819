namespace TorriTra.Tables
{
    /// <summary>
    /// The namespace that BrareLin's stability result names in a using; it holds no tables yet.
    /// </summary>
    public static class csTables
    {
    }
}
