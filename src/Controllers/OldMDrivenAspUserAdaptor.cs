using Microsoft.AspNetCore.Identity;
using System.Data.Common;
using Eco.Web.AspProviders;

namespace AppCompleteGeneric.Controllers
{
    /// <summary>
    /// Adaptor for the place where Aspuser is wired to the AppcompleteAdmin architecture.
    /// </summary>
    public class OldMDrivenAspUserAdaptor:IdentityUser
    {
        
    }
    /// <summary>
    /// Like the user adaptor above, this class holds no members.
    /// </summary>
    public class OldMDrivenAspRoleRoleAdaptor
    {
    }
}
