/*
 * Answers per-database questions about the running model: its type-system checksum, the data
 * behind that checksum, and any scheduled closing of the application. Each method checks the
 * security context, turns the identity string into a database id and borrows through
 * ServicesLogic. The two checksum methods give the borrowed space back in a finally block, so it
 * returns to its pool even when reading fails. Failures are logged with the method name and
 * identity and then rethrown.
 */
using System;
using System.ServiceModel;
using AppCompleteGeneric.admin;
using Eco3SourceGenericX.Admin;
using AppCompleteGenericCommon;

namespace AppCompleteGeneric.Services
{
    public class ModelDocAndChecksum
    {
        public int GetChecksum(string databaseIdentity)
        {
            CommonServer.CheckSecurityContext();
            try
            {
                var dbid = Common.GetDatabaseIdFromString(databaseIdentity);
                var ecoSpace = ServicesLogic.GetEcoSpaceX(dbid);
                // No space is returned for an unknown identity or for an application without an
                // uploaded model, and that case gives 0 instead of an error.
                if (ecoSpace == null)
                    return 0;
                try
                {
                    return ecoSpace.TypeSystem.CheckSum;
                }
                finally
                {
                    ServicesLogic.ReturnEcoSpace(ecoSpace);
                }
            }
            catch (Exception e)
            {
                Common.CentralLogging("GetChecksum " + databaseIdentity + " ", e);
                throw;
            }
        }

        public string GetChecksumData(string databaseIdentity)
        {
            CommonServer.CheckSecurityContext();
            try
            {
                var dbid = Common.GetDatabaseIdFromString(databaseIdentity);
                var ecoSpace = ServicesLogic.GetEcoSpaceX(dbid);
                if (ecoSpace == null)
                    return "";
                try
                {
                    // Detailed checksum data exists only on the concrete type-system class; any
                    // other type system gets an explanatory string instead of an exception.
                    if (ecoSpace.TypeSystem is Eco.UmlRt.Impl.EcoTypeSystem)
                        return (ecoSpace.TypeSystem as Eco.UmlRt.Impl.EcoTypeSystem).GetCheckSumData();
                    else
                        return "only possible for Eco.UmlRt.Impl.EcoTypeSystem";
                }
                finally
                {
                    ServicesLogic.ReturnEcoSpace(ecoSpace);
                }
            }
            catch (Exception e)
            {
                Common.CentralLogging("GetChecksumData " + databaseIdentity + " ", e);
                throw;
            }
        }

        public void GetScheduledClosing(string databaseIdentity, out DateTime? scheduledClosingTime, out string scheduledClosingMessage)
        {
            // Outputs are assigned first so that the early return for a missing application leaves
            // them meaning no closing and an empty message.
            scheduledClosingTime = null;
            scheduledClosingMessage = "";
            CommonServer.CheckSecurityContext();
            try
            {
                var dbid = Common.GetDatabaseIdFromString(databaseIdentity);
                var appX = ServicesLogic.GetACApplicationX(dbid);
                if (appX == null)
                    return ;
                scheduledClosingTime = appX.ScheduledClosingTime;
                scheduledClosingMessage = appX.ScheduledClosingMessage;
            }
            catch (Exception e)
            {
                Common.CentralLogging("GetScheduledClosing " + databaseIdentity + " ", e);
                throw;
            }
        }
    }
}
