/*
 * Best-effort deletion helpers that log and ignore I/O failures. Other exceptions, such as
 * UnauthorizedAccessException, still propagate.
 */
namespace NationalInstruments.RabbitMQConfig.Helpers
{
    using System.IO;

    internal static class Utility
    {
        public static void TryDeleteDirectory(string path, bool recursive = false)
        {
            try
            {
                // Without recursive, a non-empty directory raises an IOException, which is
                // swallowed here. A missing directory raises DirectoryNotFoundException, an
                // IOException subtype, so it is ignored too.
                Directory.Delete(path, recursive);
                Logger.LogVerbose("  Deleted {0}", path);
            }
            catch (IOException)
            {
                Logger.LogVerbose("  Ignoring error deleting {0}", path);
            }
        }

        public static void TryDeleteFile(string path)
        {
            try
            {
                // File.Delete does not throw for a missing file, so that case still logs
                // "Deleted".
                File.Delete(path);
                Logger.LogVerbose("  Deleted {0}", path);
            }
            catch (IOException)
            {
                Logger.LogVerbose("  Ignoring error deleting {0}", path);
            }
        }
    }
}
