namespace NationalInstruments.RabbitMQConfig.Helpers
{
    /// <summary>
    /// Both ends are inclusive. If MinVersion is greater than MaxVersion, no version is in range.
    /// </summary>
    internal struct VersionRange
    {
        public VersionRange(int min, int max)
        {
            MinVersion = min;
            MaxVersion = max;
        }

        public int MinVersion { get; }

        public int MaxVersion { get; }

        /// <summary>
        /// Returns true if the given version is in the range MinVersion-MaxVersion
        /// inclusive of the endpoints, false otherwise.
        /// </summary>
        public bool IsInRange(int version)
        {
            return version >= MinVersion && version <= MaxVersion;
        }
    }
}
