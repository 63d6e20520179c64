namespace Mdm.Dto
{
    /// <summary>
    /// The text fields of the application upload form.
    /// </summary>
    public class FileUploadDto
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string PackageName { get; set; }
        public string VersionNumber { get; set; }
    }
}
