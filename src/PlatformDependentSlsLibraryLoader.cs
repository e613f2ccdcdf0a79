/*
 * Loads a processor-specific build of the SLS log reader library on demand. When the runtime fails
 * to resolve an assembly whose name contains that library name, the handler looks beside the
 * executing assembly for a file whose name ends with the process's PROCESSOR_ARCHITECTURE value.
 * If that file is absent, it returns null.
 */
using System;
using System.IO;
using System.Reflection;

namespace Quest.DatabaseReader.SqlServer.PL
{
    static class PlatformDependentSlsLibraryLoader
    {
        static PlatformDependentSlsLibraryLoader()
        {
            AppDomain.CurrentDomain.AssemblyResolve += SlsResolveEventHandler;
        }

        private static Assembly SlsResolveEventHandler(object sender, ResolveEventArgs args)
        {
            Console.WriteLine("Resolving {0}...", args.Name);

            if (args.Name.Contains("LogReader.SqlServer.SLS"))
            {
                string path = Assembly.GetExecutingAssembly().Location;

                System.IO.FileInfo fi = new System.IO.FileInfo(path);

                path = Path.Combine(fi.Directory.FullName, string.Format("Quest.LogReader.SqlServer.SLS_{0}.dll", Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Process)));
                Console.WriteLine(path);

                if (File.Exists(path))
                {
                    return Assembly.LoadFile(path);
                }
            }
            return null;
        }
        /// <summary>
        /// Calling it runs the static constructor, so it must come before the first use of that
        /// library.
        /// </summary>
        public static void Init()
        {
            //Empty method to trigger static constructor
        }
    }
}
