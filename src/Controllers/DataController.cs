using AppCompleteGeneric;
using AppCompleteGenericCommon;
using Eco.ObjectRepresentation;
using Eco.ViewModel.Runtime;
using EcoSpaceGenericx;
using MDriven.MDrivenServer;
using Microsoft.AspNetCore.Mvc;
using System;
using AppCompleteGeneric.admin;
using Microsoft.Extensions.Caching.Memory;

namespace AppCompleteGeneric.Controllers
{
    public abstract class DataController : Eco.MVC.ModelDrivenControllerBase<AppCompleteAdminEcoSpace>
    {
        protected IMemoryCache _memoryCache;


        /// <summary>
        /// Implemented by each concrete subclass; Display and Seeker call it before handing over to
        /// the base rendering.
        /// </summary>
        protected abstract void UpdateInfoAboutConnection();

        public DataController(IMemoryCache memoryCache) : base(memoryCache)
        {
        }

        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Each branch first looks the name up and creates a view model only if none is registered,
        /// so later requests reuse it. Without an object, the requested name is returned unchanged.
        /// With an object, the name is rebuilt from the object's UML class, except in the
        /// state-button case.
        /// </summary>
        protected override string PlugPointForMVCAutoFormCreation(string targetViewName, IEcoObject ecoObject)
        {
            if (ecoObject == null)
            {
                if (targetViewName.StartsWith("MDrAF_") && targetViewName.EndsWith("_Seeker"))
                {
                    var startIndex = "MDrAF_".Length;
                    var endIndex = "_Seeker".Length;
                    // Strips the prefix and suffix to get the class name: for
                    // "MDrAF_Person_Seeker" the start index is 6 and the suffix length is 7, so
                    // Substring(6, 19 - 6 - 7) yields "Person".
                    var className = targetViewName.Substring(startIndex, targetViewName.Length - startIndex - endIndex);
                    var seekerViewModel = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(targetViewName,EcoSpace);
                    if (seekerViewModel == null)
                    {
                        //create it
                        var seeker = new ViewModelXmlSeekerBasedOnType
                        {
                            MaxFetch = 25
                        };

                        var e = EcoSpace.TypeSystem.GetClassifierByName(className) as Eco.UmlRt.IClass;
                        // A limit of -1 means no column limit. Classes with more than 30
                        // structural features are cut to 30 seeker columns.
                        var tooManyColumnsLimit = -1;
                        if (e.AllStructuralFeatures.Count > 30)
                            tooManyColumnsLimit = 30;
                        seeker.GetAutoFormSeekerForTypeReturnName(EcoSpace, e, targetViewName,
                            tooManyColumnsLimit);
                    }
                }
                return targetViewName;

            }

            var viewName = "MDrAF_" + ecoObject.AsIObject().UmlClass.Name;

            // For a target such as "Edit_ML_Orders" the split gives ["Edit", "Orders"], so an
            // object of class Person maps to "MDrAF_Person_ML_Orders".
            var m = targetViewName.Split(new[] { "_ML_" }, StringSplitOptions.RemoveEmptyEntries);
            if (m.Length > 1)
            {
                viewName = viewName + "_ML_" + m[1];

                //Create it
                var multiLink =
                    Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(viewName,
                        EcoSpace);
                if (multiLink == null)
                {
                    var viewmodel = new ViewModelXmlSimplifiedBasedOnType();
                    // The creator's returned name replaces the computed one, so the caller gets
                    // whatever name was actually registered.
                    viewName = viewmodel.CreateAndReturnNameForMultiLink(ecoObject.AsIObject().UmlClass, EcoSpace,
                        m[1], viewName);

                }
            }
            else
            {
                if (targetViewName.StartsWith("StateButtons_StateAndTriggers_"))
                {
                    // State-button views keep the caller's own name rather than the class-derived
                    // MDrAF_ name.
                    viewName = targetViewName;
                    var stateButtonsViewModel = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(targetViewName,
                        EcoSpace);
                    if (stateButtonsViewModel == null)
                    {
                        var viewmodel = new ViewModelXmlSimplifiedBasedOnType();
                        viewName = viewmodel.CreateAndReturnNameForStates(ecoObject.AsIObject().UmlClass, EcoSpace,
                            targetViewName);

                    }
                }
                else
                {
                    var existingViewModel = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(viewName,
                        EcoSpace);
                    if (existingViewModel == null)
                    {
                        //create it
                        var viewmodel = new ViewModelXmlSimplifiedBasedOnType();

                        // A plain form for a class with more than 30 structural features is
                        // flagged and limited to 10 columns, a tighter limit than the 30 used for
                        // seekers.
                        var tooManyColumns = false;
                        var tooManyColumnsLimit = -1;
                        if (ecoObject.AsIObject().UmlClass.AllStructuralFeatures.Count > 30)
                        {
                            tooManyColumns = true;
                            tooManyColumnsLimit = 10;
                        }
                        viewName = viewmodel.CreateAndReturnName(ecoObject.AsIObject().UmlClass, EcoSpace, viewName, tooManyColumns, tooManyColumnsLimit);
                    }

                }




            }
            return viewName;
        }

