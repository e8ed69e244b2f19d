/*
 * Picks a TCP port that no local listener is using. It tries any preferred ports first, in the
 * order given, then scans the range from the minimum upward. If none is free it throws an
 * ExitCodeException. The check is a snapshot, and the chosen port is not reserved.
 */
namespace NationalInstruments.RabbitMQConfig.Helpers
{
    using System.Collections.Generic;
    using System.Net.NetworkInformation;

    internal sealed class PortRange
    {
        /// <summary>
        /// Upper end of the registered port range; ports above it are in the dynamic/ephemeral
        /// range.
        /// </summary>
        public const ushort MaxPort = 49151;

        private readonly ushort _min;
        private readonly ushort _max;
        private readonly ushort[] _preferred;

        public PortRange(ushort min)
            : this(min, MaxPort)
        {
        }

        public PortRange(ushort min, ushort max, params ushort[] preferred)
        {
            _min = min;
            _max = max;
            // Preferred ports are not checked against min and max, so they may lie outside the
            // range.
            _preferred = preferred;
        }

        public ushort FindAvailablePort(string name)
        {
            Logger.LogVerbose("Finding available {0} port...", name);

            var portsInUse = new HashSet<int>();

            // Only active TCP listeners count as in use; UDP sockets and outbound connections are
            // not considered.
            foreach (var port in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
            {
                portsInUse.Add(port.Port);
            }

            foreach (var port in _preferred)
            {
                if (IsPortFree(portsInUse, port))
                {
                    return port;
                }
            }

            // The bound is exclusive, so _max itself is never tried, e.g. new PortRange(5672)
            // tests 5672 through 49150. The strict bound also keeps the ushort counter from
            // wrapping past 65535.
            for (var port = _min; port < _max; port++)
            {
                if (IsPortFree(portsInUse, port))
                {
                    return port;
                }
            }

            Logger.LogVerbose("  No ports were available for use.");
            throw new ExitCodeException(ExitCode.FindAvailablePortError);
        }

        private static bool IsPortFree(HashSet<int> portsInUse, ushort port)
        {
            if (portsInUse.Contains(port))
            {
                Logger.LogVerbose("  Port in use: {0}", port);
                return false;
            }

            Logger.LogVerbose("  Found available port: {0}.", port);
            return true;
        }
    }
}
