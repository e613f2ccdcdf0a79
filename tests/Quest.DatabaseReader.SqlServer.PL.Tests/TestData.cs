/*
 * Finds the shared test data folder once, when the class is first used, by walking up from the
 * test binaries.
 */
using System;
using System.IO;

namespace Quest.DatabaseReader.SqlServer.PL.Tests
{
    /// <summary>
    /// Paths of the real SQL Server files in ../shared/testdata beside the repository.
    /// </summary>
    internal static class TestData
    {
        private static readonly string s_folder = find();

        public static string Path(string fileName)
        {
            return System.IO.Path.Combine(s_folder, fileName);
        }

        private static string find()
        {
            // The first ancestor that has a src folder and a sibling shared/testdata wins. If none
            // does, the static initializer fails and every use throws TypeInitializationException.
            for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = System.IO.Path.Combine(dir.FullName, "..", "shared", "testdata");
                if (Directory.Exists(candidate) && Directory.Exists(System.IO.Path.Combine(dir.FullName, "src")))
                    return candidate;
            }
            throw new DirectoryNotFoundException("../shared/testdata not found beside the repository");
        }
    }
}
