// Stand-ins for the remaining framework parts the server names: the model zip reader, the model layer,
// the portal's signature check, and the namespaces the server imports without using a type from them.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Eco.Runtime.Zip
{
    public class ZipEntry
    {
        private readonly ZipArchiveEntry _entry;
        internal ZipEntry(ZipArchiveEntry entry) { _entry = entry; }
        public bool DoNotThrowOnCRCError { get; set; }
        public void Extract(Stream target)
        {
            using var s = _entry.Open();
            s.CopyTo(target);
        }
    }

    /// <summary>A zip file read from bytes or a path, on System.IO.Compression.</summary>
    public class ZipFile : IDisposable
    {
        private readonly ZipArchive _archive;
        private ZipFile(Stream s) { _archive = new ZipArchive(s, ZipArchiveMode.Read); }
        public static ZipFile Read(byte[] data) => new ZipFile(new MemoryStream(data));
        public static ZipFile Read(string path) => new ZipFile(File.OpenRead(path));
        public IEnumerable<string> EntryFileNames => _archive.Entries.Select(e => e.FullName).ToList();
        public ZipEntry this[string name] => new ZipEntry(_archive.GetEntry(name));
        public void Dispose() => _archive.Dispose();
    }
}

namespace Eco.Modlr.ExtendedModelLayer
{
    /// <summary>Extracts the code-dressing assets a model zip carries; the plain model format carries none.</summary>
    public static class ModlrFileHandler
    {
        public static string ExtractTKAssetsFromZip(Eco.Runtime.Zip.ZipFile zip, string targetZipPath, string rootWithSeparator, out string expandedPath)
        {
            expandedPath = rootWithSeparator;
            return "";
        }
    }
}

namespace TurnkeyInterfaces
{
    public class PortalPushConfiguration
    {
        public string PortalSettings { get; set; }
        public string PortalSignatureOfSettings { get; set; }
    }

    /// <summary>
    /// Stand-in for the portal's signature check. No portal key exists on this machine, so no signature can
    /// be verified and every command is refused.
    /// </summary>
    public static class CommonPortalAccessFunctions
    {
        public static bool Verify(string settings, string signature) => false;
    }
}

namespace TurnkeyInterfaces.core { internal static class NamespaceMarker { } }
namespace Eco.Ocl.Heritage { internal static class NamespaceMarker { } }
namespace Eco.Modlr.ModelLayer { internal static class NamespaceMarker { } }
namespace Eco.Database { internal static class NamespaceMarker { } }
namespace Eco.World { internal static class NamespaceMarker { } }
namespace Eco.Web { internal static class NamespaceMarker { } }
namespace Eco.Web.AspProviders { internal static class NamespaceMarker { } }
namespace Eco.Broker { internal static class NamespaceMarker { } }
namespace Eco.FeatureProviders { internal static class NamespaceMarker { } }
namespace Eco.Expressions { internal static class NamespaceMarker { } }
namespace Eco.MetaClass { internal static class NamespaceMarker { } }
namespace Eco.Globals { internal static class NamespaceMarker { } }
namespace Eco.UmlFmwk { internal static class NamespaceMarker { } }
namespace Eco.SysViews.Eco_ModelTransport { internal static class NamespaceMarker { } }
namespace Eco.ModGeneric.Controllers { internal static class NamespaceMarker { } }
namespace Eco.QueryCompiler { internal static class NamespaceMarker { } }
namespace Eco.Shared.Server { internal static class NamespaceMarker { } }
namespace Eco.Persistence.Server.WebApiIntegration { internal static class NamespaceMarker { } }
namespace Eco.Core.Utils.Threads { internal static class NamespaceMarker { } }
namespace Modlr.Logic { internal static class NamespaceMarker { } }
namespace ErrorLogging { internal static class NamespaceMarker { } }
namespace TKUtil { internal static class NamespaceMarker { } }
namespace AccessManagement { internal static class NamespaceMarker { } }
