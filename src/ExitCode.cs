/*
 * Defines numbered outcome codes for a RabbitMQ and Erlang configuration tool, with zero meaning
 * success and each other member naming one step that did not complete. The int base type lets a
 * value be cast straight to an integer result.
 */
namespace NationalInstruments.RabbitMQConfig
{
    /// <summary>
    /// Only Success has an explicit value, and each later member is one more than the one before
    /// it. Inserting or reordering members therefore renumbers everything after them, so new codes
    /// belong at the end.
    /// </summary>
    public enum ExitCode : int
    {
        Success = 0,
        /// <summary>
        /// Implicit numbering starts here: UnexpectedException is 1, GetErlangHomeFailed is 2 and
        /// RabbitMQServiceStopFailed is 6.
        /// </summary>
        UnexpectedException,
        GetErlangHomeFailed,
        SetRabbitMQNodeNameFailed,
        SetCurrentDirectoryFailed,
        GetRabbitMQInstallPathFailed,
        RabbitMQServiceStopFailed,
        RabbitMQServiceStopUnexpectedExitCode,
        RabbitMQServiceInstallFailed,
        RabbitMQServiceRemoveFailed,
        RabbitMQServiceInstallUnexpectedExitCode,
        RabbitMQServiceRemoveUnexpectedExitCode,
        EnableRabbitMQManagementPluginFailed,
        EnableRabbitMQManagementPluginUnexpectedExitCode,
        RabbitMQServiceStartFailed,
        RabbitMQServiceStartUnexpectedExitCode,
        CopyErlangCookieFileFailed,
        RabbitMQServiceWaitFailed,
        RabbitMQGetVHostsFailed,
        RabbitMQGetVHostsUnexpectedExitCode,
        RabbitMQStopAppFailed,
        RabbitMQStopAppUnexpectedExitCode,
        RabbitMQResetFailed,
        RabbitMQResetUnexpectedExitCode,
        RabbitMQStartAppFailed,
        RabbitMQStartAppUnexpectedExitCode,
        RabbitMQAddDefaultHostFailed,
        RabbitMQAddUserNiFailed,
        RabbitMQChangePasswordNiFailed,
        RabbitMQAddUserNiUnexpectedExitCode,
        RabbitMQSetUserTagsNiFailed,
        RabbitMQSetUserTagsNiUnexpectedExitCode,
        RabbitMQSetPermissionsNiFailed,
        RabbitMQSetPermissionsNiUnexpectedExitCode,
        RabbitMQDeleteUserGuestFailed,
        RabbitMQDeleteUserGuestUnexpectedExitCode,
        MessageBusConfigurationInvalid,
        InvalidVersionSpecified,
        FindAvailablePortError,
        CreateFirewallRuleFailed,
        RemoveFirewallRuleFailed,
        InvalidCommandSpecified,
        InvalidUserNameSpecified,
        MakeCertificateFailed,
        DeleteCertificateFailed,
        ParseRabbitMQVersionFailed,
        SetRabbitMQConfigFileFailed,
        GetNISharedDirFailed,
        GetNICommonAppDataDirFailed,
        WriteEnvBatFailed,
        GetErtsBinFailed,
        ErlSrvSetFailed,
        ErlSrvSetUnexpectedExitCode,
        RabbitMQServiceDescriptionFailed,
        RegistryKeyMissing,
        EpmdKillFailed,
        /// <summary>
        /// RegistryValueReadError is the last member, with value 56, so the next appended code
        /// would take 57.
        /// </summary>
        RegistryValueReadError,
    }
}
