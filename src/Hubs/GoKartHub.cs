/*
 * Empty class that does not derive from Hub and holds no members.
 */
using Microsoft.AspNetCore.SignalR;

namespace GoKart.Hubs
{
    public class GoKartHub
    {
        public GoKartHub()
        { }
    }
}
