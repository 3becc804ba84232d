// Stand-in for the framework's viewmodel runtime (Eco.ViewModel.Runtime): a viewmodel definition is a
// name, a root class, columns (OCL), nested lists and actions (EAL); VMClass evaluates one on a space, for
// a root object or for none, with the viewmodel's variables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eco.Handles;
using Eco.Ocl.Impl;
using Eco.ObjectImplementation;
using Eco.ObjectRepresentation;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.ViewModel.Runtime
{
    public class ViewModelExecuteExceptionArgs : EventArgs
    {
        public string Intro { get; set; }
        public Exception ex { get; set; }
    }

    /// <summary>One evaluation of a viewmodel definition: its variables and what its evaluation noticed.</summary>
    public class ViewModel
    {
        public static event EventHandler<ViewModelExecuteExceptionArgs> OnExecuteException;

        private readonly VariableList _variables = new VariableList();

        public ViewModel(ViewModelDefinition definition) { Definition = definition; }

        public ViewModelDefinition Definition { get; }
        public string Name => Definition.Name;
        public string QueryPlanFeedback { get; set; }

        /// <summary>Sets a variable; a cache locator stands for its object.</summary>
        public void SetOclVariableValueFromName(string name, object value)
        {
            if (value is Eco.Framework.Impl.CacheLocator locator)
                value = locator.Object;
            if (_variables[name] is IVariable v) v.Element.AsObject = value;
            else _variables.Add(name, new Element(value));
        }

        public IExternalVariableList GetIExternalVariableList() => _variables;
        internal VariableList Variables => _variables;

        /// <summary>The class the viewmodel was created with, and the errors its columns gave when evaluated.</summary>
        internal VMClass Root { get; set; }
        internal List<string> EvaluationErrors { get; } = new List<string>();

        /// <summary>Evaluates the whole viewmodel, its columns and nested lists at every depth, so that the
        /// objects it shows are read at once.</summary>
        public void EnsureSpanFetch()
        {
            void Span(VMClass c)
            {
                c.EnsureMembersAreUpToDate(out _);
                foreach (var nested in c.NestedLists)
                    foreach (var row in nested.Rows)
                        Span(row);
            }
            if (Root != null)
                Span(Root);
        }

        /// <summary>The viewmodels here declare no constraints: the errors are those of columns that could not be evaluated.</summary>
        public void UpdateErrorsFromConstraints(List<string> errors, List<string> infos, List<string> warnings, object context)
        {
            lock (EvaluationErrors)
                errors.AddRange(EvaluationErrors.Distinct());
        }

        /// <summary>Adds the variable a "name:Type" line declares.</summary>
        public static void InterpretStringAsVariableDeclaration(IEcoTypeSystem typeSystem, string line, List<string> incomingNames, IModifiableVariableList variables)
        {
            var parts = (line ?? "").Split(':');
            if (parts.Length != 2) return;
            var name = parts[0].Trim();
            var type = typeSystem.GetClassifierByName(parts[1].Trim().TrimEnd(';')) ?? throw new Exception("Unknown type " + parts[1].Trim());
            incomingNames?.Add(name);
            variables.Add(name, new Element(null, type));
        }

        internal static void RaiseExecuteException(string intro, Exception ex) => OnExecuteException?.Invoke(null, new ViewModelExecuteExceptionArgs { Intro = intro, ex = ex });
    }

    public class ViewModelClass
    {
        public string Name { get; set; }
        public ViewModel ViewModel { get; set; }
        public IClassifier IClass { get; set; }
    }

    public class VMNativeTypeAttribute
    {
        public string Name { get; set; }
        public string Ocl { get; set; }
        public bool Editable { get; set; }
        public object Value { get; set; }
    }

    public class VMVariableElement
    {
        private readonly IElement _element;
        public VMVariableElement(IElement element) { _element = element; }
        public object Element => _element.AsObject is IEnumerable e && !(e is string) ? Eco.Handles.Element.For(e) : _element.AsObject;
        /// <summary>A value sent as text is converted to the variable's type.</summary>
        public object AsObject
        {
            get => _element.AsObject;
            set => _element.AsObject = value is string && _element.UmlType?.ObjectType is Type t ? EcoTypeSystem.ConvertTo(value, t) : value;
        }
    }

    public class VMVariable
    {
        public string Name { get; set; }
        public VMVariableElement Element { get; set; }
    }

    public class VMNestedList
    {
        public string Name { get; set; }
        public ViewModelClassDefinition Definition { get; set; }
        public List<VMClass> Rows { get; set; }
    }

    /// <summary>A viewmodel class evaluated for one object: its column values, nested lists and actions.</summary>
    public class VMClass : IDisposable
    {
        private readonly DefaultEcoSpace _space;
        private readonly ViewModelClassDefinition _definition;
        private Dictionary<string, object> _values;

        internal VMClass(DefaultEcoSpace space, ViewModelClassDefinition definition, ViewModel viewModel, object content, string path)
        {
            _space = space;
            _definition = definition;
            Content = content;
            Path = path;
            ViewModelClass = new ViewModelClass { Name = viewModel.Name, ViewModel = viewModel, IClass = (content as IObject)?.UmlClass ?? space.TypeSystem.GetClassifierByName((definition as ViewModelDefinition)?.RootClass ?? "") };
        }

        public ViewModelClass ViewModelClass { get; }
        public object Content { get; }
        public string Path { get; }
        public string ContentId => Content is IEcoObject o ? o.ExternalId() : "";
        public List<ViewModelAction> Actions => _definition.Actions;

        public List<VMVariable> Variables => ViewModelClass.ViewModel.Variables.Select(v => new VMVariable { Name = v.Name, Element = new VMVariableElement(v.Element) }).ToList();

        internal object Evaluate(string ocl)
        {
            var vm = ViewModelClass.ViewModel;
            return OclInterpreter.Evaluate(_space, ocl, Content, name => name == "vCurrent_" + vm.Name ? new Variable(name, new Element(Content), null) : vm.Variables[name]);
        }

        private Dictionary<string, object> Evaluated()
        {
            if (_values != null) return _values;
            _values = new Dictionary<string, object>();
            _space.Touch(Content);
            foreach (var c in _definition.Columns)
            {
                object v;
                try { v = Evaluate(c.Ocl); }
                catch (Exception e)
                {
                    ViewModel.RaiseExecuteException("Column " + c.Name + " of " + ViewModelClass.Name, e);
                    lock (ViewModelClass.ViewModel.EvaluationErrors)
                        ViewModelClass.ViewModel.EvaluationErrors.Add(c.Name + ": " + e.Message);
                    v = "(" + e.Message + ")";
                }
                _space.Touch(v);
                _values[c.Name] = new VMNativeTypeAttribute { Name = c.Name, Ocl = c.Ocl, Editable = c.Editable, Value = v };
            }
            return _values;
        }

        public Dictionary<string, object> AsDictionary => Evaluated();
        public IEnumerable<VMNativeTypeAttribute> Columns => _definition.Columns.Select(c => (VMNativeTypeAttribute)Evaluated()[c.Name]);

        public IEnumerable<VMNestedList> NestedLists => _definition.Nested.Select(n => new VMNestedList
        {
            Name = n.Name,
            Definition = n,
            Rows = OclInterpreter.AsList(Evaluate(n.Ocl)).Select(o => new VMClass(_space, n, ViewModelClass.ViewModel, o, Path + "/" + n.Name)).ToList()
        });

        /// <summary>Evaluates the columns again; changed is how many values differ from before.</summary>
        public void EnsureMembersAreUpToDate(out int changed)
        {
            var old = _values;
            _values = null;
            var now = Evaluated();
            changed = old == null ? 0 : now.Count(kv => !OclInterpreter.ValuesEqual(((VMNativeTypeAttribute)kv.Value).Value, (old[kv.Key] as VMNativeTypeAttribute)?.Value));
        }

        public void Dispose() { }
    }

    public class ViewModelRTCreator
    {
        public ViewModelRTCreator(ViewModelDefinition definition) { Definition = definition; }
        public ViewModelDefinition Definition { get; }
        public string Name => Definition.Name;
        public string GetRootClassAsString() => Definition.RootClass;

        /// <summary>A checksum of what the viewmodel shows: its columns and nested lists with their OCL.</summary>
        public string GetMetaChecksum(Type ecoSpaceType)
        {
            var sb = new System.Text.StringBuilder(Definition.Name + "|" + Definition.RootClass);
            void Add(ViewModelClassDefinition d) { foreach (var c in d.Columns) sb.Append('|').Append(c.Name).Append('=').Append(c.Ocl); foreach (var n in d.Nested) { sb.Append("|[").Append(n.Name).Append('=').Append(n.Ocl); Add(n); sb.Append(']'); } }
            Add(Definition);
            return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(sb.ToString())));
        }
    }

    public static class ViewModelDefinitionsInApplication
    {
        private static List<ViewModelDefinition> For(IEcoTypeSystem ts) => (ts as EcoTypeSystem)?.ViewModels ?? new List<ViewModelDefinition>();

        public static ViewModelRTCreator ViewModelFromName(string name, DefaultEcoSpace es)
            => For(es.TypeSystem).FirstOrDefault(v => v.Name == name) is ViewModelDefinition d ? new ViewModelRTCreator(d) : null;

        public static List<ViewModelRTCreator> ViewModels(Type ecoSpaceType)
            => For(EcoSpace.GetTypeSystemServiceFor(ecoSpaceType).TypeSystem).Select(d => new ViewModelRTCreator(d)).ToList();

        public static bool HasViewModel(string name, Type ecoSpaceType)
            => For(EcoSpace.GetTypeSystemServiceFor(ecoSpaceType).TypeSystem).Any(v => v.Name == name);

        /// <summary>Adds a viewmodel to a space's type system, replacing one with the same name.</summary>
        public static void Add(DefaultEcoSpace es, ViewModelDefinition definition)
        {
            var list = For(es.TypeSystem);
            lock (list)
            {
                list.RemoveAll(v => v.Name == definition.Name);
                list.Add(definition);
            }
        }
    }

    public static class ViewModelHelper
    {
        public static VMClass CreateFromViewModel(string viewModelName, DefaultEcoSpace es, IEcoObject root)
            => CreateFromViewModel(viewModelName, es, root, true);

        public static VMClass CreateFromViewModel(string viewModelName, DefaultEcoSpace es, IEcoObject root, bool activate)
        {
            if (activate) es.Active = true;
            var rt = ViewModelDefinitionsInApplication.ViewModelFromName(viewModelName, es);
            if (rt == null) return null;
            var vm = new ViewModel(rt.Definition);
            foreach (var line in (rt.Definition.Variables ?? "").Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                ViewModel.InterpretStringAsVariableDeclaration(es.TypeSystem, line, null, vm.Variables);
            return vm.Root = new VMClass(es, rt.Definition, vm, root?.AsIObject(), rt.Definition.Name);
        }
    }
}

