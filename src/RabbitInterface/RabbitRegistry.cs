/*
 * Wraps the broker's settings key under HKEY_LOCAL_MACHINE, opened writable in the 64-bit registry
 * view, to read the service name and write the management port. A missing key fails construction
 * with an ExitCodeException. The key handle is held from construction until Dispose, so the object
 * belongs in a using block.
 */
using System;
using Microsoft.Win32;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig.RabbitInterface
{
    internal sealed class RabbitRegistry : IDisposable
    {
        public RabbitRegistry()
        {
            // The base key is disposed as soon as the subkey is opened. The subkey has its own
            // handle and stays usable.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                _key = baseKey.OpenSubKey(RegistryKeyName, true);
                if (_key == null)
                    throw new ExitCodeException(Logger.LogError("RabbitMQ registry key not found", ExitCode.RegistryKeyMissing));
            }
        }

        public string ReadServiceName()
        {
            // Retrieve the registry value that holds the AMQP service name,
            // DO NOT EXPAND ENVIRONMENT NAMES so that the registry value looks like '%DIR%\sl_amqp\serviceName'

            if (!(_key.GetValue(WindowsServiceName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string serviceNameRegistryValue))
            {
                // Reached both when the value is missing and when it is stored as a non-string
                // kind such as a DWORD.
                throw new ExitCodeException(Logger.LogError("Could not read ServiceName registry value", ExitCode.RegistryValueReadError));
            }

            return serviceNameRegistryValue;
        }

        public void WriteRegistryKey(int managementPort)
        {
            // Overwrites any existing ManagementPort value.
            _key.SetValue(ManagementPortName, managementPort, RegistryValueKind.DWord);
        }

        public void Dispose()
        {
			_key.Dispose();
        }


		private const string RegistryKeyName = @"Software\National Instruments\Skyline\MessageBroker\CurrentVersion";
        private const string ManagementPortName = "ManagementPort";

        // Registry name of the windows service that runs RabbitMQ
        private const string WindowsServiceName = "ServiceName";

        /// <summary>
        /// Owned by this object and released only in Dispose.
        /// </summary>
        private readonly RegistryKey _key;
    }
}
