using torneTec.CmnEcuConfigBaseServices;
using torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1;
using torneTec.SystemDesk.Entities.EcuConfigurations;

namespace torneTec.SystemDesk.Components
  {
  /// <summary>
  /// Service of the OSBuilder component, provided on ppOsBuilder.
  /// </summary>
  public interface IOSBuilder
    {
    /// <summary>
    /// Creates the counters and alarms that trigger the tasks of a torneTec VET OS configuration.
    /// </summary>
    IModule InitializeOsConfigurationForVet(IOs osConfig, EcuConfiguration ecuConfig, PluginMessageMode messageMode);

    /// <summary>
    /// Generates the runnable schedule of the ECU configuration.
    /// </summary>
    bool GenerateRunnableSchedule(EcuConfiguration ecuConfiguration);

    /// <summary>
    /// Generates the runnable schedule of the ECU configuration; if runsInteractive is set, messages are displayed.
    /// </summary>
    bool GenerateRunnableSchedule(EcuConfiguration ecuConfiguration, bool runsInteractive);
    }
  }
