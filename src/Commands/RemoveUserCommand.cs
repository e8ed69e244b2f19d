/*
 * Removes one named RabbitMQ user: Run sets the working directory, starts the broker and deletes
 * the user given on the command line.
 */
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig.Commands
{
    internal sealed class RemoveUserCommand : RabbitMQConfigCommand
    {
        private readonly string _user;

        /// <summary>
        /// The name is not checked here; the argument parser rejects blank names before this is
        /// constructed.
        /// </summary>
        public RemoveUserCommand(int? version, string user) : base(version)
        {
            _user = user;
        }

        public override void Run()
        {
            Logger.LogVerbose("Removing RabbitMQ user '{0}'", _user);
            Logger.LogVerboseSectionRule();

            SetEnvironment();
            Service.StartRabbitMQ(true);
            Control.DeleteUser(_user);

            Logger.LogVerboseSectionRule();
            Logger.LogVerbose("RabbitMQ user '{0}' removed", _user);
        }
    }
}
