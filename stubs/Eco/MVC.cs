// Stand-in for the framework's MVC integration (Eco.MVC): a controller base that borrows an object space
// per request through its provider and renders viewmodels in a generic view, and the path mapping service.
using System;
using System.IO;
using System.Linq;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.ViewModel.Runtime;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;

namespace Eco.MVC
{
    public class EcoSpaceRequestInfo { }

    public interface IEcoSpaceCacheWrapper
    {
        DefaultEcoSpace EcoSpace { get; set; }
    }

    public interface IEcoSpaceCacheProvider
    {
        IEcoSpaceCacheWrapper BorrowEcoSpace(EcoSpaceRequestInfo requestInfo);
        IEcoSpaceCacheWrapper BorrowAgain(IEcoSpaceCacheWrapper wrapper);
        void ReturnEcoSpace(IEcoSpaceCacheWrapper wrapper);
    }

    public static class MapPathService
    {
        /// <summary>The content root; the start points it at the web host's content root.</summary>
        public static string RootPath { get; set; } = Directory.GetCurrentDirectory();

        public static string MapPath(string virtualPath)
        {
            var rel = (virtualPath ?? "").TrimStart('~').TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(RootPath, rel);
        }

        public static string GetDataDirectory() => MapPath("~/App_Data");
    }

    public static class RenderSettings
    {
        public static bool UseCSSGridByDefault { get; set; }
    }

    public static class MvcRazorPartialView
    {
        public static string ViewModelsHash { get; private set; }
        public static void AllViewModelsHasChangedUseNewHash(string hash) { ViewModelsHash = hash; }
    }

    public abstract class ModelDrivenControllerBase<T> : Controller where T : DefaultEcoSpace
    {
        private IEcoSpaceCacheWrapper _wrapper;

        protected ModelDrivenControllerBase(IMemoryCache memoryCache) { }

        private IEcoSpaceCacheProvider _provider;

        /// <summary>Where the request's space comes from; by default a new space of type T per request.</summary>
        public IEcoSpaceCacheProvider EcoSpaceProvider { get => _provider ??= new NewSpaceProvider(); set => _provider = value; }

        private class NewSpaceProvider : IEcoSpaceCacheProvider
        {
            private class Wrapper : IEcoSpaceCacheWrapper { public DefaultEcoSpace EcoSpace { get; set; } }
            public IEcoSpaceCacheWrapper BorrowEcoSpace(EcoSpaceRequestInfo requestInfo) => new Wrapper { EcoSpace = Activator.CreateInstance<T>() };
            public IEcoSpaceCacheWrapper BorrowAgain(IEcoSpaceCacheWrapper wrapper) => BorrowEcoSpace(null);
            public void ReturnEcoSpace(IEcoSpaceCacheWrapper wrapper) => wrapper.EcoSpace?.Dispose();
        }

        /// <summary>The space of this request, borrowed from EcoSpaceProvider on first use and returned when the controller is disposed.</summary>
        public DefaultEcoSpace EcoSpace
        {
            get
            {
                if (_wrapper == null)
                    _wrapper = EcoSpaceProvider.BorrowEcoSpace(new EcoSpaceRequestInfo());
                return _wrapper?.EcoSpace;
            }
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            Eco.Ocl.Support.EcoEnvironment.UserName = User?.Identity?.Name;
            _ = EcoSpace;
            base.OnActionExecuting(context);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _wrapper != null)
            {
                EcoSpaceProvider?.ReturnEcoSpace(_wrapper);
                _wrapper = null;
            }
            base.Dispose(disposing);
        }

        protected virtual string PlugPointForMVCAutoFormCreation(string targetViewName, IEcoObject ecoObject) => targetViewName;

        protected virtual VMClass GetOnlineVMClass(string viewName, string id)
        {
            IEcoObject obj = id == "$null$" ? null : EcoSpace.ExternalIds.ObjectForId(id);
            return ViewModelHelper.CreateFromViewModel(viewName, EcoSpace, obj);
        }

        public virtual ActionResult Display(string view, string id)
        {
            IEcoObject obj = id == "$null$" || string.IsNullOrEmpty(id) ? null : EcoSpace.ExternalIds.ObjectForId(id);
            var name = PlugPointForMVCAutoFormCreation(view, obj);
            var vm = GetOnlineVMClass(name, id);
            return View("~/Views/Shared/GenericView.cshtml", vm);
        }

        /// <summary>
        /// Runs what a generic view posts for one object of a viewmodel: the edited column values are
        /// assigned, then the named action's EAL runs, and the space is saved.
        /// </summary>
        [HttpPost]
        public virtual ActionResult ViewModelAction(string viewModelName, string path, string objectId, string actionName, string returnUrl)
        {
            var rt = ViewModelDefinitionsInApplication.ViewModelFromName(viewModelName, EcoSpace) ?? throw new Exception("No viewmodel named " + viewModelName);
            ViewModelClassDefinition cls = rt.Definition;
            foreach (var part in (path ?? "").Split('/').Skip(1))
                cls = cls.Nested.FirstOrDefault(n => n.Name == part) ?? throw new Exception("No nested list " + part);
            var self = string.IsNullOrEmpty(objectId) ? null : EcoSpace.ExternalIds.ObjectForId(objectId) ?? throw new Exception("No object " + objectId);
            foreach (var col in cls.Columns.Where(c => c.Editable))
            {
                object value;
                var file = Request.HasFormContentType ? Request.Form.Files["col:" + col.Name] : null;
                if (file != null)
                {
                    using var ms = new MemoryStream();
                    file.CopyTo(ms);
                    value = ms.ToArray();
                }
                else if (Request.HasFormContentType && Request.Form.TryGetValue("col:" + col.Name, out var text))
                    value = text.ToString() == "" ? null : text.ToString();
                else continue;
                EcoSpace.ActionLanguage.Evaluate(self, col.Ocl + " := vNewValue", EcoSpace.VariableFactory.CreateVariableList("vNewValue", value));
            }
            var action = cls.Actions.FirstOrDefault(a => a.Name == actionName);
            if (action != null)
                EcoSpace.ActionLanguage.Evaluate(self, action.Eal, EcoSpace.VariableFactory.CreateVariableList());
            EcoSpace.UpdateDatabase();
            return Redirect(string.IsNullOrEmpty(returnUrl) || !returnUrl.StartsWith("/") ? "/" : returnUrl);
        }
    }
}
