/*
 * Kinds of application media; images are the only kind.
 */
namespace Mdm.Models
{
    public enum MediaType
    {
        Image
    }
}
