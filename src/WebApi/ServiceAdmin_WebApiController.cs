#if NETCORE

using System;
using Microsoft.AspNetCore.Mvc;
using AppCompleteGeneric.Controllers;
using Eco2SourceGenericX.Admin;
using AppCompleteGenericCommon;
using MDriven.WebApi.Client;
using AppCompleteGeneric.Services;

namespace AppCompleteGeneric.WebApi
{
    [Route("api/[controller]/[action]")]
    [ApiController]
    public class ServiceAdmin_WebApiController : MDrivenPersistenceController_ForAdminAndA0A1A2<AppCompleteGenericPMP>
    {
        ServiceAdmin _serviceAdmin;

        public ServiceAdmin_WebApiController()
        {
            _serviceAdmin = new ServiceAdmin();
            _serviceAdmin.AuthenticatedOutside = true;
        }

        public string CurrentStatus(string appSlot)
        {
            VerifyAuthentication();   
            return _serviceAdmin.CurrentStatus(appSlot);

        }
        [HttpPost]
        public byte[] DownloadCurrentModel(string appSlot)
        {
            VerifyAuthentication();
            return _serviceAdmin.DownloadCurrentModel(appSlot);

        }

        [HttpPost]
        public byte[] DownloadModelWithModelId(string appSlot, string modelid)
        {
            VerifyAuthentication();
            return _serviceAdmin.DownloadModelWithModelId(appSlot, modelid);
        }

        [HttpPost]
        public IActionResult GetSyncBlocksFromCursorTime()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<MDrivenSyncBlockArgs>();
            MDrivenSyncBlock[] blocks;
            bool thereAreMoreBlocks;

            _serviceAdmin.GetSyncBlocksFromCursorTime(args.Appslot, args.CursorVersionId, out blocks, 
                out thereAreMoreBlocks);

            var syncBlockResult = new MDrivenSyncBlockResult();
            syncBlockResult.Blocks = blocks;
            syncBlockResult.ThereAreMoreBlocks = thereAreMoreBlocks;
            return ReturnAsStream(syncBlockResult);
        }

        [HttpPost]
        public IActionResult ExtractAdminDBCopy()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<MDriven.WebApi.Client.ExtractAdminDBCopyArgs>();
            string info = "";
            var result = _serviceAdmin.ExtractAdminDBCopy(out info);
            return ReturnAsStream(new MDriven.WebApi.Client.ExtractAdminDBCopyResult
            {
                DownloadedDB = result,
                Info = info
            });
        }

        [HttpPost]
        public IActionResult InjectAdminDB()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<MDriven.WebApi.Client.InjectAdminDBArgs>();

            return ReturnAsStream(new MDriven.WebApi.Client.InjectAdminDBResult
            {
                Result = _serviceAdmin.InjectAdminDB(args.Newdb)
            });
        }

        [HttpPost]
        public string SnapshotAdminDB()
        {
            VerifyAuthentication();
            return _serviceAdmin.SnapshotAdminDB();
        }

        [HttpPost]
        public IActionResult SubmitNewModel()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<MDriven.WebApi.Client.SubmitNewModelArgs>();
            var result=_serviceAdmin.SubmitNewModel(args.Modlrcontent, args.AppSlot, args.AutomatedDeploy,false, args.TwoFactorUploadCode);
            return ReturnAsStream(new MDriven.WebApi.Client.SubmitNewModelResult()
            {
                Result = result
            });

        }

        [HttpPost]
        public IActionResult SubmitNewModelOnlyCheck()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<MDriven.WebApi.Client.SubmitNewModelArgs>();
            var result = _serviceAdmin.SubmitNewModel(args.Modlrcontent, args.AppSlot, args.AutomatedDeploy, true, "");
            if (String.IsNullOrEmpty(result))
                result = "No db changes detected, you may have changes to actions and ViewModels still";
            else
                result = "These changes will be applied WHEN you upload the model\r\n"
                    + "========================================================\r\n"
                    + result;

            return ReturnAsStream(new MDriven.WebApi.Client.SubmitNewModelResult()
            {
                Result = result
            });
        }

        [HttpPost]
        public IActionResult UpdateServerSideJobs()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<MDriven.WebApi.Client.UpdateServerSideJobsArgs>();
            var result = _serviceAdmin.UpdateServerSideJobs(args.AppSlot, args.Jobs);
            return ReturnAsStream(new MDriven.WebApi.Client.UpdateServerSideJobsResult()
            {
                Result = result
            });

        }


        #region security stuff etc
        protected override string TypeNamePrefix()
        {
            return "admin";
        }
        #endregion

    }
}
#endif
