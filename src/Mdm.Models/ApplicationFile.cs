/*
 * An application's package file together with the version it carries.
 */
namespace Mdm.Models
{
    public class ApplicationFile
    {
        public Guid Id { get; set; }
        public File File { get; set; }
        public string Version { get; set; }
    }
}
