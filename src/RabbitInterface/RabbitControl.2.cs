using System.Linq;
using NationalInstruments.RabbitMQConfig.Helpers;
using System;
using System.IO;
using System.Threading;

namespace NationalInstruments.RabbitMQConfig.RabbitInterface
{
    /// <summary>
    /// Runs rabbitmqctl.bat through rabbitmq-env.bat so that it gets the factory's environment.
    /// </summary>
    internal sealed class RabbitControl
    {
        private const string BatName = "rabbitmqctl.bat";

        private readonly CommandLineUtility _rabbitConfigBat;
        private readonly string _rabbitCtlBatPath;

        private const int MaxAwaitRetries = 5;

        public RabbitControl(RabbitEnvironment environment, RabbitBatchScriptFactory factory)
        {
            _rabbitConfigBat = factory.CreateCommandLineUtility();
            _rabbitCtlBatPath = Path.Combine(environment.Paths.RabbitBinPath, BatName);
        }

        /// <summary>
        /// Blocks until the RabbitMQ node has started.
        /// Node must be up and not stopped. Otherwise, this method needs to be wrapped in a
        /// task to avoid blocking the calling thread.
        /// Note: RabbitMQ appears to return Exit Code 69 when the node fails to start (initialization in progress),
        /// despite it not being stated in the documentation.
        /// </summary>
        public void WaitForRabbitMQToStart()
        {
            Logger.LogVerbose("Waiting for RabbitMQ to start...");
            // On the early attempts, 69 is tolerated so that the loop can retry instead of
            // throwing.
            var awaitChecker = CommandLineUtility.FilterExitCodes(ExitCode.RabbitMQServiceWaitFailed, 0 /*SUCCESS*/, 69 /*INITIALIZATION_IN_PROGRESS*/);
            for (int numRetries = 0; numRetries < MaxAwaitRetries; numRetries++)
            {
                var awaitCommand = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "await_startup");
                var result = _rabbitConfigBat.CallExe(awaitCommand, ExitCode.RabbitMQServiceWaitFailed, awaitChecker);
                if (result.ExitCode == 0 /*SUCCESS*/)
                {
                    break;
                }

                // With MaxAwaitRetries = 5, this narrows the checker when numRetries is 3. The
                // fifth attempt (numRetries 4) then throws on 69 instead of returning silently.
                if (numRetries + 2 == MaxAwaitRetries)
                {
                    awaitChecker = CommandLineUtility.FilterExitCodes(ExitCode.RabbitMQServiceWaitFailed, 0 /*SUCCESS*/);
                }

                // Any exit code other than 0 or 69 has already thrown inside CallExe, so only 69
                // reaches this wait.
                Thread.Sleep(TimeSpan.FromSeconds(1));
                Logger.LogVerbose("  await_startup returned error, trying again ({0} remaining)...", (MaxAwaitRetries - numRetries - 1));
            }
        }

