// Stand-in for the framework's persistence web-API protocol (MDriven.Persistence.WebApi and its client in
// MDriven.WebApi.Client): a plain protocol of the stand-in's own. A client logs in, fetches objects of a
// class or by id as datablocks, sends updates as datablocks, asks for the commits since a version, and
// streams a viewmodel fetch. Bodies are DataContract XML (JSON is accepted for arguments).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using Eco.DataRepresentation;
using Eco.Handles;
using Eco.ObjectImplementation;
using Eco.Persistence;
using Eco.Services;
using Eco.UmlRt.Impl;
using Microsoft.AspNetCore.Mvc;

namespace MDriven.WebApi.Client
{
    [DataContract] public class FetchArgs { [DataMember] public string ClassName { get; set; } [DataMember] public ObjectIdList Ids { get; set; } }
    [DataContract] public class FetchResult { [DataMember] public Datablock Datablock { get; set; } }
    [DataContract] public class UpdateArgs { [DataMember] public Datablock Datablock { get; set; } }
    [DataContract] public class UpdateAnswer { [DataMember] public IdTranslationList Translations { get; set; } [DataMember] public int Version { get; set; } }
    [DataContract] public class SyncArgs { [DataMember] public int FromVersion { get; set; } [DataMember] public int CurrentFromVersion { get; set; } [DataMember] public int CurrentTopVersion { get; set; } }
    [DataContract] public class SyncBlock { [DataMember] public int Id { get; set; } [DataMember] public Datablock Changes { get; set; } [DataMember] public Datablock OldValues { get; set; } }
    [DataContract] public class SyncAnswer { [DataMember] public List<SyncBlock> Blocks { get; set; } = new List<SyncBlock>(); }
    [DataContract] public class ViewModelVariable { [DataMember] public string Name { get; set; } [DataMember] public ObjectId ObjectId { get; set; } [DataMember] public ObjectIdList ObjectIdList { get; set; } [DataMember] public string Value { get; set; } }
    [DataContract] public class ViewModelFetchArgs { [DataMember] public string ViewModel { get; set; } [DataMember] public List<ViewModelVariable> Variables { get; set; } = new List<ViewModelVariable>(); [DataMember] public string Guid { get; set; } [DataMember] public int CursorLastSeen { get; set; } [DataMember] public ObjectIdList Ids { get; set; } }
    [DataContract] public class ViewModelFetchAnswer { [DataMember] public string Guid { get; set; } [DataMember] public ObjectIdList Ids { get; set; } [DataMember] public Datablock Datablock { get; set; } }

    /// <summary>The mapper a PersistenceMapperWEBAPIClient hands out: updates go to the server's Update action.</summary>
    internal class WebApiClientMapper : IPersistenceMapper
    {
        private readonly PersistenceMapperWEBAPIClient _client;
        public WebApiClientMapper(PersistenceMapperWEBAPIClient client) { _client = client; }

        public void Update(Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            var answer = (UpdateAnswer)WEBAPIProxy.GenericSend(_client.Client, "Update", new UpdateArgs { Datablock = datablock }, typeof(UpdateAnswer));
            translationList = answer.Translations;
            version = answer.Version;
            syncVersion = new SyncVersion { Version = answer.Version };
            result = new UpdateResult();
        }
    }
}

namespace MDriven.Persistence.WebApi
{
    using MDriven.WebApi.Client;

    public abstract partial class MDrivenPersistenceController<T>
    {
        private PersistenceMapperProvider Provider => PersistenceMapperProvider.GetInstance(typeof(T));

        /// <summary>A space of the provider's model, on the provider's database, with its objects loaded.</summary>
        private DefaultEcoSpace NewSpace()
        {
            var provider = Provider;
            var type = provider.EcoSpaceType ?? Eco.Support.TypeSupport.ResolveEcoSpaceType(provider.EcoSpaceTypeName);
            var es = (DefaultEcoSpace)Activator.CreateInstance(type);
            es.PersistenceMapper ??= provider;
            es.Active = true;
            return es;
        }

        /// <summary>Times a persistence operation under the slot's prefix, as the usage figures count them.</summary>
        private PersistenceTiming Timing(string operation)
            => new PersistenceTiming(((Provider.PersistenceMapper as PersistenceMapperDb)?.SqlDatabaseConfig.MultiTenantPrefix ?? "").TrimEnd('_') + "_" + operation);

        /// <summary>The objects with the given ids, or those of a class: a fetch with a condition.</summary>
        [HttpPost]
        public IActionResult Fetch()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<FetchArgs>();
            using var timing = args.Ids == null ? Timing("FetchDatablockWithCondition") : null;
            using var es = NewSpace();
            var objects = es.AllObjects.Where(o => args.Ids != null ? args.Ids.Any(id => id.ClassId == o.EcoClass.InternalIndex && Equals(Convert.ToInt32(id.Key), o.EcoKey)) : o.EcoClass.ConformsTo(es.TypeSystem.GetClassifierByName(args.ClassName) as Eco.UmlRt.IClass)).ToList();
            if (timing != null)
                timing.ResultSize = objects.Count;
            return ReturnAsStream(new FetchResult { Datablock = Datablocks.For(objects) });
        }

