// Stand-in for Windows' InstallUtil.exe, which Mono's cannot replace for this library.
// InstallUtil.exe [/u] /Key=Value ... <assembly>: creates each public Installer type marked
// RunInstaller(true), hands it the /Key=Value parameters as they are and calls OnAfterInstall,
// or OnAfterUninstall with /u, as the framework's Installer.Install and Uninstall do.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Win32;

namespace InstallUtil
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // What every Windows has and Mono lacks: the Run key, and a WScript.Shell for COM.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Close();
            new Harmony("InstallUtil").Patch(typeof(Type).GetMethod("GetTypeFromProgID", new[] { typeof(string) }),
                new HarmonyMethod(typeof(Program), nameof(GetTypeFromProgID)));

            var context = new InstallContext();
            bool uninstall = false;
            string assemblyPath = null;
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                if (arg.Equals("/u", StringComparison.OrdinalIgnoreCase))
                    uninstall = true;
                else if (arg.StartsWith("/") && equals > 1)
                    context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
                else
                    assemblyPath = arg;
            }
            if (assemblyPath == null)
            {
                Console.Error.WriteLine("usage: InstallUtil.exe [/u] /Key=Value ... <assembly>");
                return 2;
            }

            string job = uninstall ? "OnAfterUninstall" : "OnAfterInstall";
            var installers = Assembly.LoadFrom(assemblyPath).GetExportedTypes().Where(t => !t.IsAbstract
                && typeof(Installer).IsAssignableFrom(t)
                && t.GetCustomAttributes<RunInstallerAttribute>().Any(a => a.RunInstaller));
            try
            {
                foreach (Type type in installers)
                {
                    var installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = context;
                    typeof(Installer).GetMethod(job, BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(installer, new object[] { new Hashtable() });
                    Console.WriteLine(type.FullName + ": " + job + " done.");
                }
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
                return 1;
            }
            return 0;
        }

        // Harmony prefix on Type.GetTypeFromProgID(string): answers for WScript.Shell alone.
        public static bool GetTypeFromProgID(string __0, ref Type __result)
        {
            if (!string.Equals(__0, "WScript.Shell", StringComparison.OrdinalIgnoreCase))
                return true;
            __result = typeof(WScriptShell);
            return false;
        }
    }
}
