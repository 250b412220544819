namespace TorriTra.Objects
{
    /// <summary>
    /// A hull or superstructure material as a picker lists it: its id and name only.
    /// </summary>
    public class csMaterial
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
