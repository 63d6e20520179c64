/*
 * Identity user for the platform, adding no fields of its own.
 */
using Microsoft.AspNetCore.Identity;

namespace Mdm.DatabaseProvider.Data
{
    public class PlatformUser : IdentityUser
    {
    }
}
