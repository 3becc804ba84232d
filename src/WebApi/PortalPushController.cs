// warning !!! this endpoint WILL NOT return ANY http error code - except 200 (it ALWAYS return 200 with a message)
using System;
using System.Xml.Linq;
using Eco.Web.AspProviders;
using Eco3SourceGenericX.Admin;
using Eco.Handles;
using Eco.Services;
using AppCompleteGeneric;

using Microsoft.AspNetCore.Mvc;
using System.ServiceModel;
using AppCompleteGeneric.admin;
using AppCompleteGenericCommon;

using TurnkeyInterfaces;

using System.Security.Claims;





namespace AppCompleteGeneric.WebApi
{
    /// <summary>
    /// Portal push endpoint routed at api/PortalPush; its one action takes the configuration from
    /// the request body.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class PortalPushController : Controller
    {
        /// <summary>
        /// Acts only on settings whose portal signature verifies. The first command element found
        /// among init1, evolveadmin, restart, resetbacktodemo and setgsguid runs and returns at
        /// once, checked in that order. Without one, the method reads the user, password, validity
        /// and mail values. When all three user values are set and the validity time lies in the
        /// future, it applies the other settings and sets the user's password, creating the user if
        /// needed.
        /// </summary>
        public string Post([FromBody]PortalPushConfiguration configuration)
        {
            // place records the last step reached so that the catch block can report where a
            // failure happened.
            string place = "00";
            try
            {
                if (CommonPortalAccessFunctions.Verify(configuration.PortalSettings,
                    configuration.PortalSignatureOfSettings))
                {
                    // CRITICAL SECURITY OBJECTS ****************
                    place = "00PassedVerify";
                    // The settings are parsed only after verification, so an unsigned payload is
                    // never interpreted.
                    XDocument doc = XDocument.Parse(configuration.PortalSettings);
                    if (doc.Root != null)
                    {
                        place = "00passedDocRoot";
                        if (doc.Root.Element("init1") != null)
                        {
                            place = "00InInit1";
                            // Creates the admin database only if none exists, then switches the
                            // server into SSL configuration mode; the reply text is prefixed with
                            // Init1.
                            var ss = CommonServer.CreateAdminDB_OnlyIfNoneExists();
                            CommonServer.EnterSSLConfigMode();
                            return "Init1 " + ss;
                        }
                        if (doc.Root.Element("evolveadmin") != null)
                        {
                            place = "01Evolve";
                            return "evolveadmin " + CommonServer.EvolveAdminDB();
                        }
                        if (doc.Root.Element("restart") != null)
                        {
                            place = "00InRestart";
                            return "restart " + CommonServer.RestartMDrivenServer("Portal request restart");
                        }
                        if (doc.Root.Element("resetbacktodemo") != null)
                        {
                            place = "00InResetBack";
                            var sampleId = doc.Root.Element("resetbacktodemo").Value;
                            // The literal value default reverts to the default model; any other
                            // value is passed on as a sample id.
                            if (sampleId == "default")
                                return "Reverting back to default model " + CommonServer.RevertBackToDefaultModel();
                            else
                                return "Appplying sample " + sampleId + CommonServer.ApplySampleModel(sampleId);
                        }
                        if (doc.Root.Element("setgsguid") != null)
                        {
                            place = "00InSetGuid";
                            // The element must carry a gsguid attribute, otherwise Value throws
                            // and the catch reports place 00InSetGuid.
                            var id = doc.Root.Element("setgsguid").Attribute("gsguid").Value;
                            LogUsage.SetNewGSGuid(id);
                            return "LogUsage.SetNewGSGuid " + id;
                        }

                        // A missing element leaves its value empty, which later makes the user
                        // branch skip.
                        string user = "", newpwd = "", valid = "";
                        if (doc.Root.Element("user") != null)
                            user = doc.Root.Element("user").Value;
                        if (doc.Root.Element("newpwd") != null)
                            newpwd = doc.Root.Element("newpwd").Value;
                        if (doc.Root.Element("valid") != null)
                            valid = doc.Root.Element("valid").Value;

                        string sharedSecret = "";
                        string emailFrom = "";
                        string emailHost = "";
                        string emailHostPort = "";
                        string emailHostPWD = "";
                        string emailHostSSL = "";
                        place = "00PriorReadingValues";
                        if (doc.Root.Element("SharedSecret") != null)
                            sharedSecret = doc.Root.Element("SharedSecret").Value;
                        if (doc.Root.Element("EmailFrom") != null)
                            emailFrom = doc.Root.Element("EmailFrom").Value;
                        if (doc.Root.Element("EmailHost") != null)
                            emailHost = doc.Root.Element("EmailHost").Value;
                        if (doc.Root.Element("EmailHostPort") != null)
                            emailHostPort = doc.Root.Element("EmailHostPort").Value;
                        if (doc.Root.Element("EmailHostPWD") != null)
                            emailHostPWD = doc.Root.Element("EmailHostPWD").Value;
                        if (doc.Root.Element("EmailHostSSL") != null)
                            emailHostSSL = doc.Root.Element("EmailHostSSL").Value;

                        var info = "";
                        var info2 = "";
                        place = "09BeforeIf";
                        DateTime valdatetime;
                        // All three user values must be present and valid must parse as a date.
                        // For example, a valid time that has already passed skips the whole block,
                        // and the reply is just Settings applied.
                        if (!String.IsNullOrEmpty(user)
                            && !String.IsNullOrEmpty(newpwd)
                            && !String.IsNullOrEmpty(valid)
                            && DateTime.TryParse(valid, out valdatetime))
                        {
                            place = "10";
                            if (valdatetime > DateTime.Now)
                            {
                                // Evolving the admin database comes before any write to it in this
                                // branch.
                                CommonServer.EvolveAdminDB();
                                // Mail and shared-secret settings are written in their own
                                // borrowed space and reported through info2, which the later user
                                // messages are appended to.
                                info2 = this.DoOtherSettings(sharedSecret, emailFrom, emailHost, emailHostPort, emailHostPWD, emailHostSSL);
                                place = "20";
                                var evs = AppCompleteAdminEcoSpace.Borrow(true);
                                try
                                {
                                    evs.Active = true;
                                    ASP_User aspuser = ASP_User.GetUserSharedWithCore(evs, user, "/");
                                    place = "30";
                                    if (aspuser != null)
                                    {
                                        place = "40";
                                        // A locked-out user is unlocked before the password
                                        // change, and the reply records the lock state afterwards.
                                        if (aspuser.IsLockedOut)
                                        {
                                            info2 += " user was locked out";
                                            aspuser.Unlock();
                                            info2 += " unlocked";
                                            info2 += " IsLockedOut:" + aspuser.IsLockedOut;
                                        }
                                        place = "50";
                                        // The stored password is passed as the old one, so the
                                        // change does not depend on the caller knowing it; pwdres
                                        // records the outcome in the reply.
                                        var pwdres = aspuser.ChangePwd(aspuser.Password, newpwd);
                                        info2 += " pwdset:" + pwdres;
                                        place = "60";
                                        EnsureSecuritySettings(aspuser, out info);
                                        place = "70";
                                    }
                                    else
                                    {
                                        place = "80CreateUser";
                                        // A user that does not exist is created with the new
                                        // password, read again and then given the security
                                        // settings; a failed create returns without them.
                                        var res = ASP_User.CreateUserSharedWithCore(evs, user, newpwd);
                                        if (res)
                                        {
                                            var aspuser2 = ASP_User.GetUserSharedWithCore(evs, user, "/");
                                            EnsureSecuritySettings(aspuser2, out info);
                                            return info + info2 + "User did not exist - created";
                                        }
                                        else
                                            return info + info2 + "User did not exist - created failed";
                                    }
                                }
                                finally
                                {
                                    // The user space goes back to its pool on every path,
                                    // including the early returns after a create.
                                    AppCompleteAdminEcoSpace.BorrowedReturn(evs);
                                }
                            }
                        }
                        return info + info2 + "Settings applied";
                    }
                    return "Could not read setting";
                }
                else
                {
                    return "Settings not correctly signed by portal";
                }
            }
            catch (Exception e)
            {
                // Failures come back as an ordinary string holding the message, the last place
                // reached and the stack trace, not as an error status.
                return "Problem in portalpush " + e.Message + "\r\nerrorinfo" + place + "\r\n" + e.StackTrace;
            }
        }

        /// <summary>
        /// Role name that EnsureSecuritySettings checks for and grants.
        /// </summary>
        const string ROLE_SUPERADMIN = "SuperAdmin";

        /// <summary>
        /// Writes the shared secret and, when a mail host is given, the mail settings onto the
        /// first ACApplication whose databaseIdentity is A0, then saves. Returns a status text; any
        /// exception becomes that text instead of propagating.
        /// </summary>
        string DoOtherSettings(string sharedSecret,
            string emailFrom,
            string emailHost,
            string emailHostPort,
            string emailHostPWD,
            string emailHostSSL)
        {
            string info = "No Email settings applied";
            try
            {
                var evs = AppCompleteAdminEcoSpace.Borrow(true);
                try
                {
                    evs.Active = true;
                    var q = Eco.Services.EcoServiceHelper.GetOclService(evs)
                    .Evaluate("ACApplication.allinstances->select(databaseIdentity='A0')").GetAsIList<ACApplication>();
                    // When there is no A0 application, nothing is written and the default text is
                    // returned.
                    if (q.Count > 0)
                    {
                        // The shared secret is overwritten whenever an A0 application exists, even
                        // with an empty string when its element was absent.
                        q[0].SharedSecret = sharedSecret;

                        if (!String.IsNullOrEmpty(emailHost))
                        {
                            q[0].EmailFrom = emailFrom;
                            q[0].EmailHost = emailHost;
                            int port;
                            // A port that does not parse, such as an empty string, keeps the
                            // stored port while the other mail fields are still replaced.
                            if (Int32.TryParse(emailHostPort, out port))
                                q[0].EmailHostPort = port;
                            q[0].EmailHostPWD = emailHostPWD;
                            // SSL is on only for the text true in any letter case; for example,
                            // True and TRUE enable it, while yes disables it.
                            q[0].EmailHostSSL = emailHostSSL.ToLower() == "true";
                            q[0].EmailUseDefaultCredentials = false;
                            info = "Email settings UPDATED!";
                        }
                        evs.UpdateDatabase();
                    }
                }
                finally
                {
                    AppCompleteAdminEcoSpace.BorrowedReturn(evs);
                }
            }
            catch (Exception e)
            {
                info = e.Message;
            }
            return info;
        }

        /// <summary>
        /// Makes sure the user holds the SuperAdmin role, then in the global settings turns
        /// registration off and requires identification for admin and services. Each step is logged
        /// into ensuresettingsinfo, and any exception is appended with its place rather than
        /// thrown.
        /// </summary>
        void EnsureSecuritySettings(ASP_User aspuser, out string ensuresettingsinfo)
        {
            var place = "x00";
            ensuresettingsinfo = "";
            try
            {
                var evs = AppCompleteAdminEcoSpace.Borrow(true);
                try
                {
                    evs.Active = true;
                    place = "x10";
                    // The role check and the lookups run in a newly borrowed space, separate from
                    // the one the caller loaded aspuser from.
                    if (!aspuser.IsUserInRole(evs, ROLE_SUPERADMIN))
                    {
                        ensuresettingsinfo += "User not superadmin\r\n";
                        ASP_User admuser = null;
                        // The user is looked up again by a name equal to its Email, so the role is
                        // added to the object held in this space.
                        var q = Eco.Services.EcoServiceHelper.GetOclService(evs)
                        .Evaluate("ASP_User.allinstances->select(name='" + aspuser.Email + "')").GetAsIList<ASP_User>();
                        if (q.Count > 0)
                        {
                            admuser = q[0];

                            // A missing RoleUser is created for application path / under the
                            // user's name.
                            if (admuser.RoleUser == null)
                            {
                                ensuresettingsinfo += "User missing RoleUser - creating\r\n";
                                var roleUser = new ASP_RoleUser(evs);
                                roleUser.ApplicationName = "/";
                                roleUser.UserName = admuser.Name;
                            }
                            // EnsureRoles runs before the SuperAdmin role is looked up by name; if
                            // the lookup still finds none, the text reports it and no role is
                            // added.
                            AppCompleteGeneric.admin.CommonServer.EnsureRoles(evs);
                            var q2 = Eco.Services.EcoServiceHelper.GetOclService(evs)
                                .Evaluate("ASP_Role.allinstances->select(name='" + ROLE_SUPERADMIN + "')").GetAsIList<ASP_Role>();
                            if (q2.Count > 0)
                            {
                                ensuresettingsinfo += "Adding " + ROLE_SUPERADMIN + " role\r\n";
                                admuser.RoleUser.Roles.Add(q2[0]);
                            }
                            else
                            {
                                ensuresettingsinfo += "Role " + ROLE_SUPERADMIN + " not found\r\n";
                            }
                        }
                        else
                        {
                            ensuresettingsinfo += "User not found:" + aspuser.Email + "\r\n";
                        }
                    }
                    else
                    {
                        ensuresettingsinfo += "User already superadmin\r\n";
                    }

                    // Global settings are changed whichever branch the role check took, and all
                    // changes are saved by the single UpdateDatabase below.
                    GlobalSettings sa = Eco.Services.EcoServiceHelper.GetOclService(evs)
                        .Evaluate("GlobalSettings.oclSingleton").GetValue<GlobalSettings>();

                    sa.TurnOffRegistration = true;
                    sa.AdminRequireIdentification = true;
                    sa.ServicesRequireIdentification = true;

                    place = "x90";
                    // place moves to x90 and then x100 around the save, so a failure during saving
                    // can be told apart in the report.
                    evs.UpdateDatabase();
                    place = "x100";
                    ensuresettingsinfo += "EnsureSecuritySettings executed successfully\r\n";
                }
                finally
                {
                    AppCompleteAdminEcoSpace.BorrowedReturn(evs);
                }
            }
            catch (Exception e)
            {
                ensuresettingsinfo += e.Message + "\r\n" + place;
            }
        }

    }
}
