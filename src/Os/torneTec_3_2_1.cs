/*
 * Declares the wrapper interfaces that IOSBuilder.InitializeOsConfigurationForVet receives. Alarms
 * name their counter and an action listing tasks to activate. Autostart entries carry an absolute
 * or relative type, whole-number times and application mode names, and counters give an optional
 * seconds-per-tick value beside tick limits. Being separate types, these interfaces do not accept
 * a wrapper from the AUTOSAR Os namespaces, even where the members match.
 */
using System.Collections.Generic;
using torneTec.CmnEcuConfigBaseServices;
using torneTec.CmnEcuConfigBaseServices.Collections;

namespace torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1
{
    /// <summary>
    /// Wrapper of the Os module configuration (torneTec VET OS).
    /// </summary>
    public interface IOs : IModule
    {
        /// <summary>
        /// Get-only, so the collection itself cannot be replaced through this interface.
        /// </summary>
        ContainerCollection<IOsAlarm> OsAlarm { get; }

        ContainerCollection<IOsAppMode> OsAppMode { get; }

        ContainerCollection<IOsCounter> OsCounter { get; }

        ContainerCollection<IOsTask> OsTask { get; }
    }

    public interface IOsAlarm : IModuleContainer
    {
        string OsAlarmCounterRef { get; set; }

        IOsAlarmAction OsAlarmAction { get; }

        ContainerCollection<IOsAlarmAutostart> OsAlarmAutostart { get; }
    }

    public interface IOsAlarmAction : IModuleContainer
    {
        EnumOsAlarmAction ChoiceOsAlarmAction { get; set; }

        ContainerCollection<IOsAlarmActivateTask> OsAlarmActivateTask { get; }
    }

    public interface IOsAlarmActivateTask : IModuleContainer
    {
        string OsAlarmActivateTaskRef { get; set; }
    }

    public interface IOsAlarmAutostart : IModuleContainer
    {
        EnumOsAlarmAutostartType OsAlarmAutostartType { get; set; }

        long OsAlarmAlarmTime { get; set; }

        long OsAlarmCycleTime { get; set; }

        /// <summary>
        /// Has no setter: app mode references change by editing the returned list in place.
        /// </summary>
        List<string> OsAlarmAppModeRef { get; }
    }

    public interface IOsAppMode : IModuleContainer
    {
    }

    public interface IOsCounter : IModuleContainer
    {
        /// <summary>
        /// Nullable, so a reader must handle null before using the value in arithmetic.
        /// </summary>
        double? OsSecondsPerTick { get; set; }

        long OsCounterTicksPerBase { get; set; }

        long OsCounterMinCycle { get; set; }

        long OsCounterMaxAllowedValue { get; set; }
    }

    public interface IOsTask : IModuleContainer
    {
        long OsTaskActivation { get; set; }

        long OsTaskPriority { get; set; }

        EnumOsTaskSchedule OsTaskSchedule { get; set; }
    }

    /// <summary>
    /// The alarm action choices; an alarm without an action does not read as activating a task.
    /// </summary>
    public enum EnumOsAlarmAction
    {
        OsAlarmCallback,
        OsAlarmIncrementCounter,
        OsAlarmSetEvent,
        OsAlarmActivateTask
    }

    public enum EnumOsTaskSchedule
    {
        /// <summary>
        /// FULL is 0 and therefore the enum's default value.
        /// </summary>
        FULL,
        NON
    }

    public enum EnumOsAlarmAutostartType
    {
        ABSOLUTE,
        RELATIVE
    }
}
