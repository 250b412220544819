namespace TorriTra
{
    /// <summary>
    /// Declared by analyticsEntities only; no code reads it, so just its key is mapped.
    /// </summary>
    public class SuperYachtData
    {
        public int ID { get; set; }
    }
}
