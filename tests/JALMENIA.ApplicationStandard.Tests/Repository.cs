using System;
using System.IO;

namespace JALMENIA.ApplicationStandard.Tests
{
    /// <summary>
    /// Paths in the repository and in the build output of its stand-ins.
    /// </summary>
    public static class Repository
    {
        private static readonly string output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');

        public static string File(string path)
        {
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(output, "../../../../..", path));
        }

        /// <summary>A stand-in's build output, built in the configuration of the tests.</summary>
        public static string Built(string project, string framework, string file)
        {
            return File("stubs/" + project + "/bin/" + System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(output)) + "/" + framework + "/" + file);
        }
    }
}
