using System;
using Microsoft.Win32;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig.RabbitInterface
{
    /// <summary>
    /// Holds the broker's registry key open for writing until it is disposed.
    /// </summary>
    internal sealed class RabbitRegistry : IDisposable
    {
        private const string RegistryKeyName = @"Software\National Instruments\Skyline\MessageBroker\CurrentVersion";
        private const string ManagementPortName = "ManagementPort";
        private const string WindowsServiceName = "ServiceName";

        private readonly RegistryKey _key;

        public RabbitRegistry()
        {
            // The 64-bit view is forced, so a 32-bit process reads the same key as a 64-bit one.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // Opened writable because WriteRegistryKey stores values. A missing key ends
                // configuration with RegistryKeyMissing.
                _key = hklm.OpenSubKey(RegistryKeyName, true);
                if (_key == null)
                {
                    throw new ExitCodeException(Logger.LogError("RabbitMQ registry key not found", ExitCode.RegistryKeyMissing));
                }
            }
        }

        public string ReadServiceName()
        {
            // The raw text is returned without expanding %VAR% references. A missing value or a
            // value that is not a string throws.
            if (_key.GetValue(WindowsServiceName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string name)
            {
                return name;
            }

            throw new ExitCodeException(Logger.LogError($"Could not read {WindowsServiceName} registry value", ExitCode.RegistryValueReadError));
        }

        public void WriteRegistryKey(int managementPort)
        {
            // Stored as a DWORD, so the port must fit in a 32-bit int.
            _key.SetValue(ManagementPortName, managementPort, RegistryValueKind.DWord);
        }

        public void Dispose()
        {
            _key.Dispose();
        }
    }
}
