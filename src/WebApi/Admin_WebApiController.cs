#if NETCORE
using Microsoft.AspNetCore.Mvc;
using AppCompleteGeneric.Controllers;
using Eco2SourceGenericX.Admin;
using AppCompleteGenericCommon;

namespace AppCompleteGeneric.WebApi
{
    [Route("api/[controller]")]
    [Route("api/[controller]/[action]")]
    [ApiController]
    public class Admin_WebApiController : MDrivenPersistenceController_ForAdminAndA0A1A2<AppCompleteGenericPMP>
    {
        protected override string TypeNamePrefix()
        {
            return "admin";
        }
    }
}
#endif
