/*
 * An MVC controller base that gates every action before it runs. A user who is not signed in is
 * sent to Login, with two exceptions: AccountController, and HomeController's ReturnNodeNameIfOk
 * action, which skips all checks. Level-zero checks come first. They confirm the embedded database
 * file exists and that an admin eco space can be borrowed and activated; any failure sends the
 * request to Setup with an op and message. Only after those pass do the base handler and the
 * level-one checks run. Level one reads the GlobalSettings singleton into ViewBag and properties,
 * and may require a SuperAdmin or ServiceUser role.
 */
using AppCompleteGenericCommon;
using Eco.MVC;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Session;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Linq;
using System.Security.Claims;
using System.IO;
using AppCompleteGeneric.admin;
using Eco.Handles;
using Eco.Persistence;
using MDriven;
using MDriven.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.DependencyInjection;
using MDriven.Persistence.SqlServer;
using AppCompleteGeneric;
using AppCompleteGeneric.EcoSpace;

namespace AppCompleteGeneric.Controllers
{
    public class MDSBaseC : ModelDrivenControllerBase<AppCompleteAdminEcoSpace>
    {
        // memory cache support
        protected IMemoryCache _memoryCache;
        // logger support
        private readonly ILogger _logger;

        /// <summary>
        /// Setting EcoSpaceProvider to the admin provider makes base.EcoSpace, used by the
        /// level-one checks, an AppCompleteAdminEcoSpace.
        /// </summary>
        public MDSBaseC(IMemoryCache memoryCache, ILogger<MDSBaseC> logger) : base(memoryCache)
        {
            _memoryCache = memoryCache;
            _logger = logger;
            EcoSpaceProvider = new TheAdminEcoSpaceProvider();
            RenderSettings.UseCSSGridByDefault = true;
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // An AccountController request from an anonymous user is not redirected. It falls
            // through to the sanity checks, so the login pages stay reachable.
            if (!User.Identity.IsAuthenticated)
            {
                if (this is HomeController && (filterContext?.ActionDescriptor as ControllerActionDescriptor)?.ActionName == "ReturnNodeNameIfOk")
                    return;

                if (!(this is AccountController))
                {
                    filterContext.Result = RedirectToAction("Login", "Account");
                    return;
                }
            }

            string op = "";
            string message = "";
            // An empty op after this call means every level-zero check passed. Any other value
            // names the failure and is passed to Setup.
            SanityCheckPriorToAccess_DoLevelZeroChecks(out op, out message);
            if (!string.IsNullOrEmpty(op))
            {
                var routeValues = new RouteValueDictionary();
                routeValues.Add("op", op);
                routeValues.Add("message", message);
                filterContext.Result = RedirectToAction("Index", "Setup", routeValues);
            }
            else
            {
                // The base handler runs only when level zero succeeded, and before level one reads
                // settings through base.EcoSpace.
                base.OnActionExecuting(filterContext);
                // AccountController is exempt from the role redirect, so a user without a role can
                // still reach the login and role-missing pages.
                if (!SanityCheckPriorToAccess_DoLevelOneChecks() && !(filterContext.Controller is AccountController))
                {
                    filterContext.Result = RedirectToAction("LoginMissingRole", "Account");
                }
            }
        }

        #region SanityCheckPriorToAccess

