/*
 * Drives rabbitmqctl.bat to wait for the broker to come up, check for and recreate the default
 * virtual host, and manage a user's password, tags and permissions. Every command is built with
 * WrapBatchCommand and run through the factory's configuration script, which carries the shared
 * broker environment. Each method either returns after an accepted exit code or throws
 * ExitCodeException with a method-specific installer code. AddDefaultVirtualHost chains
 * WaitForRabbitMQToStart and CheckForDefaultVirtualHost, so it depends on both.
 */
using System;
using System.Linq;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig.RabbitInterface
{
    internal sealed class RabbitControl
    {
        public RabbitControl(RabbitEnvironment environment, RabbitBatchScriptFactory factory)
        {
            _rabbitConfigBat = factory.CreateCommandLineUtility();
            _rabbitCtlBatPath = System.IO.Path.Combine(environment.Paths.RabbitBinPath, BatName);
        }

        public void WaitForRabbitMQToStart()
        {
            Logger.LogVerbose("Waiting for RabbitMQ to start...");

            // Exit codes 0 and 69 pass this filter. Any other code throws at once instead of being
            // retried.
            var resultChecker = CommandLineUtility.FilterExitCodes(ExitCode.RabbitMQServiceWaitFailed, 0, 69);
            for (var retry = 0; retry < MaxAwaitRetries; ++retry)
            {
                var cmdLine = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "await_startup");
                var result = _rabbitConfigBat.CallExe(cmdLine, ExitCode.RabbitMQServiceWaitFailed, resultChecker);
                // Only 0 ends the wait; a 69 falls through to the next attempt.
                if (result.ExitCode == 0)
                    return;

                // If the next iteration is the last one, we want to error if we didn't get success.
                if (retry + 2 == MaxAwaitRetries)
                {
                    // With MaxAwaitRetries = 5 this runs after retry 3. The fifth call, at retry
                    // 4, then accepts only 0 and throws on 69, so the loop ends by returning or by
                    // an exception, never by running out.
                    resultChecker = CommandLineUtility.FilterExitCodes(ExitCode.RabbitMQServiceWaitFailed, 0);
                }
                // The pause comes after the filter change and before the next call, so a run that
                // never succeeds spends about four seconds sleeping in total.
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ErrorRetryWaitTimeInSeconds));
                // After the first failure this logs 4 remaining, counting down to 1 before the
                // last call.
                Logger.LogVerbose("  await_startup returned error, trying again ({0} remaining)...", MaxAwaitRetries - retry - 1);
            }
        }

        public bool CheckForDefaultVirtualHost()
        {
            Logger.LogVerbose("Checking for default virtual host...");

            // List the existing vhosts using the rabbit list_vhosts command
            var cmdLine = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "list_vhosts");
            // The factory's utility uses the default check, so any exit code other than 0 throws
            // here. The output is parsed only after success.
            var result = _rabbitConfigBat.CallExe(cmdLine, ExitCode.RabbitMQGetVHostsFailed, ExitCode.RabbitMQGetVHostsUnexpectedExitCode);

            // Save the existence of a default vhost - "/"
            var defaultVhostExists = ExeOutputToArray(result.Output).Contains("/");

            // The check needs one line that equals "/" exactly. A line with extra spaces does not
            // count, and neither does another name containing "/".
            return defaultVhostExists;
        }

        // The exe output is composed of several lines of text with \n and \r as the line breakers
        // You can modify this method to accommodate other types of exe outputs.

        private static string[] ExeOutputToArray(string output)
        {
            var delimiters = new[]
            {
                "\r", // Carriage return
                "\n" // Newline
            };

            // Splitting on \r and \n separately with RemoveEmptyEntries treats a "\r\n" pair as
            // one break and drops blank lines. For example, "Listing vhosts\r\n/\r\n" gives
            // ["Listing vhosts", "/"].
            return output.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
        }

        public void AddDefaultVirtualHost()
        {
            Logger.LogVerbose("Adding default virtual host...");

            Logger.LogVerbose("  Stopping RabbitMQ application...");
            // rabbitmqctl reset requires the application to be stopped, hence stop_app runs first.
            var cmdLine = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "stop_app");
            _rabbitConfigBat
                .CallExe(cmdLine, ExitCode.RabbitMQStopAppFailed, ExitCode.RabbitMQStopAppUnexpectedExitCode);

            // This adds the missing vhost "/"
            Logger.LogVerbose("  Resetting RabbitMQ...");
            // reset returns the node to its blank state, so users, permissions and vhosts added
            // earlier are removed. Any user setup must run after this method.
            cmdLine = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "reset");
            _rabbitConfigBat
                .CallExe(cmdLine, ExitCode.RabbitMQResetFailed, ExitCode.RabbitMQResetUnexpectedExitCode);

            Logger.LogVerbose("  Starting RabbitMQ application...");
            cmdLine = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "start_app");
            _rabbitConfigBat
                .CallExe(cmdLine, ExitCode.RabbitMQStartAppFailed, ExitCode.RabbitMQStartAppUnexpectedExitCode);

            // Waiting before the re-check keeps list_vhosts from running against a node that is
            // still starting.
            WaitForRabbitMQToStart();

            // Verify that the default vhost now exists
            if (!CheckForDefaultVirtualHost())
                throw new ExitCodeException(Logger.LogError("Failed to add default vhost.", ExitCode.RabbitMQAddDefaultHostFailed));
        }

        public void AddUser(string user, string password)
        {
            Logger.LogVerbose("Adding '{0}' user...", user);

            // Only the password is wrapped in double quotes. WrapBatchCommand doubles any % in the
            // user or the password so the batch script passes them through literally.
            var cmdLine = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "add_user " + user + " \"" + password + "\"");
            // Unless we've seen exit code 70, we know that the registration process had finished properly
            _rabbitConfigBat
                .CallExe(cmdLine, ExitCode.RabbitMQAddUserNiFailed, CommandLineUtility.FilterExitCodes(ExitCode.RabbitMQAddUserNiUnexpectedExitCode, 0, 70));
        }

        public void ChangeUserPassword(string user, string password)
        {
            Logger.LogVerbose("Changing '{0}' user's password...", user);

            // Quoting is the same as in AddUser. The same code is passed for both failure kinds,
            // and any non-zero exit fails.
            var cmdLine = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "change_password " + user + " \"" + password + "\"");
            _rabbitConfigBat
                .CallExe(cmdLine, ExitCode.RabbitMQChangePasswordNiFailed, ExitCode.RabbitMQChangePasswordNiFailed);
        }

        public void SetUserTags(string user)
        {
            Logger.LogVerbose("Setting user tags for '{0}'...", user);

            // set_user_tags replaces the user's existing tags with just administrator.
            var cmdLine = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "set_user_tags " + user + " administrator");
            _rabbitConfigBat
                .CallExe(cmdLine, ExitCode.RabbitMQSetUserTagsNiFailed, ExitCode.RabbitMQSetUserTagsNiUnexpectedExitCode);
        }

        public void SetPermissionsForUser(string user)
        {
            Logger.LogVerbose("Setting permissions for '{0}'...", user);

            // Grant all the permissions necessary for this user ( permission to add their own queues and exchanges )
            var cmdLine = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "set_permissions " + user + " \".*\" \".*\" \".*\"");
            _rabbitConfigBat
                .CallExe(cmdLine, ExitCode.RabbitMQSetPermissionsNiFailed, ExitCode.RabbitMQSetPermissionsNiUnexpectedExitCode);
        }

        public void DeleteUser(string user)
        {
            Logger.LogVerbose("Deleting user '{0}'...", user);

            var cmdLine = CommandLineUtility.WrapBatchCommand(_rabbitCtlBatPath, "delete_user " + user);
            // Exit code 67 is accepted along with 0, so that result does not fail the deletion.
            _rabbitConfigBat
                .CallExe(cmdLine, ExitCode.RabbitMQDeleteUserGuestFailed, CommandLineUtility.FilterExitCodes(ExitCode.RabbitMQDeleteUserGuestUnexpectedExitCode, 0, 67));
        }

        private const string BatName = "rabbitmqctl.bat";
        /// <summary>
        /// Total number of await_startup calls, not the number of extra retries.
        /// </summary>
        private const int MaxAwaitRetries = 5;
        private const int ErrorRetryWaitTimeInSeconds = 1;

        private readonly CommandLineUtility _rabbitConfigBat;
        private readonly string _rabbitCtlBatPath;
    }
}
