namespace Mdm.Models
{
    /// <summary>
    /// An Android package with its APK file and its images.
    /// </summary>
    public class Application
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string ApkPackageName { get; set; }
        public ApplicationFile ApplicationFile { get; set; }
        public ICollection<Media> ApplicationMedia { get; set; }

        public Application()
        {
            ApplicationMedia = new List<Media>();
        }
    }
}
