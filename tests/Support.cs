using System;
using System.IO;
using System.Linq;
using Xunit;

// Several tests change process-wide settings (REG, the log folder), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Support
    {
        public static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ta-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Points the log at a new folder and returns a reader of everything written there.
        /// </summary>
        public static Func<string> CaptureLog()
        {
            var dir = NewFolder();
            ULib.LOG.InitLogger(dir);
            return () => string.Concat(Directory.GetFiles(dir).Select(File.ReadAllText));
        }
    }
}
