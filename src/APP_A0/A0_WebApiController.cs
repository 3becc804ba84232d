/*
 * Serves the web API for the A0 application slot by taking every action from the shared base
 * controller and supplying only its A0 prefix.
 */
using Microsoft.AspNetCore.Mvc;
using AppCompleteGeneric.APP_A0;
using AppCompleteGeneric.Controllers;
using AppCompleteGeneric.WebApi;
using Eco2SourceGenericX.Admin;
using AppCompleteGenericCommon;

namespace AppCompleteGeneric.APP_A0
{
    [Route("api/[controller]/[action]")]
    [ApiController]
    public class A0_WebApiController : MDrivenPersistenceControllerCommonForA0A1A2<A0_PMP>
    {
        protected override string TypeNamePrefix()
        {
            return "A0";
        }
    }
}