        public bool CheckForDefaultVirtualHost()
        {
            Logger.LogVerbose("Checking for default virtual host...");
            var virtualHostsCommand = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "list_vhosts");
            var result = _rabbitConfigBat.CallExe(virtualHostsCommand, ExitCode.RabbitMQGetVHostsFailed, ExitCode.RabbitMQGetVHostsUnexpectedExitCode);
            var hosts = ExeOutputToArray(result.Output);
            // Matches only a line that is exactly "/". A line with surrounding spaces would not
            // count.
            return hosts.Contains("/");
        }

        private static string[] ExeOutputToArray(string output)
        {
            // Splitting on both characters with RemoveEmptyEntries turns CRLF output into lines
            // without blank entries.
            string[] lineSplitter = { "\r", "\n" };
            return output.Split(lineSplitter, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The order matters: the application must be stopped before reset, and it must be started
        /// and awaited before the vhost check. The reset clears existing node data, including users
        /// and vhosts.
        /// </summary>
        public void AddDefaultVirtualHost()
        {
            Logger.LogVerbose("Adding default virtual host...");

            Logger.LogVerbose("  Stopping RabbitMQ application...");
            var stopAppCommand = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "stop_app");
            _rabbitConfigBat.CallExe(stopAppCommand, ExitCode.RabbitMQStopAppFailed, ExitCode.RabbitMQStopAppUnexpectedExitCode);

            Logger.LogVerbose("  Resetting RabbitMQ...");
            var resetCommand = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "reset");
            _rabbitConfigBat.CallExe(resetCommand, ExitCode.RabbitMQResetFailed, ExitCode.RabbitMQResetUnexpectedExitCode);

            Logger.LogVerbose("  Starting RabbitMQ application...");
            var startAppCommand = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "start_app");
            _rabbitConfigBat.CallExe(startAppCommand, ExitCode.RabbitMQStartAppFailed, ExitCode.RabbitMQStartAppUnexpectedExitCode);

            // list_vhosts would fail or be incomplete while the application is still booting.
            WaitForRabbitMQToStart();

            if (!CheckForDefaultVirtualHost())
            {
                throw new ExitCodeException(Logger.LogError("Failed to add default vhost.", ExitCode.RabbitMQAddDefaultHostFailed));
            }
        }

        #region User management

        public void AddUser(string user, string password)
        {
            Logger.LogVerbose("Adding '{0}' user...", user);
            // The user name is inserted unquoted, so it must not contain spaces. The password is
            // double-quoted, and any % in it is doubled by WrapBatchCommand.
            var addGuestUserCommand = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, $"add_user {user} \"{password}\"");

            // Exit code 70 indicates that the user already existed.
            _rabbitConfigBat.CallExe(addGuestUserCommand, ExitCode.RabbitMQDeleteUserGuestFailed,
                CommandLineUtility.FilterExitCodes(ExitCode.RabbitMQDeleteUserGuestUnexpectedExitCode, 0 /*SUCCESS*/, 70 /*USER_ALREADY_EXISTS*/));
        }

        /// <summary>
        /// Any nonzero exit code fails with the same ExitCode for both the launch and the result.
        /// </summary>
        public void ChangeUserPassword(string user, string password)
        {
            Logger.LogVerbose("Changing '{0}' user's password...", user);
            var changePasswordCommand = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, $"change_password {user} \"{password}\"");
            _rabbitConfigBat.CallExe(changePasswordCommand, ExitCode.RabbitMQChangePasswordNiFailed,
                ExitCode.RabbitMQChangePasswordNiFailed);
        }

        public void SetUserTags(string user)
        {
            Logger.LogVerbose("Setting user tags for '{0}'...", user);
            var setUserTagsCommand = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, $"set_user_tags {user} administrator");
            _rabbitConfigBat.CallExe(setUserTagsCommand, ExitCode.RabbitMQSetUserTagsNiFailed,
                ExitCode.RabbitMQSetUserTagsNiUnexpectedExitCode);
        }

        public void SetPermissionsForUser(string user)
        {
            Logger.LogVerbose("Setting permissions for '{0}'...", user);
            // The three ".*" patterns grant configure, write and read on every resource of the
            // default vhost.
            var setPermissionsCommand = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, $"set_permissions {user} \".*\" \".*\" \".*\"");
            _rabbitConfigBat.CallExe(setPermissionsCommand, ExitCode.RabbitMQSetPermissionsNiFailed,
                ExitCode.RabbitMQSetPermissionsNiUnexpectedExitCode);
        }

        public void DeleteUser(string user)
        {
            Logger.LogVerbose("Deleting user '{0}'...", user);
            // Deleting a user that does not exist is accepted, so this can be repeated.
            var deleteUserCommand = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, $"delete_user {user}");

            // Exit code 67 indicates that the user doesn't exist.
            _rabbitConfigBat.CallExe(deleteUserCommand, ExitCode.RabbitMQDeleteUserGuestFailed,
                CommandLineUtility.FilterExitCodes(ExitCode.RabbitMQDeleteUserGuestUnexpectedExitCode, 0 /*SUCCESS*/, 67 /*USER_DOESNT_EXIST*/));
        }

        #endregion
    }
}
