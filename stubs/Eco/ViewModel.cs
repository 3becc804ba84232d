// Stand-in for the framework's viewmodel runtime (Eco.ViewModel.Runtime): a viewmodel definition is a
// name, a root, columns (OCL), nested lists and actions (EAL); VMClass evaluates one on a space.
using System;
using System.Collections.Generic;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.UmlRt;

namespace Eco.ViewModel.Runtime
{
    public class ViewModelExecuteExceptionArgs : EventArgs
    {
        public string Intro { get; set; }
        public Exception ex { get; set; }
    }

    public class ViewModel
    {
        public static event EventHandler<ViewModelExecuteExceptionArgs> OnExecuteException;

        public string Name { get; set; }
        public string QueryPlanFeedback { get; set; }
        public Dictionary<string, object> VariableValues { get; } = new Dictionary<string, object>();

        public void SetOclVariableValueFromName(string name, object value) { VariableValues[name] = value; }
        public IExternalVariableList GetIExternalVariableList() => throw new NotImplementedException("ViewModel.GetIExternalVariableList");
        public void EnsureSpanFetch() { }
        public void UpdateErrorsFromConstraints(List<string> errors, List<string> infos, List<string> warnings, object context) { }

        public static void InterpretStringAsVariableDeclaration(IEcoTypeSystem typeSystem, string line, List<string> incomingNames, IModifiableVariableList variables)
            => throw new NotImplementedException("ViewModel.InterpretStringAsVariableDeclaration");

        protected static void RaiseExecuteException(string intro, Exception ex) => OnExecuteException?.Invoke(null, new ViewModelExecuteExceptionArgs { Intro = intro, ex = ex });
    }

    public class ViewModelClass
    {
        public string Name { get; set; }
        public ViewModel ViewModel { get; set; }
        public IClassifier IClass { get; set; }
    }

    public class VMNativeTypeAttribute
    {
        public object Value { get; set; }
    }

    public class VMVariableElement
    {
        public object Element { get; set; }
        public object AsObject { get; set; }
    }

    public class VMVariable
    {
        public string Name { get; set; }
        public VMVariableElement Element { get; set; }
    }

    public class VMClass : IDisposable
    {
        public ViewModelClass ViewModelClass { get; set; }
        public object Content { get; set; }
        public Dictionary<string, object> AsDictionary { get; } = new Dictionary<string, object>();
        public List<VMVariable> Variables { get; } = new List<VMVariable>();
        public void EnsureMembersAreUpToDate(out int changed) { changed = 0; }
        public void Dispose() { }
    }

    public class ViewModelRTCreator
    {
        public string Name { get; set; }
        public string RootClass { get; set; }
        public string GetRootClassAsString() => RootClass;
        public string GetMetaChecksum(Type ecoSpaceType) => throw new NotImplementedException("ViewModelRTCreator.GetMetaChecksum");
    }

    public static class ViewModelDefinitionsInApplication
    {
        public static ViewModelRTCreator ViewModelFromName(string name, DefaultEcoSpace es) => null;
        public static List<ViewModelRTCreator> ViewModels(Type ecoSpaceType) => new List<ViewModelRTCreator>();
        public static bool HasViewModel(string name, Type ecoSpaceType) => false;
    }

    public static class ViewModelHelper
    {
        public static VMClass CreateFromViewModel(string viewModelName, DefaultEcoSpace es, IEcoObject root)
            => CreateFromViewModel(viewModelName, es, root, true);

        public static VMClass CreateFromViewModel(string viewModelName, DefaultEcoSpace es, IEcoObject root, bool activate)
            => throw new NotImplementedException("ViewModelHelper.CreateFromViewModel");
    }

    public class ViewModelXmlSeekerBasedOnType
    {
        public int MaxFetch { get; set; }
        public string GetAutoFormSeekerForTypeReturnName(DefaultEcoSpace es, IClass cls, string viewName, int columnLimit)
            => throw new NotImplementedException("ViewModelXmlSeekerBasedOnType");
    }

    public class ViewModelXmlSimplifiedBasedOnType
    {
        public string CreateAndReturnNameForMultiLink(IClass cls, DefaultEcoSpace es, string linkName, string viewName) => throw new NotImplementedException("ViewModelXmlSimplifiedBasedOnType");
        public string CreateAndReturnNameForStates(IClass cls, DefaultEcoSpace es, string viewName) => throw new NotImplementedException("ViewModelXmlSimplifiedBasedOnType");
        public string CreateAndReturnName(IClass cls, DefaultEcoSpace es, string viewName, bool tooManyColumns, int columnLimit) => throw new NotImplementedException("ViewModelXmlSimplifiedBasedOnType");
    }
}

namespace Eco.ViewModel { internal static class NamespaceMarker { } }
namespace Eco.ViewModel.Models { internal static class NamespaceMarker { } }
