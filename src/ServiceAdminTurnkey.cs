/*
 * Implements the turnkey admin interface; PortalPush does no work and only returns a deprecation
 * message.
 */
using AppCompleteGeneric;
using AppCompleteGeneric.admin;
using Eco.Persistence;
using TurnkeyInterfaces;

namespace AppCompleteGeneric
{
    public class ServiceAdminTurnkey : IServiceAdminTurnkey
    {
        public string PortalPush(PortalPushConfiguration configuration)
        {
            return "deprecated use webapi/portalpush";
        }
      
    }
}
