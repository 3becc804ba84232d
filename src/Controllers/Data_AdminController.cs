using System;
using Eco.MVC;
using Eco.Handles;
using Eco.ViewModel.Models;
using Microsoft.Extensions.Caching.Memory;
using Eco.ViewModel;
using AppCompleteGeneric.Model;
using Eco.ObjectRepresentation;
using Microsoft.AspNetCore.Mvc;
using MDriven.MDrivenServer;
using MDriven.MDrivenServer.Model.AppComplete;

namespace AppCompleteGeneric.Controllers
{
    //a controller with access to the Admin model and all eco-services
    public class Data_AdminController : DataController
    {
        public Data_AdminController(IMemoryCache memoryCache) : base(memoryCache)
        {
        }

        /// <summary>
        /// returns info about the running model in the admin manner
        /// </summary>
        protected override void UpdateInfoAboutConnection()
        {
            // Unlike Data_A0Controller, this reports only the admin ecospace build date, not a
            // running model.
            ViewBag.InfoAboutConnection = " Version " + AppCompleteAdminEcoSpace.BuildDate();
        }
    }
}
