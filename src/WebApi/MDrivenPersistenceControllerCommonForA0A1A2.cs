#if NETCORE
using System;
using Microsoft.AspNetCore.Mvc;
using Eco2SourceGenericX.Admin;
using AppCompleteGenericCommon;

namespace AppCompleteGeneric.WebApi
{
    public class MDrivenPersistenceControllerCommonForA0A1A2<T>:MDrivenPersistenceController_ForAdminAndA0A1A2<T>
    {

        // Returns scheduled closing, used to show/hide closing message
        [HttpGet]
        public string GetScheduledClosing()
        {
            try
            {
                var dbid = Common.GetDatabaseIdFromString(TypeNamePrefix());
                var appX = ServicesLogic.GetACApplicationX(dbid);
                if (appX == null)
                    return "";
                var ct = appX.ScheduledClosingTime;
                var cmessage = appX.ScheduledClosingMessage;
                if (ct == null)
                    return "";
                return "<r><time>" + ct.Value.ToString("yyyy-MM-dd HH:mm") + "</time><message>" + System.Security.SecurityElement.Escape(cmessage) + "</message></r>";
            }
            catch (System.Exception e)
            {
                Common.CentralLogging("GetScheduledClosing " + TypeNamePrefix() + " ", e);
                return e.Message;
            }
        }


        [HttpGet]
        public string CompareChecksumReturnDiffData( int checksum )
        {
            VerifyAuthentication();
            try
            {
                var dbid = Common.GetDatabaseIdFromString(TypeNamePrefix());
                var ecoSpace = ServicesLogic.GetEcoSpaceX(dbid);
                if (ecoSpace == null)
                    return "";
                try
                {
                    if (ecoSpace.TypeSystem.CheckSum == checksum)
                        return "";
                    else
                    {
                        if (ecoSpace.TypeSystem is Eco.UmlRt.Impl.EcoTypeSystem)
                            return (ecoSpace.TypeSystem as Eco.UmlRt.Impl.EcoTypeSystem ).GetCheckSumData();
                        else
                            return "Checksum differs but detailed info return only possible for Eco.UmlRt.Impl.EcoTypeSystem";
                    }
                }
                finally
                {
                    ServicesLogic.ReturnEcoSpace(ecoSpace);
                }
            }
            catch (System.Exception e)
            {
                Common.CentralLogging("GetChecksum " + TypeNamePrefix() + " ", e);
                return e.Message;
            }
        }
    }
}
#endif
