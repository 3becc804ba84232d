// Stand-ins for the framework's MDriven persistence parts: the PostgreSQL mapper, the known types of the
// wire contracts, the persistence web-API controller base, and the realtime and identity helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Claims;
using Eco.DataRepresentation;
using Eco.Persistence;
using Microsoft.AspNetCore.Mvc;

namespace MDriven.Persistence
{
    public class PersistenceMapperPostgreSQL : PersistenceMapperAdo2 { }

    public static class KnownTypesHelper
    {
        public static IEnumerable<Type> GetKnownTypes(ICustomAttributeProvider provider) => new[]
        {
            typeof(DefaultId), typeof(ObjectIdList), typeof(ObjectContents), typeof(ObjectContents.NullValue), typeof(Datablock),
            typeof(SingleAssociationEnd), typeof(MultiAssociationEnd), typeof(IndirectSingleAssociationEnd), typeof(IndirectMultiAssociationEnd),
            typeof(ExistenceState), typeof(DateTime), typeof(Guid), typeof(byte[]), typeof(decimal), typeof(TimeSpan)
        };
    }
}

namespace MDriven.Persistence.WebApi
{
    /// <summary>The persistence web API of one persistence mapper provider T: login and the fetch/update protocol.</summary>
    public abstract partial class MDrivenPersistenceController<T> : ControllerBase, Microsoft.AspNetCore.Mvc.Filters.IActionFilter
    {
        [NonAction]
        public virtual void OnActionExecuting(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext context) => Eco.Ocl.Support.EcoEnvironment.UserName = User?.Identity?.Name;

        /// <summary>An exception a request ran into is kept on the provider, for the server's health check.</summary>
        [NonAction]
        public virtual void OnActionExecuted(Microsoft.AspNetCore.Mvc.Filters.ActionExecutedContext context)
        {
            if (context.Exception != null)
                PersistenceMapperProvider.GetInstance(typeof(T)).AddPSServerException(context.ActionDescriptor.RouteValues["action"],
                    context.HttpContext.Connection.RemoteIpAddress?.ToString(), context.Exception);
        }

        protected virtual string TypeNamePrefix() => "";
        protected virtual bool VerifyLogin(string user, string password) => false;
        protected virtual bool CheckUpdateOverride() => false;

        protected virtual void UpdateOverride(IPersistenceMapper originalpmapper, Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            throw new NotImplementedException("UpdateOverride");
        }

        [HttpPost]
        public IActionResult Login()
        {
            var args = GetArgsFromRequest<MDriven.WebApi.Client.Login_Args>();
            var ok = VerifyLogin(args.User, args.Password);
            return ReturnAsStream(new MDriven.WebApi.Client.Login_Result { Result = ok ? "ok" : "fail" });
        }

        [NonAction]
        public virtual void VerifyAuthentication()
        {
            if (User?.Identity?.IsAuthenticated != true)
                throw new UnauthorizedAccessException("Not logged in");
        }

        /// <summary>The request body as TArgs: JSON when the request says so, else the DataContract XML the client sends.</summary>
        [NonAction]
        protected TArgs GetArgsFromRequest<TArgs>()
        {
            using var ms = new MemoryStream();
            Request.Body.CopyToAsync(ms).Wait();
            ms.Position = 0;
            if (Request.ContentType?.Contains("json") == true)
                return System.Text.Json.JsonSerializer.Deserialize<TArgs>(ms.ToArray(), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return (TArgs)MDriven.WebApi.Client.WebApiSerializer.Deserialize(ms, typeof(TArgs));
        }

        [NonAction]
        protected IActionResult ReturnAsStream(object result)
            => File(MDriven.WebApi.Client.WebApiSerializer.Serialize(result, result.GetType()), "application/xml");
    }
}

namespace MDriven.Persistence.SqlServer { internal static class NamespaceMarker { } }
namespace MDriven.Persistence.NetStandard { internal static class NamespaceMarker { } }
namespace MDriven.Interfaces { internal static class NamespaceMarker { } }
namespace MDriven.LinqExtender { internal static class NamespaceMarker { } }
namespace MDriven.Server.Signalr { internal static class NamespaceMarker { } }

namespace MDriven.Net.Http
{
    using Microsoft.AspNetCore.SignalR.Client;

    public class ActuallySendArgs : EventArgs
    {
        public double SuggestedMinSecApart { get; set; }
        public bool ActuallySend { get; set; } = true;
    }

    public interface IRealtimeStateSubscriberService
    {
        void SignalAllIsWellLatestVersionId(int versionId, bool force = false);
    }

    /// <summary>
    /// Tells the clients of a server's RealtimeStateHub that all is well and which commit version is the
    /// latest: each signal asks OnActuallySignalAllIsWellLatestEvent first, and goes out when its handler
    /// says so, or when forced.
    /// </summary>
    public class RealtimeStateSubscriberService : IRealtimeStateSubscriberService
    {
        public static event EventHandler<ActuallySendArgs> OnActuallySignalAllIsWellLatestEvent;

        private static readonly Dictionary<string, HubConnection> _connections = new Dictionary<string, HubConnection>();
        private static readonly string _serverGuid = Guid.NewGuid().ToString();
        private readonly Func<string> _hubUrl;
        private readonly Eco.Handles.DefaultEcoSpace _space;

        public RealtimeStateSubscriberService(Func<string> hubUrl, Eco.Handles.DefaultEcoSpace space)
        {
            _hubUrl = hubUrl;
            _space = space;
        }

        /// <param name="suggestedMinSecApart">How many seconds should at least pass between two signals.</param>
        public void SignalAllIsWellLatestVersionId(int suggestedMinSecApart, bool force = false)
        {
            var args = new ActuallySendArgs { SuggestedMinSecApart = suggestedMinSecApart };
            OnActuallySignalAllIsWellLatestEvent?.Invoke(this, args);
            if (!args.ActuallySend && !force)
                return;
            var url = _hubUrl();
            HubConnection connection;
            lock (_connections)
                if (!_connections.TryGetValue(url, out connection))
                    _connections[url] = connection = new HubConnectionBuilder().WithUrl(url).Build();
            if (connection.State == HubConnectionState.Disconnected)
                connection.StartAsync().Wait();
            var version = ((_space.EffectiveMapper as Eco.Persistence.PersistenceMapperAdo2)?.SyncHandler as Eco.Persistence.SyncHandler)?.LatestVersion ?? 0;
            connection.InvokeAsync("AllIsWellLatestVersionId", _serverGuid, version).Wait();
        }
    }
}

namespace MDriven.ASPNETIdentity
{
    using System.Net.Http;
    using Eco.ObjectRepresentation;
    using Eco.Services;
    using Eco.UmlRt;

    /// <summary>Stand-in for the framework's identity pattern methods; none is supported here.</summary>
    public static class PatternBasedMethodsPrio2
    {
        public static bool CheckAndHandleSupportedImports(IEcoServiceProvider es, HttpClient client, IClassifier classifier, IObject theobject, string method, IModifiableVariableList variableList, out IElement result)
        {
            result = null;
            return false;
        }
    }
}
