namespace Mdm.Models
{
    /// <summary>
    /// An uploaded file: FileName is the name it was uploaded under, FilePath where it lies under
    /// the content root.
    /// </summary>
    public class File
    {
        public Guid Id { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public DateTime DeletedOn { get; set; }
    }
}
