// Stand-in for the framework's object base (Eco.ObjectImplementation): the base of model classes. An object
// belongs to the space it was made in; its members are the public properties of its class.
using System;
using System.Collections.Generic;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;

namespace Eco.ObjectImplementation
{
    public abstract class EcoObject : IObjectInstance
    {
        private readonly IEcoServiceProvider _serviceProvider;

        protected EcoObject(IEcoServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            (serviceProvider as Eco.Handles.DefaultEcoSpace)?.AddNewObject(this);
        }

        public IObject AsIObject() => this;
        public IEcoServiceProvider ServiceProvider() => _serviceProvider;

        public bool IsDeleted { get; internal set; }

        IEcoServiceProvider IObject.ServiceProvider => _serviceProvider;
        IClass IObject.UmlClass => _serviceProvider?.GetEcoService<ITypeSystemService>()?.TypeSystem?.GetClassifierByName(GetType().Name) as IClass;
        bool IObject.Deleted => IsDeleted;
        IPropertyList IObject.Properties => throw new NotImplementedException("EcoObject.Properties");
        IStateMachine IObject.StateMachine => throw new NotImplementedException("EcoObject.StateMachine");
        void IObject.Delete() => (_serviceProvider as Eco.Handles.DefaultEcoSpace)?.DeleteObject(this);
        object IElement.AsObject { get => this; set => throw new InvalidOperationException("An object element cannot be assigned"); }
        object IElement.GetValue() => this;
        T IElement.GetValue<T>() => (T)(object)this;
        IList<T> IElement.GetAsIList<T>() => new List<T> { (T)(object)this };
        IClassifier IElement.UmlType => ((IObject)this).UmlClass;
    }
}
