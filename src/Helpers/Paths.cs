/*
 * Resolves and holds every file-system path needed to configure the bundled RabbitMQ and Erlang
 * install. The constructor reads two install directories from the 64-bit HKLM registry view. It
 * then finds versioned subdirectories under <shared>\Skyline\RabbitMQ by wildcard and builds the
 * data, batch and config file paths from these roots. Any required lookup that fails is logged and
 * turned into an ExitCodeException carrying a specific exit code, so a constructed instance always
 * has its non-Erlang paths set. The Erlang paths are optional and stay null when no erl-*
 * directory exists.
 */
namespace NationalInstruments.RabbitMQConfig.Helpers
{
    using System;
    using System.IO;
    using System.Linq;

    internal sealed class Paths
    {
        private const string ConfFileName = "systemlink";
        private const string ConfigBatFile = "rabbitmqconfig.bat";
        private const string EnvBatFile = "env.bat";
        private const string ErlPattern = "erl-*";
        private const string ErtsPattern = "erts-*";
        private const string RabbitMQProduct = "RabbitMQ";
        private const string RabbitMQServerPattern = "rabbitmq_server-*";
        private const string SkylineProduct = "Skyline";

        public Paths()
        {
            string sharedDir;
            // Both registry lookups must succeed before anything else, because every later path is
            // built from one of these two roots.
            if (!TryGetNiSharedDir(out sharedDir))
            {
                throw new ExitCodeException(
                    Logger.LogError("Could not get the NI Shared Directory.", ExitCode.GetNISharedDirFailed));
            }

            string commonAppDataDir;
            if (!TryGetNiCommonAppDataDir(out commonAppDataDir))
            {
                throw new ExitCodeException(Logger.LogError("Could not get the NI Common Application Data Directory.", ExitCode.GetNICommonAppDataDirFailed));
            }

            // The sandboxed install root holds the rabbitmq_server-*, erl-* and erts-* version
            // folders searched below.
            string sandboxedInstallDir = Path.Combine(sharedDir, SkylineProduct, RabbitMQProduct);

            string rabbitBinPath;
            // This runs before the Erlang lookup and catches a missing sandboxed directory, so the
            // later unguarded enumeration in TryGetErlangHome only runs once this directory is
            // known to exist.
            if (!TryGetRabbitVersionBinPath(sandboxedInstallDir, out rabbitBinPath))
            {
                throw new ExitCodeException(Logger.LogError("Could not get the RabbitMQ binary path.", ExitCode.GetRabbitMQInstallPathFailed));
            }

            NISharedDir = sharedDir;
            RabbitBinPath = rabbitBinPath;
            SkylineDataDir = Path.Combine(commonAppDataDir, SkylineProduct);

            string erlangHome;
            // A missing erl-* folder is not fatal and leaves ErlangHome and ErtsBinPath null.
            // TryFindVersionedSubdirectory still logs an error for it. Once erl-* is found, a
            // missing erts-* folder inside it does throw.
            if (TryGetErlangHome(sandboxedInstallDir, out erlangHome))
            {
                string ertsBinPath;
                if (!TryGetErtsBinPath(erlangHome, out ertsBinPath))
                {
                    throw new ExitCodeException(Logger.LogError("Could not get the Erlang erts bin path.", ExitCode.GetErtsBinFailed));
                }

                ErlangHome = erlangHome;
                ErtsBinPath = ertsBinPath;
            }

            // The batch file sits in the shared Skyline directory, while the base, env.bat and
            // config file live under the common application data Skyline\RabbitMQ folder.
            RabbitConfigBatPath = Path.Combine(sharedDir, SkylineProduct, ConfigBatFile);
            RabbitMQBase = Path.Combine(SkylineDataDir, RabbitMQProduct);
            RabbitEnvBat = Path.Combine(RabbitMQBase, EnvBatFile);
            RabbitConfigFile = Path.Combine(RabbitMQBase, ConfFileName);
        }

        /// <summary>
        /// These two are the only properties that can be null after construction; callers must
        /// check them before use.
        /// </summary>
        public string ErlangHome { get; } = null;
        public string ErtsBinPath { get; } = null;
        public string NISharedDir { get; }
        public string SkylineDataDir { get; }
        public string RabbitBinPath { get; }
        public string RabbitConfigBatPath { get; }
        public string RabbitConfigFile { get; }
        public string RabbitEnvBat { get; }
        public string RabbitMQBase { get; }

        /// <summary>
        /// The given Windows folder, or %SystemRoot% where the runtime leaves it empty, as Mono does.
        /// </summary>
        public static string WindowsFolder(string folder) => string.IsNullOrEmpty(folder) ? Environment.GetEnvironmentVariable("SystemRoot") : folder;