namespace Eco.ViewModel { internal static class NamespaceMarker { } }
namespace Eco.ViewModel.Models { internal static class NamespaceMarker { } }

namespace Eco.ViewModel.Runtime
{
    /// <summary>Builds a seeker viewmodel for a class: its objects, up to MaxFetch, with their attribute columns.</summary>
    public class ViewModelXmlSeekerBasedOnType
    {
        public int MaxFetch { get; set; } = 100;

        public string GetAutoFormSeekerForTypeReturnName(DefaultEcoSpace es, IClass cls, string viewName, int columnLimit)
        {
            var def = new ViewModelDefinition { Name = viewName };
            var rows = new ViewModelClassDefinition { Name = cls.Name, Ocl = cls.Name + ".allInstances->subSequence(1, " + MaxFetch + ")" };
            rows.Columns.Add(new ViewModelColumn { Name = cls.Name, Ocl = "self" });
            rows.Columns.AddRange(AutoForms.AttributeColumns(cls, columnLimit, false));
            def.Nested.Add(rows);
            ViewModelDefinitionsInApplication.Add(es, def);
            return viewName;
        }
    }

    /// <summary>Builds the edit forms of a class: all members, one multi link, or its state and triggers.</summary>
    public class ViewModelXmlSimplifiedBasedOnType
    {
        public string CreateAndReturnName(IClass cls, DefaultEcoSpace es, string viewName, bool tooManyColumns, int columnLimit)
        {
            var def = new ViewModelDefinition { Name = viewName, RootClass = cls.Name };
            def.Columns.AddRange(AutoForms.AttributeColumns(cls, tooManyColumns ? columnLimit : -1, true));
            foreach (var end in cls.AllStructuralFeatures.OfType<IAssociationEnd>())
            {
                if (end.Multiplicity.IsSingle) def.Columns.Add(new ViewModelColumn { Name = end.Name, Ocl = "self." + end.Name });
                else def.Nested.Add(AutoForms.LinkList(end));
            }
            ViewModelDefinitionsInApplication.Add(es, def);
            return viewName;
        }

