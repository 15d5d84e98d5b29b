/*
 * Sets up process-wide safety nets for the WPF application in its constructor, before any window
 * runs. A resolver looks for assemblies the runtime could not find in a "lib" folder beside the
 * executable. Exception hooks cover the UI dispatcher, the AppDomain and unobserved tasks, and
 * each one logs through the shared Serilog logger. Only the dispatcher hook shows a message box
 * and keeps the application alive.
 */
using Serilog;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace GCHawkFirmwareUpgrader
{
    public partial class App : Application
    {
        public App()
        {
            // Hooked in the constructor so the resolver is already in place the first time a type
            // from a sidecar assembly is touched.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        // Looks for assemblies that could not be resolved in the "lib" folder next to the executable
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string simpleName;
            try
            {
                // A full display name is cut down to its simple name, which becomes the file stem
                // probed in "lib".
                simpleName = new AssemblyName(args.Name).Name;
            }
            catch
            {
                // If the name cannot be parsed, the raw requested name is used as the file stem.
                simpleName = args.Name;
            }

            Log.Information("AssemblyResolve requested: {Name} (requestedBy={Requestor})", args.Name, args.RequestingAssembly?.FullName ?? "<null>");

            try
            {
                string sidecarPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib", simpleName + ".dll");
                if (File.Exists(sidecarPath))
                {
                    Log.Information("AssemblyResolve: loading {Name} from sidecar {Path}", simpleName, sidecarPath);
                    return Assembly.LoadFrom(sidecarPath);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "AssemblyResolve: sidecar probe failed for {Name}", simpleName);
            }

            Log.Warning("AssemblyResolve: unable to locate {Name}", args.Name);
            // Returning null lets the runtime raise its usual load failure for this assembly.
            return null;
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Fatal(e.Exception, "Unhandled dispatcher exception");
            // The file sink writes each event as it comes, so the log holds this one even if the
            // process ends while the box is open.
            MessageBox.Show(e.Exception.ToString(), "Unhandled exception", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the box is closed.
            e.Handled = true;
        }

        private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Fatal(e.ExceptionObject as Exception, "Unhandled AppDomain exception (terminating={IsTerminating})", e.IsTerminating);
            // Flushed here because this event can be followed by process termination, and any
            // buffered events would otherwise be lost.
            Log.CloseAndFlush();
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception, "Unobserved task exception");
            // Marking the exception observed stops it from being escalated any further once it has
            // been logged.
            e.SetObserved();
        }
    }
}
