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

        static string _cs;
        /// <summary>
        /// Creating a wrapped borra and loading the correct model. 
        /// </summary>
        /// <param name="requestInfo"></param>
        /// <returns></returns>
        public IEcoSpaceCacheWrapper BorrowEcoSpace(EcoSpaceRequestInfo requestInfo)
        {            
            var container = new ESWrapper();


            var probjspace = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                ACApplication myapp = ACApplication.GetStartedAndRunningFromDatabaseIdentity(probjspace, DatabaseIdentity.MDrivenSolutionModel);


                var BorrowedEcoSpace = RunningModelEcoSpaceBase.Borrow(myapp.GetCurrentCheckSumstring(), () => {
                    return myapp.CurrentVersion.ModlrFile;
                }, "", MapPathService.GetDataDirectory());

                Info = myapp.DatabaseIdentity.ToString() + " v:" + myapp.CurrentVersion.VersionNumber + " Uploader:" + myapp.CurrentVersion.UploadedBy + " cs:" + myapp.GetCurrentCheckSumstring();
                container.EcoSpace = BorrowedEcoSpace;

                if(_cs!=myapp.GetCurrentCheckSumstring())
                {
                    _cs = myapp.GetCurrentCheckSumstring();
                    MvcRazorPartialView.AllViewModelsHasChangedUseNewHash(_cs);
                }
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(probjspace);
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
