/*
 * One media item of an application: its kind and its stored file.
 */
namespace Mdm.Models
{
    public class Media
    {
        public Guid Id { get; set; }
        public MediaType MediaType { get; set; }
        public File File { get; set; }
    }
}
