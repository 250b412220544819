namespace TorriTra
{
    /// <summary>
    /// A released plug-in build, read through generalEntities. Number is the date stamp of the
    /// build and Data the update payload.
    /// </summary>
    public class Version
    {
        public int ID { get; set; }
        public string Plugin { get; set; }
        public string Number { get; set; }
        public string Info { get; set; }
        public byte[] Data { get; set; }
    }
}
