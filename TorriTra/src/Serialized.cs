namespace TorriTra
{
    /// <summary>
    /// A named blob: Name is the lookup key, Data the stored bytes.
    /// </summary>
    public class Serialized
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public byte[] Data { get; set; }
    }
}