        /// <summary>
        /// Returns true when admin identification is off. When it is on, returns true only if the
        /// signed-in user has a SuperAdmin or ServiceUser role. An empty user name leaves the
        /// result false.
        /// </summary>
        internal bool SanityCheckPriorToAccess_DoLevelOneChecks()
        {
            var result = false;
            //we have to check out database

            try
            {
                var appWide = base.EcoSpace.Ocl.Evaluate("GlobalSettings.oclSingleton").GetValue<GlobalSettings>();
                {
                    // AllowRegistration is the inverse of TurnOffRegistration and stays null when
                    // that setting is unset. For example, TurnOffRegistration = true gives false.
                    AllowRegistration = (appWide.TurnOffRegistration.HasValue) ? !(appWide.TurnOffRegistration.Value) : (bool?)null;
                    if (appWide.ColorOfHeader.HasValue)
                    {
                        // For an integer value, "X" gives uppercase hex with no padding; for
                        // example, 255 gives "FF".
                        ViewBag.ColorHex = appWide.ColorOfHeader.Value.ToString("X");
                    }
                    ViewBag.ServerName = "";
                    if (!string.IsNullOrEmpty(appWide.NameOfServer))
                    {
                        ViewBag.ServerName = appWide.NameOfServer;
                        Common.AppName = appWide.NameOfServer;
                    }

                    // The server label is built up in steps: the name, then the OS platform, then
                    // the embedded database type and restart time. With no name set, it starts
                    // with a space, as in " Win32NT SqlCompact…".
                    ViewBag.ServerName += " " + Environment.OSVersion.Platform.ToString();

                    var embeddedDBType = "SqlCompact";
                    if (Common.GetEmbeddedDBIsVistaDBNotCompact())
                        embeddedDBType = "VistaDB";

                    ViewBag.ServerName += " " + embeddedDBType + Common.GetServerRestartedTimeAsString();

                    //look up portalId and setup in ViewBag
                    ViewBag.PortalId = " Portal Id:" + appWide.Guid;

                    // An unset ServicesRequireIdentification is passed on as false.
                    ServicesLogic.UpdateAppWideSetting_ServicesRequireIdentification(appWide.ServicesRequireIdentification.HasValue ? appWide.ServicesRequireIdentification.Value : false);
                    //check if we have a user, if that user is in ASP_User and that user has role SuperAdmin or ServiceUser
                    if (appWide.AdminRequireIdentification.HasValue ? appWide.AdminRequireIdentification.Value : false)
                    {
                        ServicesLogic.UpdateAppWideSetting_AdminRequireIdentification(true);
                        var userName = User.Identity.GetUserName();
                        if (!String.IsNullOrEmpty(userName))
                        {
                            // Only the first user whose name equals this one, compared
                            // case-insensitively, is checked. Any SuperAdmin or ServiceUser role on
                            // that user grants access.
                            var userWithRoles = base.EcoSpace.Ocl.Evaluate("ASP_User.allinstances->select(u|u.Name.toLower()=vUser.toLower())->first.Roles->select(r|(r.Name='SuperAdmin') or (r.Name='ServiceUser') )", base.EcoSpace.VariableFactory.CreateVariableList("vUser", userName));
                            // A result that is not an IObjectList, or an empty list, leaves the
                            // result false.
                            if (userWithRoles is IObjectList)
                            {
                                if ((userWithRoles as IObjectList).Count > 0)
                                {
                                    result = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        result = true;
                        ServicesLogic.UpdateAppWideSetting_AdminRequireIdentification(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only query-execution failures trigger an admin database evolve; every other
                // exception is rethrown unchanged.
                if (ex.Message.Contains("Error executing query"))
                {
                    try
                    {
                        CommonServer.EvolveAdminDB();
                    }
                    catch (Exception ex2)
                    {
                        throw new Exception("Got error in SanityCheck, tried to EvolveAdminDB, but got:" + ex2.Message);
                    }

                    // The exception is thrown even when the evolve succeeds, so this request still
                    // fails and the next one runs against the evolved database.
                    throw new Exception("Got error in SanityCheck, tried to EvolveAdminDB and it went ok - please refresh");
                }

                throw;
            }

            return result;
        }


        /// <summary>
        /// This field is static, so one successful evolve attempt is shared by every controller
        /// instance and request in the process.
        /// </summary>
        private static bool _evolveTriedOnce;
        /// <summary>
        /// Fills op and message instead of throwing for the failures it recognises: "nodatabase",
        /// "Issue with embedded db" or "exception". A trust-relationship failure, or an exception
        /// from EvolveAdminDB, still escapes to the caller.
        /// </summary>
        internal void SanityCheckPriorToAccess_DoLevelZeroChecks(out string op, out string message)
        {
            op = "";
            message = "";

            _logger?.LogInformation("log");
            //we have to check out database
            try
            {
                // The expected file name depends on which embedded database type is configured.
                var embeddedDB = Eco.MVC.MapPathService.MapPath("~/App_Data") + "/DatabaseCompact.sdf";
                if (Common.GetEmbeddedDBIsVistaDBNotCompact()) embeddedDB = Eco.MVC.MapPathService.MapPath("~/App_Data") + "/DatabaseVistaDB.vdb6";

                // When the file is missing, the method returns before the SSL text or the eco
                // space is touched.
                if (!System.IO.File.Exists(embeddedDB))
                {
                    //destination db seems to be missing, try to catch this and redirect away
                    op = "nodatabase";
                    message = "";
                    return;
                }
            }
            catch (Exception ex)
            {
                op = "Issue with embedded db";
                message = ex.Message;
                Common.CentralLogging("Issue with embedded db", ex);
                return;
            }


            if (Common.ServerUsesSSL())
            {
                ViewBag.InfoAboutConnection = " The server works securly over SSL";
            }
            else
            {
                ViewBag.InfoAboutConnection = " The server does not use SSL - this is a security risk in a public environment as Azure - but ok on localhost";
            }



            ViewBag.InfoAboutConnection += " Version " + AppCompleteAdminEcoSpace.BuildDate();

            var destructSpace = false;
            AppCompleteAdminEcoSpace space = null;
            try
            {
                try
                {
                    // Activating the space is the actual connectivity test. The space is handed
                    // back in the finally block whether activation succeeds or fails.
                    space = AppCompleteAdminEcoSpace.Borrow(true);
                    space.Active = true;
                }
                catch (Exception ex)
                {
                    Common.CentralLogging("If we always fail to activate - check if you have HardServerUrl.xml set and it is not wrong");

                    var exstring = "trust relationship";
                    var needsToBreak = false;
                    // The "trust relationship" text is searched in the exception and in its first
                    // two inner exceptions.
                    if (ex.InnerException != null)
                    {
                        if (ex.InnerException.Message.Contains(exstring))
                            needsToBreak = true;
                        else
                        {
                            //check third monkey
                            if (ex.InnerException.InnerException != null)
                                if (ex.InnerException.InnerException.Message.Contains(exstring))
                                    needsToBreak = true;
                        }
                    }

                    if (ex.Message.Contains(exstring))
                        needsToBreak = true;

                    // In this case the method throws instead of returning an op. The error then
                    // surfaces from OnActionExecuting rather than as a Setup redirect.
                    if (needsToBreak)
                    {
                        Common.CentralLogging("trust relationship ReCreateDueToErrors nulling this out - waiting for valid ");
                        PMPForAdmin.Instance.ReCreateDueToErrors = true;
                        throw new Exception("Started with illegal httpclient url - trust relationship ReCreateDueToErrors nulling this out - waiting for valid", ex);
                    }

                    //here last oportunity to evolve admin database - if no connection to external db
                    if (!_evolveTriedOnce)
                    {
                        // The evolve is tried only when the failure happens more than 30 seconds
                        // after the supervisor's start time. For example, a failure at 10 seconds
                        // skips it and leaves the flag false, so a later failure can still try.
                        if (DateTime.Now.Subtract(PeriodicActionSupervisor.GetStartTime()).TotalSeconds > 30)
                        {
                            CommonServer.ConsiderGiveUpSnapshot();
                            CommonServer.EvolveAdminDB();
                            _evolveTriedOnce = true;
                            // After an evolve, the borrowed space is destroyed instead of
                            // returned, so it is not reused against the changed database.
                            destructSpace = true;
                        }
                    }


                    op = "exception";
                    // Line breaks are replaced so the message stays on one line in the route
                    // values. For example, "a\r\nb" becomes "a-b".
                    message = ex.Message.Replace("\r\n", "-");
                    return;
                }
            }
            finally
            {
                if (space != null)
                {
                    if (destructSpace)
                        AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(space);
                    else
                        AppCompleteAdminEcoSpace.BorrowedReturn(space);
                    space = null;
                }
            }
        }
        #endregion

        /// <summary>
        /// Stays null until the level-one checks run and find TurnOffRegistration set; only this
        /// class can assign it.
        /// </summary>
        public bool? AllowRegistration { get; private set; }
    }
}
