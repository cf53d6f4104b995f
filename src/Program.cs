/*
 * Prepares the embedded SQLite libraries and then runs the merge. It deletes the old
 * SQLite.Interop.dll, extracts or loads both resources, and registers a resolve handler that
 * serves managed assemblies from EmbeddedAssembly before MergeDatabases needs them.
 */
using System;
using System.Reflection;

namespace SQLite_MergeTool
{
    class Program
    {
        /// <summary>
        /// Returns null for names that were not loaded, leaving resolution to fail as usual.
        /// </summary>
        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            return EmbeddedAssembly.Get(args.Name);
        }

        static void Main(string[] args)
        {
            // Remove SQLite.Interop.dll
            EmbeddedAssembly.Remove("SQLite.Interop.dll");

            // Extract EmbeddedAssembly entry to file
            EmbeddedAssembly.Load("SQLite_MergeTool.SQLite.Interop.dll", "SQLite.Interop.dll");
            EmbeddedAssembly.Load("SQLite_MergeTool.System.Data.SQLite.dll", "System.Data.SQLite.dll");

            // Resolve embedded assemblies
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            MergeTool.MergeDatabases();
        }
    }
}
