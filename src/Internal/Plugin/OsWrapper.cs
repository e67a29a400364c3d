/*
 * Wraps an OS configuration module that implements one of three OS interfaces, and gives callers
 * one API over its counters, alarms, tasks and default application mode. The constructor finds out
 * which interface the module has and stores it as a version value. Every later method branches on
 * that value to cast the module and reach the matching OsCounter, OsAlarm, OsTask or OsAppMode
 * collection. The constructor snapshots existing entries into wrapper lists, and the Add methods
 * create new containers in the module and append wrappers to those same lists. The list of alarm
 * names keeps generated alarm names distinct from existing ones.
 */
namespace torneTec.SystemDesk.Components.OSBuilder.Internal.Plugin
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;

  using torneTec.CmnEcuConfigBaseServices;

  using IOs_3_2_1 = torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.IOs;
  using IOs_2_1_4 = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.IOs;
  using IOs_3_0_2 = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.IOs;
  using IOsAppMode = torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.IOsAppMode;
  using IOsAppMode_2_1_4 = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.IOsAppMode;
  using IOsAppMode_3_0_2 = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.IOsAppMode;

  internal class OsWrapper
  {
    /// <summary>
    /// Set once in the constructor. Every cast in the later branches depends on it matching the
    /// interface the module really implements.
    /// </summary>
    private readonly AutosarVersion version;

    private readonly IModule wrappedModule;

    /// <summary>
    /// Holds the names of the alarms loaded at construction plus every name handed out by
    /// CreateAlarmName. It is used only for the uniqueness check.
    /// </summary>
    private readonly List<String> alarmNames;

    /// <summary>
    /// Stays null until GetDefaultAppModeReference first runs, and is cached after that.
    /// </summary>
    private String defaultAppModeRef;

    public OsWrapper(IModule module)
    {
      this.Alarms = new List<AlarmWrapper>();
      this.alarmNames = new List<string>();
      this.Counters = new List<CounterWrapper>();
      this.Tasks = new List<TaskWrapper>();
      
      // The checks run in this order, so a module that implements more than one of these
      // interfaces is classed by the first match. Any other module type throws.
      if(module is IOs_3_2_1)
      {
        this.version = AutosarVersion.TORNETEC_SIM_32;
      }
      else if(module is IOs_2_1_4)
      {
        this.version = AutosarVersion.AUTOSAR_21;
      }
      else if(module is IOs_3_0_2)
      {
        this.version = AutosarVersion.AUTOSAR_30;
      }
      else
      {
        throw new Exception("Invalid container object");
      }

      // The fill methods take the module and version as arguments because wrappedModule is
      // assigned only afterwards.
      this.FillCounterList(module, this.version);
      this.FillAlarmList(module, this.version);
      this.FillTaskList(module, this.version);

      this.wrappedModule = module;
    }

    internal CounterWrapper AddCounter()
    {
      IModuleContainer newCounter;
      if(this.version == AutosarVersion.TORNETEC_SIM_32)
      {
        IOs_3_2_1 os = (IOs_3_2_1)this.wrappedModule;
        // The name comes from the current count. With three counters present, the new one is named
        // "OsCounter3".
        newCounter = os.OsCounter.AddNew("OsCounter" + os.OsCounter.Count);
      }
      else if(this.version == AutosarVersion.AUTOSAR_21)
      {
        IOs_2_1_4 os = (IOs_2_1_4)this.wrappedModule;
        newCounter = os.OsCounter.AddNew("OsCounter" + os.OsCounter.Count);
      }
      else if(this.version == AutosarVersion.AUTOSAR_30)
      {
        IOs_3_0_2 os = (IOs_3_0_2)this.wrappedModule;
        newCounter = os.OsCounter.AddNew("OsCounter" + os.OsCounter.Count);
      }
      else
      {
        throw new Exception("Invalid container object");
      }

      CounterWrapper result = new CounterWrapper(newCounter, this.version);
      // Adding the wrapper here keeps Counters in step with the module for counters created
      // through this class.
      this.Counters.Add(result);
      return result;
    }

    internal AlarmWrapper AddAlarm(decimal sampleTime)
    {
      IModuleContainer newAlarm;
      // The name is generated and recorded in alarmNames before the module is touched.
      String alarmName = this.CreateAlarmName(sampleTime);
      if(this.version == AutosarVersion.TORNETEC_SIM_32)
      {
        IOs_3_2_1 os = (IOs_3_2_1)this.wrappedModule;
        newAlarm = os.OsAlarm.AddNew(alarmName);
      }
      else if(this.version == AutosarVersion.AUTOSAR_21)
      {
        IOs_2_1_4 os = (IOs_2_1_4)this.wrappedModule;
        newAlarm = os.OsAlarm.AddNew(alarmName);
      }
      else if(this.version == AutosarVersion.AUTOSAR_30)
      {
        IOs_3_0_2 os = (IOs_3_0_2)this.wrappedModule;
        newAlarm = os.OsAlarm.AddNew(alarmName);
      }
      else
      {
        throw new Exception("Invalid container object");
      }

      // This call passes the version to AlarmWrapper, while FillAlarmList uses the one-argument
      // constructor.
      AlarmWrapper result = new AlarmWrapper(newAlarm, this.version);
      this.Alarms.Add(result);
      return result;
    }

    internal TaskWrapper AddTask()
    {
      IModuleContainer newTask;
      if(this.version == AutosarVersion.TORNETEC_SIM_32)
      {
        IOs_3_2_1 os = (IOs_3_2_1)this.wrappedModule;
        // Follows the same count-based naming as counters, so two existing tasks give "OsTask2".
        newTask = os.OsTask.AddNew("OsTask" + os.OsTask.Count);
      }
      else if(this.version == AutosarVersion.AUTOSAR_21)
      {
        IOs_2_1_4 os = (IOs_2_1_4)this.wrappedModule;
        newTask = os.OsTask.AddNew("OsTask" + os.OsTask.Count);
      }
      else if(this.version == AutosarVersion.AUTOSAR_30)
      {
        IOs_3_0_2 os = (IOs_3_0_2)this.wrappedModule;
        newTask = os.OsTask.AddNew("OsTask" + os.OsTask.Count);
      }
      else
      {
        throw new Exception("Invalid container object");
      }

      TaskWrapper result = new TaskWrapper(newTask, this.version);
      this.Tasks.Add(result);
      return result;
    }

    internal string GetDefaultAppModeReference()
    {
      // Once the reference is cached, later calls return it without reading the module again.
      if(this.defaultAppModeRef == null)
      {
        if(this.version == AutosarVersion.TORNETEC_SIM_32)
        {
          IOs_3_2_1 os = (IOs_3_2_1)this.wrappedModule;
          // Looks up the first app mode named OSDEFAULTAPPMODE and creates it if none exists, so
          // the first call can change the module.
          IOsAppMode appMode = os.OsAppMode.FirstOrDefault(mode => mode.GetName() == "OSDEFAULTAPPMODE");
          if(appMode == null)
          {
            appMode = os.OsAppMode.AddNew("OSDEFAULTAPPMODE");
          }

          // The reference is whatever the app mode object's ToString returns.
          this.defaultAppModeRef = appMode.ToString();
        }
        else if(this.version == AutosarVersion.AUTOSAR_21)
        {
          IOs_2_1_4 os = (IOs_2_1_4)this.wrappedModule;
          IOsAppMode_2_1_4 appMode = os.OsAppMode.FirstOrDefault(mode => mode.GetName() == "OSDEFAULTAPPMODE");
          if(appMode == null)
          {
            appMode = os.OsAppMode.AddNew("OSDEFAULTAPPMODE");
          }

          this.defaultAppModeRef = appMode.ToString();
        }
        else if(this.version == AutosarVersion.AUTOSAR_30)
        {
          IOs_3_0_2 os = (IOs_3_0_2)this.wrappedModule;
          IOsAppMode_3_0_2 appMode = os.OsAppMode.FirstOrDefault(mode => mode.GetName() == "OSDEFAULTAPPMODE");
          if(appMode == null)
          {
            appMode = os.OsAppMode.AddNew("OSDEFAULTAPPMODE");
          }

          this.defaultAppModeRef = appMode.ToString();
        }
      }

      return this.defaultAppModeRef;
    }

    /// <summary>
    /// A non-generic IEnumerator lets one loop serve the three differently typed collections. An
    /// unknown version leaves the list empty, although the constructor has already thrown in that
    /// case.
    /// </summary>
    private void FillCounterList(IModule osModule, AutosarVersion arVersion)
    {
      IEnumerator counterEnumerator;
      if(arVersion == AutosarVersion.TORNETEC_SIM_32)
      {
        counterEnumerator = ((IOs_3_2_1)osModule).OsCounter.GetEnumerator();
      }
      else if(arVersion == AutosarVersion.AUTOSAR_21)
      {
        counterEnumerator = ((IOs_2_1_4)osModule).OsCounter.GetEnumerator();
      }
      else if(arVersion == AutosarVersion.AUTOSAR_30)
      {
        counterEnumerator = ((IOs_3_0_2)osModule).OsCounter.GetEnumerator();
      }
      else
      {
        return;
      }

      while(counterEnumerator.MoveNext())
      {
        // The as cast yields null for an element that is not an IModuleContainer, and that null is
        // passed to the wrapper.
        CounterWrapper newMember = new CounterWrapper(counterEnumerator.Current as IModuleContainer, arVersion);
        this.Counters.Add(newMember);
      }
    }

    private void FillAlarmList(IModule osModule, AutosarVersion arVersion)
    {
      IEnumerator alarmEnumerator;
      if(arVersion == AutosarVersion.TORNETEC_SIM_32)
      {
        alarmEnumerator = ((IOs_3_2_1)osModule).OsAlarm.GetEnumerator();
      }
      else if(arVersion == AutosarVersion.AUTOSAR_21)
      {
        alarmEnumerator = ((IOs_2_1_4)osModule).OsAlarm.GetEnumerator();
      }
      else if(arVersion == AutosarVersion.AUTOSAR_30)
      {
        alarmEnumerator = ((IOs_3_0_2)osModule).OsAlarm.GetEnumerator();
      }
      else
      {
        return;
      }

      while(alarmEnumerator.MoveNext())
      {
        AlarmWrapper newMember = new AlarmWrapper(alarmEnumerator.Current as IModuleContainer);
        this.Alarms.Add(newMember);
        // Recording the existing names lets CreateAlarmName avoid them.
        this.alarmNames.Add(newMember.GetName());
      }
    }

    private void FillTaskList(IModule osModule, AutosarVersion arVersion)
    {
      IEnumerator taskEnumerator;
      if(arVersion == AutosarVersion.TORNETEC_SIM_32)
      {
        taskEnumerator = ((IOs_3_2_1)osModule).OsTask.GetEnumerator();
      }
      else if(arVersion == AutosarVersion.AUTOSAR_21)
      {
        taskEnumerator = ((IOs_2_1_4)osModule).OsTask.GetEnumerator();
      }
      else if(arVersion == AutosarVersion.AUTOSAR_30)
      {
        taskEnumerator = ((IOs_3_0_2)osModule).OsTask.GetEnumerator();
      }
      else
      {
        return;
      }

      while(taskEnumerator.MoveNext())
      {
        TaskWrapper newMember = new TaskWrapper(taskEnumerator.Current as IModuleContainer, arVersion);
        this.Tasks.Add(newMember);
      }
    }

    internal List<CounterWrapper> Counters { get; private set; }

    internal List<AlarmWrapper> Alarms { get; private set; }

    internal List<TaskWrapper> Tasks { get; private set; }

    /// <summary>
    /// Reads the count from the module each time, so it can differ from Tasks.Count if tasks are
    /// added to the module outside this class.
    /// </summary>
    internal int TaskCount 
    {
      get 
      {
        if(this.version == AutosarVersion.TORNETEC_SIM_32)
        {
          IOs_3_2_1 os = (IOs_3_2_1)this.wrappedModule;
          return os.OsTask.Count;
        }
        else if(this.version == AutosarVersion.AUTOSAR_21)
        {
          IOs_2_1_4 os = (IOs_2_1_4)this.wrappedModule;
          return os.OsTask.Count;
        }

        else if(this.version == AutosarVersion.AUTOSAR_30)
        {
          IOs_3_0_2 os = (IOs_3_0_2)this.wrappedModule;
          return os.OsTask.Count;
        }
        else
        {
          throw new Exception("Invalid container object");
        }
      }
    }

    /// <summary>
    /// Builds a readable, unique alarm name from a sample time given in seconds. The time is scaled
    /// by 1000 until it becomes a whole number, and the scale step picks the unit suffix. For
    /// example, 0.01 is not whole at the s step, becomes 10.00 at the ms step, Truncate gives 10,
    /// and the value-equal comparison succeeds, so the name is "Alarm_10ms". An input of 2 gives
    /// "Alarm_2s", and 0 gives "Alarm_0s".
    /// </summary>
    private string CreateAlarmName(decimal sampleTime)
    {
      String alarmName = null;

      decimal curTime = sampleTime;
      bool exactTimeFound = false;

      String[] suffix = { "s", "ms", "microseconds", "ns" };
      int i;

      //Get an integer presentation of the sample time in s, ms, microseconds or ns
      for(i = 0; i < suffix.Length; i++)
      {
        // decimal.Equals compares numeric value, so 10.00 counts as equal to its truncation 10.
        decimal integer = decimal.Truncate(curTime);

        if(curTime.Equals(integer))
        {
          alarmName = String.Format("Alarm_{0:F0}", integer);
          exactTimeFound = true;
          break;
        }
        else
        {
          // This also runs on the ns step. The scaled value is then not used, because the loop
          // ends.
          curTime = curTime * 1000;
        }
      }

      if(!exactTimeFound)
      {
        // Reached when the value is still not whole after the ns step, for example 0.0000000001
        // seconds.
        alarmName = "Alarm_with_very_small_cycle_time";
      }
      else
      {
        try
        {
          // i still holds the index at which the loop broke, so it selects the matching unit.
          alarmName += suffix[i];
        }
        catch(IndexOutOfRangeException)
        {
          alarmName = "Alarm_with_invalid_suffix";
        }
      }

      //Make it unique
      String newName = alarmName;
      int j = 0;
      // When the base name is taken, a counter starting at 0 is appended. If "Alarm_10ms" exists,
      // the next candidates are "Alarm_10ms0", then "Alarm_10ms1", and so on.
      while(this.alarmNames.Contains(newName))
      {
        newName = alarmName + j++;
      }

      // The name is reserved at once, so a second call with the same sample time gets a different
      // name even before the alarm exists in the module.
      this.alarmNames.Add(newName);

      return newName;
    }
  }
}
