// Stand-in for the framework's object representation (Eco.ObjectRepresentation): elements, objects,
// object lists and variable lists as the OCL and EAL services hand them out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eco.Services;
using Eco.UmlRt;

namespace Eco.ObjectRepresentation
{
    public interface IElement
    {
        object AsObject { get; set; }
        object GetValue();
        T GetValue<T>();
        IList<T> GetAsIList<T>();
        IClassifier UmlType { get; }
    }

    public interface IEcoObject
    {
        IObject AsIObject();
    }

    public interface IObjectProvider : IEcoObject { }

    public interface IProperty
    {
        object GetValue();
        void SetValue(object value);
    }

    public interface IPropertyList
    {
        IProperty this[string name] { get; }
    }

    public interface IStateMachine
    {
        bool IsInState(IState state);
    }

    public interface IState { string Name { get; } }

    public interface IObject : IElement, IEcoObject
    {
        IClass UmlClass { get; }
        bool Deleted { get; }
        IPropertyList Properties { get; }
        IStateMachine StateMachine { get; }
        IEcoServiceProvider ServiceProvider { get; }
        void Delete();
    }

    public interface IObjectInstance : IObject { }

    public interface IObjectList : IElement, IEnumerable<IObject>
    {
        int Count { get; }
        bool RemoveDeletedObjects { get; set; }
        void Add(IObject obj);
        void EnsureObjects();
    }

    public interface IExternalVariableList : IEnumerable<IVariable> { }

    public interface IVariable
    {
        string Name { get; }
        IElement Element { get; }
        IClassifier StaticUmlType { get; }
    }

    public interface IModifiableVariableList : IExternalVariableList
    {
        IVariable this[string name] { get; }
        int Count { get; }
        void Add(string name, IElement element);
        void AddConstant(string name, object value);
    }

    public static class EcoObjectExtensions
    {
        /// <summary>The object's external id, as the space's IExternalIdService gives it.</summary>
        public static string ExternalId(this IEcoObject obj)
            => obj?.AsIObject()?.ServiceProvider?.GetEcoService<IExternalIdService>()?.IdForObject(obj);
    }
}