        /// <summary>
        /// Returns false with a null value when the key is missing, the value is missing or any
        /// exception is thrown. Errors are logged only when logErrors is set.
        /// </summary>
        private static bool TryGetKeyValue(string keyName, string valueName, bool logErrors, out string keyValue)
        {
            Logger.LogVerbose("  Getting registry value for key {0}, name {1}...", keyName, valueName);

            try
            {
                // The 64-bit view is requested explicitly so that a 32-bit process reads the same
                // keys as a 64-bit one rather than the redirected Wow6432Node ones.
                using (Microsoft.Win32.RegistryKey localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64))
                {

                    if (localKey == null)
                    {
                        keyValue = null;
                        return false;
                    }

                    using (Microsoft.Win32.RegistryKey registryKey = localKey.OpenSubKey(keyName))
                    {
                        if (registryKey == null)
                        {
                            if (logErrors)
                            {
                                Logger.LogError("Could not open HKLM subkey:\n\n" + keyName);
                            }

                            keyValue = null;
                            return false;
                        }

                        var result = registryKey.GetValue(valueName);

                        if (result == null)
                        {
                            if (logErrors)
                            {
                                Logger.LogError("Could not find value in HKLM subkey:\n\n" + keyName + "\n\nValue Key:\n\n" + valueName);
                            }

                            keyValue = null;
                            return false;
                        }

                        // Non-string registry data is converted with ToString, so a DWORD value
                        // comes back as its decimal text.
                        keyValue = result.ToString();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (logErrors)
                {
                    Logger.LogException("Exception when trying to get registry value for HKLM subkey:\n\n" +
                        keyName + "\n\nValue Key:\n\n" + valueName, ex);
                }

                keyValue = null;
                return false;
            }
        }

        private static bool TryGetErlangHome(string sandboxedInstallDir, out string erlangHome)
        {
            Logger.LogVerbose("Getting Erlang home...");

            string versionString;
            // Enumeration is not wrapped in a try here, so a missing or inaccessible directory
            // throws to the caller.
            if (!TryFindVersionedSubdirectory(sandboxedInstallDir, ErlPattern, out erlangHome, out versionString))
            {
                return false;
            }

            Logger.LogVerbose("  Erlang version {0} detected.", versionString);
            return true;
        }

        private static bool TryGetErtsBinPath(string erlangHome, out string ertsBinPath)
        {
            string ertsHome;
            string versionString;
            if (!TryFindVersionedSubdirectory(erlangHome, ErtsPattern, out ertsHome, out versionString))
            {
                ertsBinPath = null;
                return false;
            }

            // The erts executables are expected in a bin folder directly under the versioned
            // erts-* directory.
            ertsBinPath = Path.Combine(ertsHome, "bin");
            Logger.LogVerbose("  Erlang erts version {0} detected.", versionString);
            return true;
        }

        private static bool TryGetNiSharedDir(out string niSharedDir)
        {
            Logger.LogVerbose("Getting NI Shared Path...");
            niSharedDir = null;

            try
            {
                // The catch is a second guard, since TryGetKeyValue already returns false on its
                // own exceptions.
                return TryGetKeyValue(@"SOFTWARE\National Instruments\Common\Installer", "NISHAREDDIR64", true, out niSharedDir);
            }
            catch (Exception ex)
            {
                Logger.LogException("Exception when trying to get NI Shared binary path.", ex);
                return false;
            }
        }

        private static bool TryGetNiCommonAppDataDir(out string niCommonAppDataDir)
        {
            Logger.LogVerbose("Getting NI Common Application Data Path...");
            niCommonAppDataDir = null;

            try
            {
                return TryGetKeyValue(@"SOFTWARE\National Instruments\Common\Installer", "NIPUBAPPDATADIR", true, out niCommonAppDataDir);
            }
            catch (Exception ex)
            {
                Logger.LogException("Exception when trying to get NI Common Application Data path.", ex);
                return false;
            }
        }

        private static bool TryGetRabbitVersionBinPath(string sandboxedInstallDir, out string rabbitBinPath)
        {
            Logger.LogVerbose("Getting RabbitMQ bin path...");

            rabbitBinPath = null;
            try
            {
                string rabbitHome;
                string versionString;
                if (!TryFindVersionedSubdirectory(sandboxedInstallDir, RabbitMQServerPattern, out rabbitHome, out versionString))
                {
                    return false;
                }

                // RabbitMQ's server scripts are expected in sbin rather than bin.
                rabbitBinPath = Path.Combine(rabbitHome, "sbin");
                Logger.LogVerbose("  RabbitMQ version {0} detected.", versionString);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException("Exception when trying to get the RabbitMQ binary path.", ex);
                return false;
            }
        }

        /// <summary>
        /// Takes the last directory the enumeration yields that matches the wildcard. When several
        /// versions are installed, which one wins depends on the order the file system returns
        /// them.
        /// </summary>
        private static bool TryFindVersionedSubdirectory(string path, string searchString, out string versionedDir, out string versionString)
        {
            versionedDir = Directory.EnumerateDirectories(path, searchString, SearchOption.TopDirectoryOnly).LastOrDefault();
            if (versionedDir == null)
            {
                // Logged as an error even for the optional Erlang lookup.
                Logger.LogError("Could not find any '" + searchString + "' subdirectories under '" + path + "'");
                versionString = null;
                return false;
            }

            // For a searchString of 'myform-*' this returns 'myform-1.2.3'.
            string subdirectoryName = Path.GetFileName(versionedDir);

            // Chop off text before version number.
            versionString = subdirectoryName.Substring(searchString.Length - 1);
            // The slice starts at the pattern length minus the trailing '*', e.g. for "erl-*"
            // (length 5) it starts at index 4, so "erl-23.1" gives "23.1".
            return true;
        }
    }
}
