using System;
using System.IO;

namespace CosmicRecompi.Tests
{
    static class Temp
    {
        /// <summary>
        /// A new, empty folder of the test's own.
        /// </summary>
        internal static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cosmic-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