        /// <summary>Applies the client's datablock and saves, unless the server says the update is handled elsewhere.</summary>
        [HttpPost]
        public IActionResult Update()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<UpdateArgs>();
            if (CheckUpdateOverride())
            {
                UpdateOverride(Provider.GetPersistenceMapper(null), args.Datablock, null, out var translations, out var version, out _, out _);
                return ReturnAsStream(new UpdateAnswer { Translations = translations, Version = version });
            }
            using var es = NewSpace();
            var created = Datablocks.Apply(es, args.Datablock);
            es.UpdateDatabase();
            var res = new IdTranslationList();
            foreach (var kv in created) { res.Add(kv.Key); res.Add(Datablocks.IdOf(kv.Value)); }
            return ReturnAsStream(new UpdateAnswer { Translations = res, Version = es.LastCommitVersion });
        }

        /// <summary>The commits after the client's version, as the server's sync handler finds them.</summary>
        [HttpPost]
        public IActionResult GetChangesSince()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<SyncArgs>();
            using var timing = Timing("GetChangesSince");
            var e = new OnLoadPersistedCommitBlocksArgs { RequestedFromVersion = new SyncVersion { Version = args.FromVersion }, CurrentFromVersion = args.CurrentFromVersion, CurrentTopVersion = args.CurrentTopVersion };
            ((Provider.PersistenceMapper as PersistenceMapperAdo2)?.SyncHandler as SyncHandler)?.RaiseLoadPersisted(e);
            var answer = new SyncAnswer();
            foreach (var w in new[] { e.OutLoadedCommitBlocksFILLHOLE, e.OutListOfLoadedCommitBlocksBEFORE, e.OutListOfLoadedCommitBlocksAFTER }.Where(l => l != null).SelectMany(l => l))
                answer.Blocks.Add(new SyncBlock { Id = w.Id, Changes = w.CommitBlock?.Changes, OldValues = w.CommitBlock?.OldValues });
            timing.ResultSize = answer.Blocks.Count;
            return ReturnAsStream(answer);
        }

        private class ExternalVariable : Eco.Persistence.OclCondition.IExternalVariable
        {
            public string Name { get; set; }
            public object Value { get; set; }
        }

        /// <summary>Starts a viewmodel fetch on the server; the answer's Guid names it for the streaming calls.</summary>
        [HttpPost]
        public IActionResult FetchViewModelStart()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<ViewModelFetchArgs>();
            var condition = new OnFetchViewModel_StartQueryCondition { StreamFetchIdGuid = Guid.NewGuid().ToString(), ViewModel = args.ViewModel };
            foreach (var v in args.Variables)
                condition.ExternalVariables.Add(new ExternalVariable { Name = v.Name, Value = (object)v.ObjectId ?? (object)v.ObjectIdList ?? v.Value });
            var ts = Provider.GetTypeSystemService(true).TypeSystem;
            TBoldPersistenceControllerDefault.RaiseStartQuery(new OnFetchViewModel_StartQueryArgs { Condition = condition, TypeSystem = ts });
            return ReturnAsStream(new ViewModelFetchAnswer { Guid = condition.StreamFetchIdGuid });
        }

        [HttpPost]
        public IActionResult FetchViewModelIds()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<ViewModelFetchArgs>();
            var e = new OnFetchViewModel_StreamFetchArgs { Condition = new OnFetchViewModel_StreamFetchCondition { StreamFetchIdGuid = args.Guid, CursorLastSeen = args.CursorLastSeen } };
            TBoldPersistenceControllerDefault.RaiseStreamFetchIds(e);
            return ReturnAsStream(new ViewModelFetchAnswer { Guid = args.Guid, Ids = e.ResultIds });
        }

        [HttpPost]
        public IActionResult FetchViewModelObjects()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<ViewModelFetchArgs>();
            var e = new OnFetchViewModel_StreamFetchArgs { Condition = new OnFetchViewModel_StreamFetchCondition { StreamFetchIdGuid = args.Guid, FetchObjectsForIds = args.Ids }, ResultDatablock = new Datablock() };
            TBoldPersistenceControllerDefault.RaiseStreamFetchObjects(e);
            return ReturnAsStream(new ViewModelFetchAnswer { Guid = args.Guid, Datablock = e.ResultDatablock });
        }

        /// <summary>Asks the server to run a server-side viewmodel at once.</summary>
        [HttpPost]
        public IActionResult RunServerSideViewModel()
        {
            VerifyAuthentication();
            var args = GetArgsFromRequest<ViewModelFetchArgs>();
            TBoldPersistenceControllerDefault.RaiseRunServerSideViewModel(new OnRunServerSideViewModelFetchArgs { ServerSideViewModelName = args.ViewModel });
            return ReturnAsStream(new ViewModelFetchAnswer());
        }
    }
}