        protected override VMClass GetOnlineVMClass(string viewName, string id)
        {
            // A missing view model becomes an exception here, so callers never receive null.
            var vm = base.GetOnlineVMClass(viewName, id);
            if (vm == null)
                throw new Exception("No viewmodel named "+viewName);
            int count;
            vm.EnsureMembersAreUpToDate(out count);
            UpdateColorBasedOnType(vm);
            return vm;
        }

        public void UpdateColorBasedOnType(VMClass vm)
        {
            
            // Alpha values are computed once: 100/255 rounds to 0.39 and 40/255 to 0.16. The comma
            // replacement keeps the CSS valid under cultures that format decimals with a comma.
            var a = Math.Round(100f / 255f, 2).ToString().Replace(',', '.');
            var b = Math.Round(40f / 255f, 2).ToString().Replace(',', '.');
            
            // These red defaults stay in place whenever the class has no Eco.DefaultColor tag.
            ViewBag.BackColor = $"rgba(230,21,0,{a})";
            ViewBag.LightBackColor = $"rgba(230,21,0,{b})";
            if (vm != null && vm.ViewModelClass != null && vm.ViewModelClass.IClass!=null)
            {
                ViewBag.WidthStyle = "overflow:auto;";
                var iclass = vm.ViewModelClass.IClass as Eco.UmlRt.IClass;
                if(iclass!=null)
                {
                    // The tag holds a decimal integer packing red, green and blue as 0xRRGGBB.
                    var col = iclass.TaggedValues.ValueForTag("Eco.DefaultColor");
                    if (!string.IsNullOrEmpty(col))
                    {
                        var scol = int.Parse(col);
                        // Masks and divides out each byte. For example, 16711680 (0xFF0000) gives
                        // "rgba(255,0,0,", to which the two alpha values are appended.
                        var s = $"rgba({(byte)((scol & 0xff0000) / 0x10000)},{(byte)((scol & 0x00ff00) / 0x100)},{(byte)((scol & 0x0000ff) / 0x1)},";
                        ViewBag.BackColor = s + a + ")";
                        ViewBag.LightBackColor = s + b + ")";
                    }
                }
                    
            }
        }

        public override ActionResult Display(string view, string id)
        {
            UpdateInfoAboutConnection();
            return base.Display(view, id);
        }


        public ActionResult Seeker(string id)
        {
            UpdateInfoAboutConnection();
            // Produces the MDrAF_<class>_Seeker pattern that the plug point recognises in its
            // no-object branch.
            var targetViewName = "MDrAF_" + id + "_Seeker";
            return Display(targetViewName, "$null$");
        }
    }
}
