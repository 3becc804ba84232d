// Stand-in for the framework's service interfaces (Eco.Services): OCL, EAL, variables, extents, external
// ids, persistence and type system, as an object space hands them out.
using System;
using System.Collections;
using System.Collections.Generic;
using Eco.ObjectRepresentation;
using Eco.UmlRt;

namespace Eco.Services
{
    public interface IEcoServiceProvider
    {
        T GetEcoService<T>() where T : class;
        object GetEcoService(Type serviceType);
    }

    public interface ITypeSystemService
    {
        IEcoTypeSystem TypeSystem { get; }
    }

    public interface IOclService
    {
        IElement Evaluate(string expression);
        IElement Evaluate(string expression, IExternalVariableList variables);
        IElement Evaluate(IElement root, string expression);
    }

    public interface IOclPsService
    {
        IObjectList Execute(IElement root, string expression, IExternalVariableList variables);
    }

    public interface IActionLanguageService
    {
        IElement Execute(string expression, IModifiableVariableList variables);
        IElement Evaluate(IElement root, string expression, IModifiableVariableList variables);
    }

    public interface IVariableFactoryService
    {
        IModifiableVariableList CreateVariableList();
        IModifiableVariableList CreateVariableList(string name, object value);
        IElement CreateVariable(string typeName);
    }

    public interface IExternalIdService
    {
        string IdForObject(IEcoObject obj);
        IObject ObjectForId(string externalId);
    }

    public class ExtentList<T> : List<T>
    {
        public ExtentList(IEnumerable<T> items) : base(items) { }
        public IEnumerable<T> OrderBy(Func<T, T, int> comparer)
        {
            var res = new List<T>(this);
            res.Sort((a, b) => comparer(a, b));
            return res;
        }
    }

    public interface IExtentService
    {
        ExtentList<T> AllInstances<T>();
    }

    public interface IDirtyListService
    {
        IObjectList AllDirtyObjects();
    }

    public interface IPersistenceService
    {
        IObjectList GetAllWithCondition(object condition);
        void UpdateDatabase(IObject obj);
        void UpdateDatabaseWithList(IObjectList list);
    }

    public interface IObjectFactoryService
    {
        IObject CreateNewObject(IClass cls);
    }

    public interface ISubscriber { }

    public interface IAutoSubscriptionService
    {
        IDisposable StartSubscribe(ISubscriber subscriber, string context);
    }

    public interface IOpenDocumentService
    {
        object GetSharedHttpClient();
    }

    public interface IEcoSpaceExecutableByTurnkey
    {
        string CodeDressingInfo { get; }
    }

    public static class EcoServiceHelper
    {
        public static IOclService GetOclService(IEcoServiceProvider sp) => sp.GetEcoService<IOclService>();
        public static IOclService GetOclService(IEcoObject obj) => obj.AsIObject().ServiceProvider.GetEcoService<IOclService>();
        public static ITypeSystemService GetTypeSystemService(IEcoServiceProvider sp) => sp.GetEcoService<ITypeSystemService>();
        public static ITypeSystemService GetTypeSystemService(ITypeSystemService typeSystemService) => typeSystemService;
    }
}

namespace Eco.Services.Security { internal static class NamespaceMarker { } }
namespace Eco.Services.Security.Implementations.Pattern
{
    using System.Net.Http;

    public class InfoToDecernIfWeNeedNewAccessToken { }

    /// <summary>Stand-in for the framework's pattern-based external service methods; none is supported here.</summary>
    public static class PatternBasedMethodsPrio1
    {
        public static bool CheckAndHandleSupportedImports(IEcoServiceProvider es, HttpClient client, IClassifier classifier, IObject theobject, string method, IModifiableVariableList variableList, out IElement result, InfoToDecernIfWeNeedNewAccessToken info)
        {
            result = null;
            return false;
        }
    }
}
namespace Eco.Services.Rules { internal static class NamespaceMarker { } }
namespace Eco.Services.Commands { internal static class NamespaceMarker { } }
