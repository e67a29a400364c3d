/*
 * Declares the wrapper interfaces for an Os module configuration. The module exposes collections
 * of alarms, application modes, counters and tasks. An alarm links them: it names its counter,
 * carries an action that can list tasks to activate, and holds autostart entries that list
 * application modes. All such links are plain strings rather than typed references.
 */
using System.Collections.Generic;
using torneTec.CmnEcuConfigBaseServices;
using torneTec.CmnEcuConfigBaseServices.Collections;

namespace torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4
{
    /// <summary>
    /// Wrapper of the Os module configuration (AUTOSAR 2.1).
    /// </summary>
    public interface IOs : IModule
    {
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
        /// <summary>
        /// A double here, whereas the counter limits below are long, so comparing an alarm time
        /// with OsCounterMinCycle mixes the two types.
        /// </summary>
        double OsAlarmAlarmTime { get; set; }

        double OsAlarmCycleTime { get; set; }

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
        EnumOsCounterUnit OsCounterUnit { get; set; }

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
        /// <summary>
        /// The members take the values 0 to 3 in this order, so reordering them changes what any
        /// stored number means.
        /// </summary>
        OsAlarmCallback,
        OsAlarmIncrementCounter,
        OsAlarmSetEvent,
        OsAlarmActivateTask
    }

    public enum EnumOsTaskSchedule
    {
        FULL,
        NON
    }

    /// <summary>
    /// The counter units; a counter without a unit does not read as counting seconds.
    /// </summary>
    public enum EnumOsCounterUnit
    {
        TICKS,
        SECONDS
    }
}
