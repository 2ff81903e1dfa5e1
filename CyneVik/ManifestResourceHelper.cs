/*
 * Finds an embedded resource in an assembly by the first manifest resource name that passes a
 * caller-supplied filter, then either returns its stream or hands it to a callback that runs
 * before the stream is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CyneVik
{
    public class ManifestResourceHelper
    {

        public static Stream GetResource(Assembly assembly, Func<string, bool> filterFunc)
        {
            var names = assembly.GetManifestResourceNames();
            if (names == null || names.Length == 0)
            {
                return null;
            }
            // FirstOrDefault gives null when no name passes, and the blank check turns that into a
            // null result. The caller owns the returned stream and must dispose it.
            var fileName = names.FirstOrDefault(w => filterFunc(w));
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }
            return assembly.GetManifestResourceStream(fileName);
        }

        public static void GetResource(Assembly assembly, Func<string, bool> filterFunc, Action<string, Stream> actionStream)
        {
            var names = assembly.GetManifestResourceNames();
            if (names == null || names.Length == 0)
            {
                return;
            }
            var fileName = names.FirstOrDefault(w => filterFunc(w));
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }
            // The stream is disposed as soon as the callback returns, so the callback must finish
            // reading and must not keep the stream.
            using (var doc = assembly.GetManifestResourceStream(fileName))
            {
                actionStream?.Invoke(fileName, doc);
            }
        }

        public static ManifestResourceInfo GetInfo(Assembly assembly, string name)
        {
            return assembly.GetManifestResourceInfo(name);
        }
    }
}
