/*
 * Adds OS counters and cyclic alarms so that each task the Rte expects to run periodically gets
 * activated at its expected tick duration. A public static entry point checks its inputs, builds a
 * typed Rte wrapper from the ECU configuration, and runs one plugin instance over the wrapped OS
 * module. The instance reads task cycle times from the Rte and base times from existing counters,
 * in that order. It then checks existing task-activating alarms against those times and drops
 * their tasks. Finally it adds counters and alarms for the tasks that remain, reusing a counter
 * whenever its base time divides the cycle time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.CmnEcuConfigBaseServices;
using torneTec.CmnEcuConfigBaseServices.Messages;
using Ar21Os = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.IOs;
using Ar30Os = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.IOs;
using VetOs = torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.IOs;
using torneTec.SystemDesk.Components.OSBuilder.Rte.AUTOSAR_3_1_2;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;
using torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport;
using torneTec.SystemDesk.Components.OSBuilder.Exceptions;
using torneTec.SystemDesk.Components.OSBuilder.Messages;
using torneTec.SystemDesk.Core;

namespace torneTec.SystemDesk.Components.OSBuilder.Internal.Plugin
{
  internal class OsTriggerPlugin
  {
    /// <summary>
    /// Set from the OS module on every initialization call and shared by all instances; each call
    /// overwrites the previous value.
    /// </summary>
    private static ModuleManager manager = null;

    private readonly OsWrapper wrappedOs;
    private readonly IRte rteConfig;
    private readonly EcuConfiguration ecuConfig;

    /// <summary>
    /// Maps a counter's ToString() name to its base time. It holds only counters with a positive
    /// base time, plus any counters this class adds.
    /// </summary>
    private readonly Dictionary<string, decimal> counterBaseTimes;
    /// <summary>
    /// Maps an Rte task reference to its expected tick duration. A task is removed once an existing
    /// alarm is found that activates it, so only untriggered tasks reach TriggerTasks.
    /// </summary>
    private readonly Dictionary<string, decimal> taskCycleTimes;

    private OsTriggerPlugin(EcuConfiguration ecuConfig, IModule osConfig, IRte rteConfig)
    {
      this.ecuConfig = ecuConfig;
      this.rteConfig = rteConfig;
      this.wrappedOs = new OsWrapper(osConfig);
      this.taskCycleTimes = new Dictionary<string, decimal>();
      this.counterBaseTimes = new Dictionary<string, decimal>();
    }

    /// <summary>
    /// Each public entry point passes its version-specific OS interface to the shared routine,
    /// which treats all of them as IModule.
    /// </summary>
    public static IModule InitializeOsConfigurationAR21(Ar21Os osConfig, EcuConfiguration ecuConfig, PluginMessageMode messageMode)
    {
      return InitializeOsConfiguration(osConfig, ecuConfig, messageMode);
    }

    public static IModule InitializeOsConfigurationAR30(Ar30Os osConfig, EcuConfiguration ecuConfig, PluginMessageMode messageMode)
    {
      return InitializeOsConfiguration(osConfig, ecuConfig, messageMode);
    }

    public static IModule InitializeOsConfigurationForVet(VetOs osConfig, EcuConfiguration ecuConfig, PluginMessageMode messageMode)
    {
      return InitializeOsConfiguration(osConfig, ecuConfig, messageMode);
    }

    /// <summary>
    /// Returns the modified osConfig on success and null otherwise. A missing OS, ECU or Rte
    /// configuration only submits an error message and returns early, before the root message
    /// context is set. Any exception inside the try is reported as an internal error and counts as
    /// a failure.
    /// </summary>
    private static IModule InitializeOsConfiguration(IModule osConfig, EcuConfiguration ecuConfig, PluginMessageMode messageMode)
    {
      bool completed;
      try
      {
        // Initialized first so every later Submit uses the requested print mode.
        MessageWrapper.Init(messageMode == PluginMessageMode.AutoPrint);
        if (osConfig == null)
        {
          MessageWrapper.Submit(new PluginNoModuleConfigFoundErrorMessage());
          return null;
        }
        if (ecuConfig == null)
        {
          MessageWrapper.Submit(new PluginNoEcuFoundErrorMessage());
          return null;
        }
        // Takes the first module whose definition reference ends in "Rte"; any others are ignored.
        var rteModConfig = ecuConfig.Modules.FirstOrDefault(module => module.DefinitionReference.EndsWith("Rte"));

        if (rteModConfig == null)
        {
          MessageWrapper.Submit(new PluginNoRteModuleConfigFoundErrorMessage());
          return null;
        }

        manager = ((Module)osConfig).GetModuleManager();
        List<IMessage> msgs;
        // Builds a typed IRte wrapper from the Rte module's definition. The values are copied into
        // it by the import below, so the wrapper is empty until then.
        var rteConfig = WrapperGenerator.CreateNewModuleClass(rteModConfig.DefinitionFilename,
          rteModConfig.DefinitionReference,
          typeof (IRte),
          manager,
          out msgs) as IRte;
        if (rteConfig == null)
        {
          MessageWrapper.Submit(new PluginNoRteModuleConfigFoundErrorMessage());
          return null;
        }
        EntityImport.Import(rteModConfig, rteConfig, true);
        var startInfoMessage = new PluginStartedInfoMessage(osConfig.GetName());
        startInfoMessage.Submit().SetAsRootContext();
        var trigger = new OsTriggerPlugin(ecuConfig, osConfig, rteConfig);
        completed = trigger.ExecutePlugin();
      }
      catch (Exception exc)
      {
        MessageWrapper.Submit(new InternalErrorErrorMessage(exc.Message));
        completed = false;
      }

      if (completed)
      {
        MessageWrapper.Submit(new PluginOsConfigurationModifiedInfoMessage(osConfig.GetName()));
        MessageForwarder.RemoveContext();
        return osConfig;
      }

      MessageWrapper.Submit(new OSConfigurationGenerationFailedErrorMessage());
      MessageForwarder.RemoveContext();
      return null;
    }

    private bool ExecutePlugin()
    {
      var ret = true;
      // With no OS tasks there is nothing to trigger. This is the only way ExecutePlugin returns
      // false, because TriggerTasks always returns true.
      if (this.wrappedOs.TaskCount == 0)
      {
        MessageWrapper.Submit(new PluginNoOsTasksErrorMessage());
        return false;
      }

      //get tasks specified by Rte
      var rteOsIntProp = rteConfig.GetType().GetProperty("RteOsInteraction");
      if (rteOsIntProp != null)
      {
        var rteOsInteraction = rteOsIntProp.GetValue(rteConfig, null);
        var activations = (IContainerHome)Reflector.GetProperty(rteOsInteraction, "RteUsedOsActivation");
        foreach (IContainerHome activation in activations.Containers)
        {
          var activationTaskRef = (string)Reflector.GetProperty(activation, "RteActivationOsTaskRef");
          if (activationTaskRef == null) continue;
          var cycleTime = (double)Reflector.GetProperty(activation, "RteExpectedTickDuration");
          // This also skips NaN. For duplicate task references, the later activation overwrites
          // the earlier one.
          if (!(cycleTime > 0)) continue;
          taskCycleTimes[activationTaskRef] = (decimal)cycleTime;
        }
      }

      // Must run before the two steps below, which look up counters in counterBaseTimes.
      CalculateCounterBaseTime();
      CheckForTriggering();
      ret &= this.TriggerTasks();
      return ret;
    }

    private void CalculateCounterBaseTime()
    {
      foreach (var counter in this.wrappedOs.Counters)
      {
        var baseTime = counter.GetBaseTime();
        if (baseTime > 0.0m)
        {
          // Add throws if two counters share a ToString() name; the caller's catch turns that into
          // a failed run.
          counterBaseTimes.Add(counter.ToString(), baseTime);
        }
      }
    }

    /// <summary>
    /// Only the first matching alarm for a task is checked, because the task's key is removed right
    /// after.
    /// </summary>
    private void CheckForTriggering()
    {
      if (this.wrappedOs.Alarms.Count == 0 && this.wrappedOs.Counters.Count == 0)
      {
        return;
      }

      decimal time;
      foreach (var alarm in this.wrappedOs.Alarms)
      {
        if (alarm != null && alarm.ActivatesTask)
        {
          var key = alarm.TargetReference;
          if (taskCycleTimes.TryGetValue(key, out time))
          {
            CheckAutostartTimings(alarm, time);
            taskCycleTimes.Remove(key);
          }
        }
      }

    }

    private void CheckAutostartTimings(AlarmWrapper alarm, decimal referenceValue)
    {
      decimal counterBaseTime;
      // An unknown counter only submits an error; counterBaseTime then stays 0 and the checks
      // below still run with it.
      if (!this.counterBaseTimes.TryGetValue(alarm.CounterReference, out counterBaseTime))
      {
        MessageWrapper.Submit(new PluginInvalidCounterReferenceErrorMessage(alarm.GetName()));
      }
      var alarmTime = alarm.GetCycleTime(counterBaseTime);
      // For example, an expected 0.01 against an alarm cycle of 0.02 warns with the target's last
      // path segment, so "/Os/TaskA" gives "TaskA".
      if (alarmTime != null && referenceValue.CompareTo(alarmTime.Value) != 0)
      {
        var names = alarm.TargetReference.Split('/');
        MessageWrapper.Submit(new PluginTriggerTimeMismatchWarningMessage(names[names.Length - 1]));
      }
      var alarmOffset = alarm.GetAlarmTime(counterBaseTime);
      if (alarmOffset != null &&
          Decimal.Remainder(alarmOffset.Value, counterBaseTime) >= 0.000001m)
      {
        var names = alarm.TargetReference.Split('/');
        MessageWrapper.Submit(new PluginTriggerTimeMismatchWarningMessage(names[names.Length - 1]));
      }
    }

    private bool TriggerTasks()
    {
      bool ret = true;

      var defAppMode = this.wrappedOs.GetDefaultAppModeReference();
      var additionalTimeValues = GetAdditionalTimeValues();

      // The default tick is the GCD of all untriggered task cycles plus the Dem, Com and EcuM
      // periods. For example, 0.01, 0.025 and 0.01 give 0.005.
      var defaultBaseTime = DetermineTickDuration(taskCycleTimes.Values.Concat(additionalTimeValues));

      foreach (var taskEntry in this.taskCycleTimes)
      {
        // Picks the first counter, in dictionary order, whose base time divides the cycle time
        // within 1e-6. Counters added earlier in this loop are candidates for later tasks.
        var timerName = this.counterBaseTimes.FirstOrDefault(c => Decimal.Remainder(taskEntry.Value, c.Value) < 0.000001m).Key;
        decimal baseTime;
        if (timerName == null)
        {
          var counter = this.wrappedOs.AddCounter();
          counter.SetBaseTime((double)defaultBaseTime);
          timerName = counter.ToString();
          baseTime = defaultBaseTime;
          this.counterBaseTimes.Add(timerName, defaultBaseTime);
        }
        else
        {
          baseTime = this.counterBaseTimes[timerName];
        }
        var alarm = this.wrappedOs.AddAlarm(taskEntry.Value);
        alarm.CounterReference = timerName;
        alarm.SetActivateTask(taskEntry.Key);
        alarm.SetCycleTime(taskEntry.Value, baseTime, defAppMode);
      }

      // If the default tick duration is not a whole multiple of any counter's base time, add a counter for it
      if (counterBaseTimes.FirstOrDefault(c => Decimal.Remainder(defaultBaseTime, c.Value) < 0.000001m).Key == null)
      {
        var counter = this.wrappedOs.AddCounter();
        counter.SetBaseTime((double)defaultBaseTime);
        var timerName = counter.ToString();
        this.counterBaseTimes.Add(timerName, defaultBaseTime);
      }

      return ret;
    }

    private List<decimal> GetAdditionalTimeValues()
    {
      var ret = new List<decimal>();
      // A missing module, missing parameter or unparsable value yields 0 and is skipped. Only the
      // Dem value is divided by 1000; Com and EcuM are taken unchanged. Modules are matched by a
      // Name suffix.
      TryGetFloatValue(ecuConfig.Modules.FirstOrDefault(p => p.Name.EndsWith("Dem", StringComparison.InvariantCulture)), "DemGeneral/DemTaskTime", out decimal time);
      if (time != 0)
      {
        ret.Add(time / 1000);
      }
      TryGetFloatValue(ecuConfig.Modules.FirstOrDefault(p => p.Name.EndsWith("Com", StringComparison.InvariantCulture)), "ComGeneral/ComConfigurationTimeBase", out time);
      if (time != 0)
      {
        ret.Add(time);
      }
      TryGetFloatValue(ecuConfig.Modules.FirstOrDefault(p => p.Name.EndsWith("EcuM", StringComparison.InvariantCulture)), "EcuMGeneral/EcuMMainFunctionPeriod", out time);
      if (time != 0)
      {
        ret.Add(time);
      }
      return ret;
    }

    private static decimal DetermineTickDuration(IEnumerable<decimal> timeValues)
    {
      // Fallback tick of 0.001 when there are no time values at all.
      decimal gcd = 0.001m;

      if (timeValues.Any())
      {
        uint[] timeValuesInTickDurations;
        gcd = DetermineTickDuration(timeValues, out timeValuesInTickDurations);
      }

      return gcd;
    }

    private static decimal DetermineTickDuration(IEnumerable<decimal> timeValues, out uint[] timeValuesInTickDurations)
    {
      decimal tickDuration;

      // Each value is rounded to 7 decimals and scaled to whole nanoseconds: 0.0100000004 becomes
      // 10,000,000.
      var timeValueInNs = timeValues.Select(value => (ulong)(Math.Round(value, 7, MidpointRounding.AwayFromZero) * 1000000000)).ToArray();
      timeValuesInTickDurations = Enumerable.Repeat(0u, timeValues.Count()).ToArray();

      if (timeValueInNs.Length > 0)
      {
        // Folds the pairwise GCD over all values; a zero value leaves the running result
        // unchanged.
        var gcd = timeValueInNs.Aggregate(GreatestCommonDivisor);
        tickDuration = gcd*0.000000001m;

        for (int j = 0; j < timeValues.Count(); j++)
        {
          var timeValueInTickDurations = timeValueInNs[j] / gcd;
          // Each value must fit in uint ticks. For example, 5 s with a 1 ns tick needs
          // 5,000,000,000 and throws, and the initializer reports that as failure.
          if (timeValueInTickDurations > uint.MaxValue)
          {
            throw new OSBuilderException("Cycle time in counter steps exceeds maximum value!");
          }
          timeValuesInTickDurations[j] = (uint)timeValueInTickDurations;
        }
      }
      else
      {
        // Not reached from the shown caller, which checks Any() before calling.
        tickDuration = Decimal.MaxValue;
      }

      return tickDuration;
    }

    /// <summary>
    /// Euclid's algorithm: (25,000,000, 10,000,000) goes to (10,000,000, 5,000,000), then to
    /// (5,000,000, 0), giving 5,000,000.
    /// </summary>
    private static ulong GreatestCommonDivisor(ulong a, ulong b)
    {
      return b == 0 ? a : GreatestCommonDivisor(b, a % b);
    }

    private static bool TryGetFloatValue(ModuleConfiguration moduleConfiguration, string defRef, out decimal decimalValue)
    {
      var parameterValue = GetParameterByDefinitionReference(moduleConfiguration, defRef);
      double doubleValue;
      // Parses with the invariant culture, so "0.01" reads the same under every system locale. On
      // failure the value is 0, which the callers test instead of the return flag.
      if (parameterValue == null || !Double.TryParse(parameterValue.ValueString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out doubleValue))
      {
        decimalValue = 0;
        return false;
      }

      decimalValue = (decimal)doubleValue;
      return true;
    }

    /// <summary>
    /// Walks a path such as "DemGeneral/DemTaskTime". Every segment but the last selects the first
    /// container at that level whose definition reference ends with it. The last segment selects
    /// the parameter. Paths with fewer than two segments, or any segment without a match, give
    /// null.
    /// </summary>
    private static ParameterValue GetParameterByDefinitionReference(ModuleConfiguration moduleConfiguration, string defRef)
    {

      if (moduleConfiguration == null || String.IsNullOrEmpty(defRef))
        return null;
      var splitPath = defRef.Split('/');
      if (splitPath.Length < 2)
        return null;

      //traverse container hierarchy
      IEnumerable<EcuConfigurationContainer> containers = moduleConfiguration.Container;
      EcuConfigurationContainer current = null;
      for (var i = 0; i < splitPath.Length - 1; i++)
      {
        current = containers.FirstOrDefault(p => p.DefinitionReference.EndsWith(splitPath[i], StringComparison.InvariantCulture));
        if (current == null)
          return null;
        containers = current.SubContainers;
      }

      //get param value
      return current.ParameterValues.FirstOrDefault(p => p.DefinitionReference.EndsWith(splitPath[splitPath.Length - 1]));
    }

  }
}
