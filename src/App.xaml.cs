/*
 * Resolves assemblies the runtime cannot find by loading DLLs embedded as resources of the
 * executing assembly. The constructor hooks the resolver into the app domain, and each loaded
 * assembly is cached under its resource name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Windows;

namespace EvdeVo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private readonly Dictionary<String, Assembly> _embeddedAssemblies = new Dictionary<String, Assembly>();

        public App()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(EmbeddedAssemblyResolver);
        }

        private Assembly EmbeddedAssemblyResolver(object sender, ResolveEventArgs args)
        {
            // Keeps the simple name before the first comma, or otherwise drops ".dll", so "DotRas,
            // Version=..." becomes "DotRas".
            String name = args.Name.Contains(',') ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", "");
            name = name.Replace(".", "_");

            // Satellite requests such as "X.resources" are not served from here.
            if (name.EndsWith("_resources")) return null;

            if (name.ToLower().Contains("presentationframework")) return null;

            String resourceName = "EvdeVo.Resources." + name + ".dll";

            // Each embedded assembly is loaded once, so that every request gets the same types.
            if (_embeddedAssemblies.ContainsKey(resourceName)) return _embeddedAssemblies[resourceName];

            using (Stream fs = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // With no matching resource, returning null leaves the load failure to the
                // runtime.
                if (fs == null) return null;

                byte[] buffer = new byte[(int)fs.Length];
                fs.Read(buffer, 0, (int)fs.Length);
                return _embeddedAssemblies[resourceName] = Assembly.Load(buffer);
            }
        }
    }
}
