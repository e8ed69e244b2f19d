/*
 * Entry point that turns the command-line arguments into one command object, runs it, and maps the
 * outcome to a process exit code. ParseArguments enables verbose logging first, then accepts
 * exactly one command plus optional --version and --user options and builds the matching
 * RabbitMQConfigCommand. Main prints usage when parsing throws. The exit code is 0 on success, the
 * carried code when an ExitCodeException escapes, and 1 for any other exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using NationalInstruments.RabbitMQConfig.Commands;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig
{
    internal static class RabbitMQConfigProgram
    {
        /// <summary>
        /// None means no command argument was seen; ParseArguments rejects it.
        /// </summary>
        private enum Command
        {
            None = 0,
            ConfigureAdmin,
            UnconfigureAdmin,
            RemoveUser,
            VerifyCertificate,
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: rabbitmqconfig.exe [command] <options>");
            Console.WriteLine("Commands:");
            Console.WriteLine("\tconfigureAdmin | --configure-admin");
            Console.WriteLine("\tunconfigureAdmin | --unconfigure-admin");
            Console.WriteLine("\tremoveUser | --remove-user");
            Console.WriteLine("\tverifyCertificate | --verify-certificate");
            Console.WriteLine("Options:");
            Console.WriteLine("\t-v | --verbose");
            Console.WriteLine("\t--version=<version>");
            Console.WriteLine("\t--user=<userName>");
        }

        /// <summary>
        /// Any exception from parsing, including ExitCodeException for bad arguments, prints usage
        /// and is rethrown to the outer handlers; failures inside Run do not print usage.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification =
            "This is the top-level exception handler. Any exceptions caught here are unhandled.")]
        public static int Main(string[] args)
        {
            try
            {
                RabbitMQConfigCommand command;
                try
                {
                    command = ParseArguments(args);
                }
                catch (Exception)
                {
                    PrintUsage();
                    throw;
                }

                command.Run();
                return 0;
            }
            catch (ExitCodeException e)
            {
                // Returns the code carried by the exception without logging it again here.
                return (int)e.ExitCode;
            }
            catch (Exception e)
            {
                // Any other exception is logged and maps to exit code 1.
                Logger.LogException("Exception in main function.", e);
                return 1;
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification =
            "This function has plenty of clean, simple cases.")]
        private static RabbitMQConfigCommand ParseArguments(string[] args)
        {
            // Each command has a camelCase and a dashed spelling. Lookup uses the default
            // case-sensitive comparer, so "ConfigureAdmin" is an unknown argument.
            var requestedCommands = new Dictionary<string, Command>
            {
                {"configureAdmin", Command.ConfigureAdmin},
                {"--configure-admin", Command.ConfigureAdmin},
                {"unconfigureAdmin", Command.UnconfigureAdmin},
                {"--unconfigure-admin", Command.UnconfigureAdmin},
                {"removeUser", Command.RemoveUser},
                {"--remove-user", Command.RemoveUser},
                {"verifyCertificate", Command.VerifyCertificate},
                {"--verify-certificate", Command.VerifyCertificate},
            };

            var requestedCommand = Command.None;
            string requestedUserName = null;
            int? requestedVersion = null;

            // Checked before the loop so the verbose messages logged while the other arguments are
            // parsed are shown.
            if (args.Contains("-v") || args.Contains("--verbose"))
            {
                Logger.Configure(true);
            }

            foreach (var arg in args)
            {
                if (arg.Equals("-v", StringComparison.Ordinal) || arg.Equals("--verbose", StringComparison.Ordinal))
                {
                    continue;
                }

                // Repeating --version is allowed and the last value wins; the range check happens
                // later, in the command constructor.
                if (arg.StartsWith("--version=", StringComparison.Ordinal))
                {
                    int version;
                    if (!int.TryParse(arg.Substring("--version=".Length), out version))
                    {
                        throw new ExitCodeException(
                            Logger.LogError($"Failed to parse version argument '{arg}'.",
                                ExitCode.InvalidVersionSpecified));
                    }

                    Logger.LogVerbose("Selecting version {0}...", version);
                    requestedVersion = version;
                    continue;
                }

                if (arg.StartsWith("--user=", StringComparison.Ordinal))
                {
                    Logger.LogVerbose("Checking requested userName to remove...");
                    // A second --user fails even when it names the same user.
                    if (!string.IsNullOrEmpty(requestedUserName))
                    {
                        throw new ExitCodeException(Logger.LogError("No more than one userName argument may be specified.",
                            ExitCode.InvalidUserNameSpecified));
                    }

                    requestedUserName = arg.Substring("--user=".Length);
                    if (string.IsNullOrWhiteSpace(requestedUserName))
                    {
                        throw new ExitCodeException(Logger.LogError($"The userName argument '{arg}' is invalid.",
                            ExitCode.InvalidUserNameSpecified));
                    }

                    continue;
                }

                Command foundRequestedCommand;
                // A second command fails, even another spelling of the same one.
                if (requestedCommands.TryGetValue(arg, out foundRequestedCommand))
                {
                    if (requestedCommand != Command.None)
                    {
                        throw new ExitCodeException(Logger.LogError("No more than one command may be specified.",
                            ExitCode.InvalidCommandSpecified));
                    }

                    requestedCommand = foundRequestedCommand;
                    continue;
                }

                // Any other argument, including unlisted options such as --help, ends parsing with
                // InvalidCommandSpecified.
                throw new ExitCodeException(Logger.LogError($"Unknown command specified: {arg}",
                    ExitCode.InvalidCommandSpecified));
            }

            // Example: "--remove-user --user=operator -v" yields RemoveUserCommand(null,
            // "operator"), whose constructor defaults the version to 3. A --user given with any
            // other command is accepted and ignored.
            switch (requestedCommand)
            {
                case Command.ConfigureAdmin:
                    return new ConfigureAdminCommand(requestedVersion);

                case Command.UnconfigureAdmin:
                    return new UnconfigureAdminCommand(requestedVersion);

                case Command.RemoveUser:
                    // This can only be blank when no --user was given, since blank values are
                    // already rejected in the loop.
                    if (string.IsNullOrWhiteSpace(requestedUserName))
                    {
                        throw new ExitCodeException(Logger.LogError("A user name must be specified for removal: --user=<userName>",
                            ExitCode.InvalidUserNameSpecified));
                    }

                    return new RemoveUserCommand(requestedVersion, requestedUserName);

                case Command.VerifyCertificate:
                    return new VerifyCertificateCommand(requestedVersion);

                default:
                    throw new ExitCodeException(Logger.LogError("No command was specified.", ExitCode.InvalidCommandSpecified));
            }
        }
    }
}
