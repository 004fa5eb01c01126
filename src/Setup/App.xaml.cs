/*
 * Answers failed assembly lookups with byte arrays stored in the project resources. The
 * constructor hooks the handler into the current domain, so every later failed lookup passes
 * through it.
 */
using System;
using System.Linq;
using System.Resources;
using System.Reflection;
using System.Windows;
using Setup.Properties;

namespace Setup
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        public App()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string assemblyName = args.Name.Contains(",") ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", "");

            assemblyName = assemblyName.Replace(".", "_");

            if (assemblyName.EndsWith("_resources"))
            {
                return null;
            }

            var rm = new ResourceManager(GetType().Namespace + ".Properties.Resources", Assembly.GetExecutingAssembly());
            // An assembly that is not embedded is left to the default lookup.
            var assembly = (byte[])rm.GetObject(assemblyName);
            return assembly == null ? null : Assembly.Load(assembly);

        }
    }
}
