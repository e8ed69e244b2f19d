/*
 * Holds the local message-bus connection settings, stored as JSON in skyline_localhost.json under
 * the Skyline data directory. The constructor fills in defaults, LoadConfigurations replaces or
 * repairs them from the file and picks a port when none is set, and WriteConfigurationFile saves
 * them. The _writeConfiguration flag records whether anything was generated, patched or changed,
 * so an untouched file is not rewritten. Before loading, Port is the default 5672 and Password is
 * null.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NationalInstruments.RabbitMQConfig.Helpers;

namespace NationalInstruments.RabbitMQConfig
{
  internal sealed class LocalhostConfiguration
  {
    // ReSharper disable once UnusedAutoPropertyAccessor.Local
    private class SkylineConfiguration
    {
      public string Id { get; set; }
      public string DisplayName { get; set; }
      /// <summary>
      /// Written as its name, e.g. "Local", because WriteConfigurationFile adds a
      /// StringEnumConverter.
      /// </summary>
      public SkylineConnectionType ConnectionType { get; set; }
      public string ExchangeName { get; set; }
      public string Host { get; set; }
      public int Port { get; set; }
      public string User { get; set; }
      public string Password { get; set; }
      public bool UseTls { get; set; }
      public string TlsServerName { get; set; }
      public string CertPath { get; set; }
    }

    private enum SkylineConnectionType
    {
      Local,
      Cluster,
      Master,
      Client,
    }

    private const string SkylineConfigurationsDir = "SkylineConfigurations";
    private const string SkylineLocalhostConfigFile = "skyline_localhost.json";

    /// <summary>
    /// These use constants declared further down; consts are compile-time values, so declaration
    /// order does not matter. SelectPort picks one of the two ranges by UseTls.
    /// </summary>
    private static readonly PortRange _sslPorts = new PortRange(StartPortRange, EndPortRange, 5673, 15673, 25673);
    private static readonly PortRange _nonSslPorts = new PortRange(StartPortRange, EndPortRange, 5674, 15674, 25674);

    private const string DefaultId = "skyline_localhost";
    private const SkylineConnectionType DefaultConnectionType = SkylineConnectionType.Local;
    private const string DefaultDisplayName = "Local";
    private const int DefaultPort = 5672;
    private const string DefaultExchangeName = "niskyline";
    private const string DefaultHost = "localhost";
    private const string DefaultUser = "niskyline";
    /// <summary>
    /// No default password; ConfigureAdminCommand generates one when Password is still null after
    /// loading.
    /// </summary>
    private const string DefaultPassword = null;
    private const bool DefaultUseTls = true;
    private const string DefaultTlsServerName = "localhost";
    private const string DefaultCertPath = @"rabbitmq-server\rabbitmq-server.cer";
    private const ushort StartPortRange = 5673;
    private const ushort EndPortRange = 49152;

    private readonly string _localhostConfFile;
    private readonly string _localhostConfPath;
    private readonly RabbitInterface.RabbitEnvironment _env;
    private SkylineConfiguration _configuration;
    /// <summary>
    /// Set whenever a value is generated, patched or changed; WriteConfigurationFile saves only
    /// when it is true.
    /// </summary>
    private bool _writeConfiguration;

    public LocalhostConfiguration(RabbitInterface.RabbitEnvironment environment)
    {
      _configuration = new SkylineConfiguration
      {
        Id = DefaultId,
        DisplayName = DefaultDisplayName,
        ConnectionType = DefaultConnectionType,
        ExchangeName = DefaultExchangeName,
        Host = DefaultHost,
        Port = DefaultPort,
        User = DefaultUser,
        Password = DefaultPassword,
        UseTls = DefaultUseTls,
        TlsServerName = DefaultTlsServerName,
        CertPath = DefaultCertPath,
      };

      _env = environment;

      _localhostConfPath = Path.Combine(environment.Paths.SkylineDataDir, SkylineConfigurationsDir);
      _localhostConfFile = Path.Combine(_localhostConfPath, SkylineLocalhostConfigFile);
    }

    public string CertPath => _configuration.CertPath;
    /// <summary>
    /// The int read from JSON is cast to ushort, which keeps its low 16 bits.
    /// </summary>
    public ushort Port => (ushort) _configuration.Port;
    public string User => _configuration.User;
    public bool UseTls => _configuration.UseTls;

    public string Password
    {
      get { return _configuration.Password; }
      // Any assignment, even of the same value, marks the configuration for saving.
      set
      {
        _configuration.Password = value;
        _writeConfiguration = true;
      }
    }

    public string TlsServerName
    {
      get { return _configuration.TlsServerName; }
      set
      {
        // Only an ordinal change marks the configuration for saving, so reassigning the same name
        // leaves the flag alone.
        if (!string.Equals(_configuration.TlsServerName, value, StringComparison.Ordinal))
        {
          _configuration.TlsServerName = value;
          _writeConfiguration = true;
        }
      }
    }

    /// <summary>
    /// Handles three cases. With no file, a port is picked and all defaults are kept. With a blank
    /// file, most fields are reset and a port is picked. Otherwise the JSON replaces the
    /// configuration and empty fields are patched one by one, each patch marking it for saving.
    /// Invalid JSON is logged and printed, then ExitCodeException with
    /// MessageBusConfigurationInvalid is thrown.
    /// </summary>
    public void LoadConfigurations()
    {
      if (File.Exists(_localhostConfFile) == false)
      {
        SelectPort();
        return;
      }

      using (var file = new StreamReader(_localhostConfFile))
      {
        var jsonFile = file.ReadToEnd();
        // An empty or blank file is treated like a fresh install, but unlike the missing-file case, Id,
        // DisplayName and Port are left as they were before loading.
        if (string.IsNullOrWhiteSpace(jsonFile))
        {
          _configuration.ExchangeName = DefaultExchangeName;
          _configuration.Host = DefaultHost;
          _configuration.User = DefaultUser;
          _configuration.Password = DefaultPassword;
          _configuration.UseTls = DefaultUseTls;
          _configuration.TlsServerName = DefaultTlsServerName;
          _configuration.CertPath = DefaultCertPath;
          SelectPort();
          return;
        }

        try
        {
          // Replaces the whole object, so any field absent from the JSON comes back as null or
          // zero and is patched by the checks below. The JSON null literal is no configuration.
          _configuration = JsonConvert.DeserializeObject<SkylineConfiguration>(jsonFile) ?? throw new JsonException();
        }
        catch (JsonException)
        {
          Logger.LogError($"Existing {_localhostConfFile} file contains invalid json.",
            ExitCode.MessageBusConfigurationInvalid);
          Console.WriteLine($"Invalid {_localhostConfFile} file");
          throw new ExitCodeException(ExitCode.MessageBusConfigurationInvalid);
        }

        if (string.IsNullOrEmpty(_configuration.Id))
        {
          _configuration.Id = DefaultId;
          _writeConfiguration = true;
        }

        if (string.IsNullOrEmpty(_configuration.DisplayName))
        {
          _configuration.DisplayName = DefaultDisplayName;
          _writeConfiguration = true;
        }

        if (string.IsNullOrEmpty(_configuration.ExchangeName))
        {
          _configuration.ExchangeName = DefaultExchangeName;
          _writeConfiguration = true;
        }

        if (string.IsNullOrEmpty(_configuration.Host))
        {
          _configuration.Host = DefaultHost;
          _writeConfiguration = true;
        }

        // A missing or non-positive port gets a new one from the range chosen by the loaded
        // UseTls. UseTls has no check of its own, so when it is absent from the JSON it stays
        // false and the non-TLS range is used.
        if (_configuration.Port <= 0)
        {
          SelectPort();
        }

        if (string.IsNullOrEmpty(_configuration.User))
        {
          _configuration.User = DefaultUser;
          _writeConfiguration = true;
        }

        // A password containing '^' is dropped like a missing one, so a new password is generated;
        // generated passwords have '^' replaced.
        if (_configuration.Password == null || _configuration.Password.Contains("^"))
        {
          _configuration.Password = DefaultPassword;
          _writeConfiguration = true;
        }

        // Only null is replaced; an empty TlsServerName is kept.
        if (_configuration.TlsServerName == null)
        {
          _configuration.TlsServerName = DefaultTlsServerName;
          _writeConfiguration = true;
        }

        if (string.IsNullOrEmpty(_configuration.CertPath))
        {
          _configuration.CertPath = DefaultCertPath;
          _writeConfiguration = true;
        }
      }
    }

    /// <summary>
    /// The range depends on UseTls, so UseTls must already hold its final value; this always marks
    /// the configuration for saving.
    /// </summary>
    private void SelectPort()
    {
      var ports = _configuration.UseTls ? _sslPorts : _nonSslPorts;
      _configuration.Port = ports.FindAvailablePort("RabbitMQ");
      _writeConfiguration = true;
    }

    public void WriteConfigurationFile()
    {
      if (_writeConfiguration)
      {
        Logger.LogVerbose("Saving configuration to {0}...", _localhostConfFile);
        Directory.CreateDirectory(_localhostConfPath);

        // Indented JSON. FileMode.Create truncates an existing file, and UTF8Encoding(true) writes
        // a byte-order mark.
        var jsonConfiguration = JsonConvert.SerializeObject(_configuration, Formatting.Indented,
          new StringEnumConverter());

        using (var sw = new StreamWriter(File.Open(_localhostConfFile, FileMode.Create, FileAccess.Write),
          new UTF8Encoding(true)))
        {
          sw.Write(jsonConfiguration);
        }
      }
    }

    /// <summary>
    /// Targets only the JSON file; the SkylineConfigurations directory is left in place.
    /// </summary>
    public void DeleteConfigurations()
    {
      Logger.LogVerbose("Deleting configuration...");

      Utility.TryDeleteFile(_localhostConfFile);
    }
  }
}