        public string CreateAndReturnNameForMultiLink(IClass cls, DefaultEcoSpace es, string linkName, string viewName)
        {
            var end = cls.AllStructuralFeatures.OfType<IAssociationEnd>().FirstOrDefault(e => e.Name == linkName) ?? throw new Exception(cls.Name + " has no link " + linkName);
            var def = new ViewModelDefinition { Name = viewName, RootClass = cls.Name };
            def.Columns.Add(new ViewModelColumn { Name = cls.Name, Ocl = "self" });
            def.Nested.Add(AutoForms.LinkList(end));
            ViewModelDefinitionsInApplication.Add(es, def);
            return viewName;
        }

        /// <summary>The State member, and a button per trigger: a method M that has an M_CanTrigger beside it.</summary>
        public string CreateAndReturnNameForStates(IClass cls, DefaultEcoSpace es, string viewName)
        {
            var def = new ViewModelDefinition { Name = viewName, RootClass = cls.Name };
            if (cls.Properties["State"] != null) def.Columns.Add(new ViewModelColumn { Name = "State", Ocl = "self.State" });
            var methods = cls.ObjectType?.GetMethods().Select(m => m.Name).ToList() ?? new List<string>();
            foreach (var trigger in methods.Where(m => methods.Contains(m + "_CanTrigger")).Distinct())
                def.Actions.Add(new ViewModelAction { Name = trigger, Eal = "if self." + trigger + "_CanTrigger() then self." + trigger + "() else null endif" });
            ViewModelDefinitionsInApplication.Add(es, def);
            return viewName;
        }
    }

    internal static class AutoForms
    {
        public static IEnumerable<ViewModelColumn> AttributeColumns(IClass cls, int limit, bool editable)
        {
            var attrs = cls.AllStructuralFeatures.OfType<IAttribute>().Where(a => a.Type_.ObjectType != typeof(byte[]));
            if (limit >= 0) attrs = attrs.Take(limit);
            return attrs.Select(a => new ViewModelColumn { Name = a.Name, Ocl = "self." + a.Name, Editable = editable && a.Persistent });
        }

        public static ViewModelClassDefinition LinkList(IAssociationEnd end)
        {
            var res = new ViewModelClassDefinition { Name = end.Name, Ocl = "self." + end.Name };
            res.Columns.Add(new ViewModelColumn { Name = end.Class_.Name, Ocl = "self" });
            res.Columns.AddRange(AttributeColumns(end.Class_, 5, false));
            return res;
        }
    }
}
