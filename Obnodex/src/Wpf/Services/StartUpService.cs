/*
 * Prepares Obnodex startup through a shared object. CreateViewModelToViewBindings scans loaded
 * assemblies whose full name contains "Obnodex" and pairs each type ending in View with the type
 * of the same stem ending in ViewModel. It then registers each pair with DataTemplateManager.
 * LoadReferencedAssembly makes sure each requested assembly name is loaded, loading missing ones
 * from DLLs in the application base directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using Obnodex.Curve;
using Obnodex.Results;
using Obnodex.Panel;
using Obnodex.RunInfo;

namespace Obnodex.Wpf.Services
{
    public class StartUpService
    {
        private static readonly StartUpService _instance = new StartUpService();

        public static StartUpService Instance
        {
            get
            {
                if (_instance != null)
                    return _instance;
                else
                    return new StartUpService();
            }
        }
        private StartUpService()
        {
        }
        public void CreateViewModelToViewBindings()
        {
            IEnumerable<Assembly> assembelyNames = AppDomain.CurrentDomain.GetAssemblies().Where(a => (a.FullName.Contains("Obnodex")));
            List<Type> views = new List<Type>();
            List<Type> viewModels = new List<Type>();
            foreach (var assemblyName in assembelyNames)
            {
                var types = assemblyName.GetTypes();
                // A ViewModel's name ends in "Model", not "View", so the two lists do not overlap.
                views.AddRange(types.Where(aT => aT.FullName.EndsWith("View", StringComparison.Ordinal)).ToList());
                viewModels.AddRange(types.Where(aT => aT.FullName.EndsWith("ViewModel", StringComparison.Ordinal)).ToList());
            }

            ResourceDictionary dict = new ResourceDictionary();
            foreach (var view in views)
            {
                var viewFullName = view.Name;
                // The stem is the name up to its first "View", e.g. "CurveView" gives "Curve" and
                // the lookup wants "CurveViewModel". Matching uses the short Name, so namespaces
                // are ignored and the first match wins.
                string className = viewFullName.Remove(viewFullName.IndexOf("View"));
                var mapFromType = viewModels.FirstOrDefault(avm => avm.Name == className + "ViewModel");
                // Views with no matching view model are skipped without error.
                if (mapFromType != default(Type))
                {
                    DataTemplateManager.Instance.RegisterDataTemplate(mapFromType, view);
                }
            }
        }

        public void LoadReferencedAssembly(List<string> assembliesToLoad)
        {
            // Starts from the requested assemblies already in the AppDomain, matched by simple
            // name, so their files are not loaded a second time.
            List<Assembly> dataAssembliesNames = AppDomain.CurrentDomain.GetAssemblies().Where(assembly =>
            assembliesToLoad.Any(a => assembly.GetName().Name == a)).ToList();
            var loadedPaths = dataAssembliesNames.Select(a => a.Location).ToArray();
            var compareConfig = StringComparison.InvariantCultureIgnoreCase;
            System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")
            .Where(f =>
            {
                var lastIndexOf = f.LastIndexOf(@"\", compareConfig);
                int dllIndex = f.LastIndexOf(".dll", compareConfig);
                if (-1 == lastIndexOf || -1 == dllIndex)
                    return false;
                // Takes the file name between the last backslash and ".dll" and compares it
                // exactly, case-sensitively, with the requested names. For example,
                // "...\Obnodex.Panel.dll" gives "Obnodex.Panel".
                return assembliesToLoad.Any(aName => aName == f.Substring(lastIndexOf + 1, dllIndex - lastIndexOf - 1));
            })
            .Where(r => !loadedPaths.Contains(r, System.StringComparer.InvariantCultureIgnoreCase)).ToList()
            .ForEach(path =>
            {
                // Files whose path matches an already-loaded assembly's location, ignoring case,
                // were filtered out, so only new files are loaded here and added to the list.
                dataAssembliesNames.Add(AppDomain.CurrentDomain.Load(AssemblyName.GetAssemblyName(path)));
            });

            // Every requested name must end up with one assembly; e.g. three names with one DLL
            // absent leaves two and throws.
            if (dataAssembliesNames.Count() != assembliesToLoad.Count())
            {
                throw new Exception("Not all assemblies were loaded into the  project!");
            }
        }
    }
}
