using Eco;
using Eco.Handles;
using Eco.MVC;
using EcoSpaceGenericx;
using MDriven.MDrivenServer;
using MDriven.MDrivenServer.Model.AppComplete;

using System;
using System.Data.Common;

namespace AppCompleteGeneric.Controllers
{
    /// <summary>
    /// Contains a reference to an EcoSpace - in a usefull way... it can be returned, re-borrowed etc. It is part here so that all customization can be made here
    /// </summary>
    public class ESWrapperForA0 : IEcoSpaceCacheWrapper
    {
        public DefaultEcoSpace EcoSpace
        {
            get;
            set;
        }
    }

    /// <summary>
    /// The provider realisation
    /// </summary>
    public class TheA0EcoSpaceProvider : IEcoSpaceCacheProvider
    {
        public string Info { get; internal set; }

        static string _checksum;
        /// <summary>
        /// Creating a wrapped borrowed space and loading the correct model. 
        /// </summary>
        /// <param name="requestInfo"></param>
        /// <returns></returns>
        public IEcoSpaceCacheWrapper BorrowEcoSpace(EcoSpaceRequestInfo requestInfo)
        {            
            var container = new ESWrapper();


            var adminSpace = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                ACApplication myapp = ACApplication.GetStartedAndRunningFromDatabaseIdentity(adminSpace, DatabaseIdentity.MDrivenSolutionModel);


                // The running-model space is keyed by the current checksum string. The lambda
                // yields the uploaded model file of the current version.
                var borrowedEcoSpace = RunningModelEcoSpaceBase.Borrow(myapp.GetCurrentCheckSumstring(), () => {
                    return myapp.CurrentVersion.ModlrFile;
                }, "", MapPathService.GetDataDirectory());

                // Kept on the provider so Data_A0Controller can show which application version is
                // running.
                Info = myapp.DatabaseIdentity.ToString() + " v:" + myapp.CurrentVersion.VersionNumber + " Uploader:" + myapp.CurrentVersion.UploadedBy + " cs:" + myapp.GetCurrentCheckSumstring();
                container.EcoSpace = borrowedEcoSpace;

                // _checksum is static, so the view-model hash changes once per model checksum
                // across all provider instances, not on every borrow.
                if(_checksum!=myapp.GetCurrentCheckSumstring())
                {
                    _checksum = myapp.GetCurrentCheckSumstring();
                    MvcRazorPartialView.AllViewModelsHasChangedUseNewHash(_checksum);
                }
            }
            finally
            {
                // The admin space is returned even when the lookup throws. The borrowed
                // running-model space outlives it and is released through ReturnEcoSpace.
                AppCompleteAdminEcoSpace.BorrowedReturn(adminSpace);
            }

         


            return container;
        }
       

        public IEcoSpaceCacheWrapper BorrowAgain(IEcoSpaceCacheWrapper ecoSpaceWrapperInterface)
        {
            throw new Exception("not implemented");
        }

        public void ReturnEcoSpace(IEcoSpaceCacheWrapper ecoSpaceWrapperInterface)
        {
            RunningModelEcoSpaceBase.ReturnEcoSpace(ecoSpaceWrapperInterface.EcoSpace);
        }
    }
}
