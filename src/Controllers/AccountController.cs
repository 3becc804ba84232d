/*
 * Handles cookie-based sign-in, sign-out and self-registration for the web app, checking
 * credentials and creating users through ASP_User against the controller's EcoSpace. Login and
 * Register both end in SignInUserCore, which issues an authentication cookie whose name claim is
 * the email. IdentityExtensions then reads that same value back as both user id and user name.
 * LogOff clears both the current request's user and the cookie, and each failure path re-renders
 * the Login or Register form.
 */
using Eco.MVC;
using Eco.Web.AspProviders;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using MDriven.LinqExtender;
using Eco;
using Eco.UmlRt;
using Eco.ObjectRepresentation;
using Eco.MetaClass;
using Eco.Handles;
using Eco.Globals;
using AppCompleteGenericCore;

namespace AppCompleteGeneric.Controllers
{
    //the controller with Login and Logoff
    public class AccountController : MDSBaseC
    {
        public AccountController(IMemoryCache memoryCache, ILogger<MDSBaseC> logger) : base(memoryCache, logger)
        {
        }

        [AllowAnonymous]
        public ActionResult Index()
        {
            return View("Login");
        }

        [AllowAnonymous]
        public ActionResult LogOff()
        {
            // The request's user is replaced with an anonymous principal first so that the Login
            // view rendered in this same request sees no signed-in user; SignOutAsync only removes
            // the cookie for later requests.
            ControllerContext.HttpContext.User = new ClaimsPrincipal(new GenericPrincipal(new GenericIdentity(string.Empty), null));
            HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme).Wait();

            return View("Login");
        }

        [AllowAnonymous]
        public ActionResult LoginMissingRole()
        {
            // The message is left in ViewBag for the Login view; the empty model then has no
            // email, so Login skips validation and just shows the form.
            ViewBag.MissingRole = "The server requires role for access that your account does not have";
            return Login(new LoginViewModel());
        }

        [AllowAnonymous]
        public ActionResult Login(LoginViewModel vm)
        {
            // Credentials are checked only when an email was posted; a first visit with an empty
            // model falls straight through to showing the form.
            if (vm != null && !string.IsNullOrEmpty(vm.Email))
            {
                if (ASP_User.ValidateUserSharedWithCore(EcoSpace, vm.Email, vm.Password))
                {
                    SignInUserCore(vm.Email);

                    return RedirectToAction(nameof(HomeController.Index), "Home");
                }
            }
            // The password is blanked so the redisplayed form never echoes it back.
            vm.Password = "";
            return View("Login", vm);
        }

      
        void SignInUserCore(string userid)
        {
            // The same email goes into a custom "email" claim and into the standard name claim
            // below.
            var claim1 = new Claim("email", userid);
            // This URI is the default name claim type of ClaimsIdentity, so Identity.Name returns
            // the email, which GetUserId and GetUserName depend on.
            var claim2 = new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", userid);
            var identClaims = new List<Claim>();
            identClaims.Add(claim1);
            identClaims.Add(claim2);
            var identity = new ClaimsIdentity(identClaims, "local");
            var principal = new ClaimsPrincipal(identity);
            // The cookie is persistent, so it outlives the browser session, with its expiry set to
            // 20 minutes after sign-in; signing in at time T gives a cookie valid until T plus 20
            // minutes.
            HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal, new AuthenticationProperties
            { IsPersistent = true, ExpiresUtc = DateTime.UtcNow.AddMinutes(20) }).Wait();
        }

        [AllowAnonymous]
        public ActionResult Register(RegisterViewModel vm)
        {
            // AllowRegistration comes from the base controller; when it is false the form is shown
            // with a notice and no user is created.
            if (AllowRegistration == false)
            {
                ViewBag.AllowRegistration = "This Server does not allow registration";
            }
            else
            {
                if (vm != null && !string.IsNullOrEmpty(vm.Email))
                {
                    // Length > 5 means at least six characters, matching MinimumLength on
                    // RegisterViewModel; "abc12" (5 characters) is rejected, while "abc123" (6)
                    // passes if ConfirmPassword is exactly equal.
                    if (!string.IsNullOrEmpty(vm.Password) && vm.Password.Length > 5 && vm.Password == vm.ConfirmPassword)
                    {
                        var res = ASP_User.CreateUserSharedWithCore(EcoSpace, vm.Email, vm.Password);
                        // When creation fails, the code falls through to redisplaying the form
                        // with no user signed in.
                        if (res)
                        {
                            SignInUserCore(vm.Email);
                            return RedirectToAction(nameof(HomeController.Index), "Home");
                        }
                    }
                }
            }
            //If we got this far, something failed, redisplay form
            return View("Register");
        }

    }

    public static class IdentityExtensions
    {
        public static string GetUserId(this IIdentity identity)
        {
            // Both helpers return Identity.Name, which SignInUserCore fills with the email, so
            // user id and user name are the same value.
            return identity.Name;
        }

        public static string GetUserName(this IIdentity identity)
        {
            return identity.Name;
        }

    }

    public class LoginViewModel
    {
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "User name")]
        public string Email { get; set; }

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.DataType(System.ComponentModel.DataAnnotations.DataType.Password)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Password")]
        public string Password { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Remember me?")]
        public bool RememberMe { get; set; }
    }


    public class RegisterViewModel
    {

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.EmailAddress]
        [System.ComponentModel.DataAnnotations.Display(Name = "Email")]
        public string Email { get; set; }

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
        [System.ComponentModel.DataAnnotations.DataType(System.ComponentModel.DataAnnotations.DataType.Password)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Password")]
        public string Password { get; set; }

        [System.ComponentModel.DataAnnotations.DataType(System.ComponentModel.DataAnnotations.DataType.Password)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Confirm password")]
        [System.ComponentModel.DataAnnotations.Compare("Password", ErrorMessage = "Not equal")]
        public string ConfirmPassword { get; set; }
    }
}
