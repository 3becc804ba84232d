using System;
using System.Collections.Generic;
using System.Text;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using MDriven.MDrivenServer;
using ModlrExtendedModelLayer;

namespace EcoSpaceGenericx
{
    public class OnNewModelIsUsedForFirstTimeArgs : EventArgs
    {
        public byte[] Modlrfile;
        public string DatabaseID { get; set; }
    }

    public class OnIExternalLateBoundServicePatternCheckArgs : EventArgs
    {
        public IObject theobject;
        public IClassifier classifier;
        public string method;
        public IModifiableVariableList variableList;
        public IElement result;
    }

    /// <summary>
    /// The object space of a running app model: built from the slot's model file and pooled by the model's
    /// checksum.
    /// </summary>
    public class RunningModelEcoSpaceBase : DefaultEcoSpace, IEcoSpaceExecutableByTurnkey
    {
        public static event EventHandler<OnNewModelIsUsedForFirstTimeArgs> OnNewModelIsUsedForFirstTime;

        public event EventHandler<OnIExternalLateBoundServicePatternCheckArgs> OnIExternalLateBoundServicePatternCheck;

        public static int FreeEcoSpaceCount { get; private set; }
        public static int TakenEcoSpaceCount { get; private set; }

        public string CodeDressingInfo { get; protected set; } = "";

        public static Type GetTypeFromDBId(DatabaseIdentity dbid) => dbid == DatabaseIdentity.A0 ? typeof(RunningModelEcoSpace_A0) : null;

        public static EcoModelLayerSpace_WithDiagrams GetModelLayerForACApplicationVersion(byte[] modlr, string tempDir, ServerMode serverMode)
            => throw new NotImplementedException("GetModelLayerForACApplicationVersion");

        public static RunningModelEcoSpaceBase PrototypeRunGetNewRunningModelEcoSpace_Typed(string checksum, EcoModelLayerSpace_WithDiagrams model, string tempDir, StringBuilder errLog, ref bool alreadyExisted, string dbIdString)
            => throw new NotImplementedException("PrototypeRunGetNewRunningModelEcoSpace_Typed");

        public static RunningModelEcoSpaceBase Borrow(string checksum, Func<byte[]> getModlrFile, string unused, string dataDirectory)
            => throw new NotImplementedException("RunningModelEcoSpaceBase.Borrow");

        public static void ReturnEcoSpace(DefaultEcoSpace es) { }
    }

    public class RunningModelEcoSpace_A0 : RunningModelEcoSpaceBase { }

    public static class RunningTypeSystem
    {
        /// <summary>The slot name a running type system belongs to ("A0", ...); "" for the admin model.</summary>
        public static string GetTypestringFromTypeSystem(IEcoTypeSystem typeSystem) => "";
    }

    public static class RunningModelEcoSpaceExtensions
    {
        public static IClass GetTheSysAsyncTicketClassIfItExists(this DefaultEcoSpace es) => GetTheSysAsyncTicketClassIfItExists(es, null);

        public static IClass GetTheSysAsyncTicketClassIfItExists(this DefaultEcoSpace es, StringBuilder log)
            => es.TypeSystem?.GetClassifierByName("SysAsyncTicket") as IClass;
    }
}
