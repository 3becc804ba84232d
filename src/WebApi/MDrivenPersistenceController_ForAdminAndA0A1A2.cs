#if NETCORE
using MDriven.Persistence.WebApi;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Web;
using Eco.Persistence.Server.WebApiIntegration;
using System.Net.Http;
using Eco.Persistence;
using System.Collections.Generic;
using Eco.DataRepresentation;
using Eco.Web.AspProviders;
using Eco3SourceGenericX.Admin;
using Eco.Services;
using Eco.Shared.Server;
using MDriven.WebApi.Client;
using TurnkeyInterfaces;

using MDriven.Persistence;

using MDriven.Net.Http;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using AppCompleteGenericCommon;

namespace AppCompleteGeneric.WebApi
{
    public class MDrivenPersistenceController_ForAdminAndA0A1A2<T> : 
        MDriven.Persistence.WebApi.MDrivenPersistenceController<T>
    {
        private MDriven.WebApi.Client.PersistenceMapperWEBAPIClient _persistenceMapperWEBAPIClient;

        protected override string TypeNamePrefix()
        {
            return "--"; //x-it-be-not-used-for-admin-or-a0a1a2 ...
        }

        [HttpGet]
        public string SupportsWebApi()
        {
            return "MDrivenServer_1_2_" + DateTime.Now.ToString("yyyyMMdd HH:mm:ss.fff");
        }

        protected override bool VerifyLogin(string user, string password)
        {
            AppCompleteGenericCommon.Common.CentralLogging("Verifying login for user '" + user + "'");
            if ((user == "local"
                && password == AppCompleteAdminEcoSpace.GetTheLocalGeneratedPWD() )
                || MembershipValidateUser(user, password))
            {
                Claim c1 = new Claim("email", user);
                Claim c2 = new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", user);
                List<Claim> list = new List<Claim>{ c1 , c2};

                var principal = new ClaimsPrincipal(new ClaimsIdentity(list, "local"));

                 HttpContext.SignInAsync( CookieAuthenticationDefaults.AuthenticationScheme, principal).Wait();
                return true;
            }
            return false;
        }

        private bool MembershipValidateUser(string user, string password)
        {
            try
            {
                var evs = AppCompleteAdminEcoSpace.Borrow(true);
                try
                {
                    evs.Active = true;
                    return ASP_User.ValidateUserSharedWithCore(evs, user, password);
                }
                finally
                {
                    AppCompleteAdminEcoSpace.BorrowedReturn(evs);
                }
            }
            catch (Exception e)
            {
                AppCompleteGeneric.admin.CommonServer.CheckForVistaFileLock(e.Message);
                throw;
            }
        }

        // If this method returns true you should throw an exception - it will be returned to the caller
        protected override bool CheckUpdateOverride()
        {
            return AppCompleteGeneric.admin.CommonServer.CommonCheckOverride(typeof(T));
        }

        protected override void UpdateOverride(Eco.Persistence.IPersistenceMapper originalpmapper, Eco.DataRepresentation.Datablock datablock, Eco.Persistence.UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            AppCompleteGeneric.admin.CommonServer.CommonUpdateOverride(typeof(T), ref _persistenceMapperWEBAPIClient, originalpmapper, datablock, precondition, out translationList, out version, out syncVersion, out result);
        }
    }

}
#endif
