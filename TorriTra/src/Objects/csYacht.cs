namespace TorriTra.Objects
{
    /// <summary>
    /// A project as the project list shows it: its id and name only.
    /// </summary>
    public class csYacht
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
