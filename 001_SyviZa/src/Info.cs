namespace SyviZa
{
    /// <summary>
    /// One entry of the index: a folder (Filename empty) or a file in the folder Path.
    /// </summary>
    public class Info
    {
        public EntryType EntryType { get; set; }
        public string Path { get; set; }
        public string Filename { get; set; }
    }
}
