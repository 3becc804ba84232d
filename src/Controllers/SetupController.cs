/*
 * Renders the setup page and chooses its info text from the op query value; the other values are
 * ignored. Some cases also act on the server first: they create or evolve the admin database,
 * check a file lock named in an exception message, or switch to non-SSL forms-authentication
 * config mode.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using System;

namespace AppCompleteGeneric.Controllers
{
    public class SetupController : Controller
    {
        // GET: /Setup/

        public ActionResult Index(string operation, string op, string message)
        {
            switch (op) {
                case "notsecure":
                    ViewBag.Info = "When the server is using SSL - http access is not allowed";
                    break;
                // Creation runs only when no admin database exists; evolve runs every time, and
                // both result texts are joined by a line break.
                case "nodatabase":
                    ViewBag.Info = AppCompleteGeneric.admin.CommonServer.CreateAdminDB_OnlyIfNoneExists()
                        + "\r\n" + AppCompleteGeneric.admin.CommonServer.EvolveAdminDB();
                    // The main slot's application is made with the admin database, so that its pages and uploads
                    // need not wait for the watcher's first lap.
                    var ecoSpace = AppCompleteAdminEcoSpace.Borrow(true);
                    // The finally returns the borrowed EcoSpace even when activation or EnsureApp
                    // throws, so a failed setup does not keep it out of the pool.
                    try
                    {
                        ecoSpace.Active = true;
                        ACApplication.EnsureApp(ecoSpace, MDriven.MDrivenServer.DatabaseIdentity.MainDatabase);
                    }
                    finally
                    {
                        AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpace);
                    }
                    break;
                case "exception":
                    ViewBag.Info = message;
                    AppCompleteGeneric.admin.CommonServer.CheckForVistaFileLock(message);
                    break;
                case "missingconfig":
                    AppCompleteGeneric.admin.CommonServer.EnterNonSSLConfigModeInsecure();
                    AppCompleteGeneric.admin.CommonServer.UseFormsAuthentication();
                    break;
                default:
                    break;
            }
            // This is set for every op, including unknown or null ones, which fall through the
            // default case.
            ViewBag.SetupMessage = message;
                
            return View();
        }


    }
}
