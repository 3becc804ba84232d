// Stand-in for the framework's web-API client (MDriven.WebApi.Client): the argument and result contracts
// of the server's web API and the client that sends them. Bodies travel as DataContract XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using Eco.Persistence;
using Eco.Services;

namespace MDriven.WebApi.Client
{
    [DataContract] public class Login_Args { [DataMember] public string User { get; set; } [DataMember] public string Password { get; set; } }
    [DataContract] public class Login_Result { [DataMember] public string Result { get; set; } }
    [DataContract] public class ExtractAdminDBCopyArgs { }
    [DataContract] public class ExtractAdminDBCopyResult { [DataMember] public byte[] DownloadedDB { get; set; } [DataMember] public string Info { get; set; } }
    [DataContract] public class InjectAdminDBArgs { [DataMember] public byte[] Newdb { get; set; } }
    [DataContract] public class InjectAdminDBResult { [DataMember] public string Result { get; set; } }
    [DataContract] public class SubmitNewModelArgs
    {
        [DataMember] public byte[] Modlrcontent { get; set; }
        [DataMember] public string AppSlot { get; set; }
        [DataMember] public bool AutomatedDeploy { get; set; }
        [DataMember] public string TwoFactorUploadCode { get; set; }
    }
    [DataContract] public class SubmitNewModelResult { [DataMember] public string Result { get; set; } }
    [DataContract] public class UpdateServerSideJobsResult { [DataMember] public string Result { get; set; } }

    /// <summary>Serializes a web-API body the one way both sides use.</summary>
    public static class WebApiSerializer
    {
        public static byte[] Serialize(object value, Type type)
        {
            using var ms = new MemoryStream();
            new DataContractSerializer(type, MDriven.Persistence.KnownTypesHelper.GetKnownTypes(null)).WriteObject(ms, value);
            return ms.ToArray();
        }

        public static object Deserialize(Stream stream, Type type)
            => new DataContractSerializer(type, MDriven.Persistence.KnownTypesHelper.GetKnownTypes(null)).ReadObject(stream);
    }

    public static class WEBAPIProxy
    {
        /// <summary>Posts args to the action under the client's base address and reads the answer as resultType.</summary>
        public static object GenericSend(HttpClient client, string action, object args, Type resultType)
        {
            var content = new ByteArrayContent(WebApiSerializer.Serialize(args, args.GetType()));
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");
            var response = client.PostAsync(action, content).Result;
            response.EnsureSuccessStatusCode();
            using var stream = response.Content.ReadAsStreamAsync().Result;
            return WebApiSerializer.Deserialize(stream, resultType);
        }
    }

    /// <summary>A persistence mapper provider whose mapper talks to another server's persistence web API.</summary>
    public class PersistenceMapperWEBAPIClient : PersistenceMapperProvider
    {
        private HttpClient _client;

        public string Uri { get; set; }
        public string ServerUserName { get; set; }
        public string ServerPassword { get; set; }

        /// <summary>A client on the server's persistence web API, logged in when a user is set.</summary>
        internal HttpClient Client
        {
            get
            {
                if (_client != null) return _client;
                var client = new HttpClient { BaseAddress = new System.Uri(Uri.TrimEnd('/') + "/") };
                if (!string.IsNullOrEmpty(ServerUserName))
                {
                    var login = (Login_Result)WEBAPIProxy.GenericSend(client, "Login", new Login_Args { User = ServerUserName, Password = ServerPassword }, typeof(Login_Result));
                    if (login.Result != "ok") throw new Exception("Login failed at " + Uri);
                }
                return _client = client;
            }
        }

        public override IPersistenceMapper GetPersistenceMapper(ITypeSystemService typeSystemService) => new WebApiClientMapper(this);

        /// <summary>The server's newest commit version; reading it connects to the server.</summary>
        public SyncVersion CurrentSyncVersion
        {
            get
            {
                var answer = (SyncAnswer)WEBAPIProxy.GenericSend(Client, "GetChangesSince", new SyncArgs(), typeof(SyncAnswer));
                return new SyncVersion { Version = answer.Blocks.Select(b => b.Id).DefaultIfEmpty(0).Max() };
            }
        }
    }
}
