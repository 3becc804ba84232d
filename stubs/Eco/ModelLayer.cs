// Stand-in for the framework's model layer (ModlrExtendedModelLayer): a model read from a model file. The
// stand-in reads its own plain XML format (see README): classes with attributes, associations with two
// ends, and viewmodels with columns, nested lists, actions and server-side job settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Eco.ViewModel.Runtime
{
    public class ViewModelColumn
    {
        public string Name { get; set; }
        public string Ocl { get; set; }
        public bool Editable { get; set; }
    }

    public class ViewModelAction
    {
        public string Name { get; set; }
        public string Eal { get; set; }
    }

    /// <summary>A viewmodel class: columns, nested lists (each with the OCL that gives its rows) and actions.</summary>
    public class ViewModelClassDefinition
    {
        public string Name { get; set; }
        public string Ocl { get; set; }
        public List<ViewModelColumn> Columns { get; } = new List<ViewModelColumn>();
        public List<ViewModelClassDefinition> Nested { get; } = new List<ViewModelClassDefinition>();
        public List<ViewModelAction> Actions { get; } = new List<ViewModelAction>();

        internal static ViewModelClassDefinition Read(XElement e)
        {
            var res = new ViewModelClassDefinition { Name = (string)e.Attribute("name"), Ocl = (string)e.Attribute("ocl") };
            foreach (var c in e.Elements("Column"))
                res.Columns.Add(new ViewModelColumn { Name = (string)c.Attribute("name"), Ocl = (string)c.Attribute("ocl") ?? (string)c.Attribute("name"), Editable = (bool?)c.Attribute("editable") ?? false });
            foreach (var n in e.Elements("Nested"))
                res.Nested.Add(Read(n));
            foreach (var a in e.Elements("Action"))
                res.Actions.Add(new ViewModelAction { Name = (string)a.Attribute("name"), Eal = (string)a.Attribute("eal") });
            return res;
        }
    }

    public class ServerSideJobSettings
    {
        public string Ocl { get; set; }
        public int? Interval { get; set; }
        public int? MaxAnswers { get; set; }
        public string Variables { get; set; }
        public string PreEal { get; set; }
        public bool? CachedAndAutoUpdated { get; set; }
        public bool? Blocking { get; set; }
    }

    /// <summary>A viewmodel definition: a name, a root class, its columns, nested lists and actions, and maybe server-side job settings.</summary>
    public class ViewModelDefinition : ViewModelClassDefinition
    {
        public string RootClass { get; set; }
        /// <summary>The viewmodel's variables, "name:Type" parts separated by ';'.</summary>
        public string Variables { get; set; }
        public ServerSideJobSettings Job { get; set; }

        public static ViewModelDefinition ReadDefinition(XElement e)
        {
            var cls = Read(e);
            var res = new ViewModelDefinition { Name = cls.Name, Ocl = cls.Ocl, RootClass = (string)e.Attribute("root"), Variables = (string)e.Attribute("variables") };
            res.Columns.AddRange(cls.Columns);
            res.Nested.AddRange(cls.Nested);
            res.Actions.AddRange(cls.Actions);
            var job = e.Element("ServerSideJob");
            if (job != null)
                res.Job = new ServerSideJobSettings
                {
                    Ocl = (string)job.Attribute("ocl"),
                    Interval = (int?)job.Attribute("interval"),
                    MaxAnswers = (int?)job.Attribute("maxanswers"),
                    Variables = (string)job.Attribute("variables"),
                    PreEal = (string)job.Attribute("preeal"),
                    CachedAndAutoUpdated = (bool?)job.Attribute("cachedandautoupdated"),
                    Blocking = (bool?)job.Attribute("blocking"),
                };
            return res;
        }

        /// <summary>The viewmodels of a model file's root element.</summary>
        public static List<ViewModelDefinition> ReadAll(XElement root) => root.Elements("ViewModel").Select(ReadDefinition).ToList();
    }
}

namespace ModlrExtendedModelLayer
{
    public class ModelAttribute { public string Name; public string Type; }
    public class ModelClass { public string Name; public string SuperClass; public bool Abstract; public bool Persistent = true; public bool Versioned; public List<ModelAttribute> Attributes = new List<ModelAttribute>(); public Dictionary<string, string> TaggedValues = new Dictionary<string, string>(); }
    public class ModelAssociationEnd { public string Name; public string Class; public bool Multi; }
    public class ModelAssociation { public string Name; public ModelAssociationEnd End1; public ModelAssociationEnd End2; }

    /// <summary>A model read from a model file: its classes, associations and viewmodels.</summary>
    public class EcoModelLayerSpace_WithDiagrams
    {
        public EcoModelLayerSpace_WithDiagrams(byte[] modelFile)
        {
            XElement root;
            using (var ms = new MemoryStream(modelFile ?? new byte[0]))
                root = XDocument.Load(ms).Root;
            if (root == null || root.Name.LocalName != "Model") throw new InvalidDataException("Not a model file: the root element must be <Model>");
            Name = (string)root.Attribute("name");
            foreach (var c in root.Elements("Class"))
            {
                var mc = new ModelClass
                {
                    Name = (string)c.Attribute("name"),
                    SuperClass = (string)c.Attribute("superclass"),
                    Abstract = (bool?)c.Attribute("abstract") ?? false,
                    Persistent = (bool?)c.Attribute("persistent") ?? true,
                    Versioned = (bool?)c.Attribute("versioned") ?? false,
                };
                foreach (var a in c.Elements("Attribute")) mc.Attributes.Add(new ModelAttribute { Name = (string)a.Attribute("name"), Type = (string)a.Attribute("type") ?? "String" });
                foreach (var t in c.Elements("TaggedValue")) mc.TaggedValues[(string)t.Attribute("tag")] = (string)t.Attribute("value");
                Classes.Add(mc);
            }
            foreach (var a in root.Elements("Association"))
            {
                var ends = a.Elements("End").Select(e => new ModelAssociationEnd { Name = (string)e.Attribute("name"), Class = (string)e.Attribute("class"), Multi = ((string)e.Attribute("multiplicity") ?? "0..1").EndsWith("*") }).ToList();
                if (ends.Count != 2) throw new InvalidDataException("Association " + (string)a.Attribute("name") + " must have two ends");
                Associations.Add(new ModelAssociation { Name = (string)a.Attribute("name"), End1 = ends[0], End2 = ends[1] });
            }
            ViewModels = Eco.ViewModel.Runtime.ViewModelDefinition.ReadAll(root);
        }

        public string Name { get; }
        public bool Active { get; set; }
        public List<ModelClass> Classes { get; } = new List<ModelClass>();
        public List<ModelAssociation> Associations { get; } = new List<ModelAssociation>();
        public List<Eco.ViewModel.Runtime.ViewModelDefinition> ViewModels { get; }
    }
}
