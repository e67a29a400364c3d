/*
 * Gives one version-independent view of an OS alarm configuration container that may be any of
 * three alarm interface types, reading and writing its counter reference, activated task, cycle
 * time and alarm time. The constructor fixes an AUTOSAR version, either from the container's
 * runtime type or as passed in. Every member then switches on that version and casts the stored
 * container to the matching interface. Reads of the counter reference, target task, cycle time and
 * alarm time are cached in fields on first use, and the setters write through to the container and
 * then refresh or clear those caches. For two of the versions, times are held in the container as
 * whole ticks and converted to and from time with a caller-supplied base time, while the
 * AUTOSAR_21 branch stores the time value itself.
 */
using System;
using System.Linq;

using torneTec.CmnEcuConfigBaseServices;

using AUTOSAR_2_1_4 = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4;
using torneTec_3_2_1 = torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1;
using AUTOSAR_3_0_2 = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2;


namespace torneTec.SystemDesk.Components.OSBuilder.Internal.Plugin
{
    /// <summary>
    /// Wrapper class for the containers
    ///  AUTOSAR_2_1_4.IOsAlarm
    ///  AUTOSAR_3_0_2.IOsAlarm
    ///  torneTec_3_2_1.IOsAlarm
    /// </summary>
    internal class AlarmWrapper
    {
        /// <summary>
        /// The AUTOSAR version of the wrapped alarm
        /// </summary>
        private readonly AutosarVersion arVersion;

        /// <summary>
        /// The wrapped alarm
        /// </summary>
        private readonly IModuleContainer wrappedAlarm;

        /// <summary>
        /// Stores the counter reference of the container.
        /// </summary>
        private string counterRef;

        /// <summary>
        /// Stores the target task of the container.
        /// </summary>
        private string targetRef;

        /// <summary>
        /// The cycle time of the wrapped alarm
        /// </summary>
        private decimal? cycleTime;

        /// <summary>
        /// The alarm time of the wrapped alarm
        /// </summary>
        private decimal? alarmTime;

        /// <summary>
        /// Gets a value indicating whether the wrapped alarm activates a task.
        /// </summary>
        /// <value><c>true</c> if the wrapped alarm activates a task; otherwise, <c>false</c>.</value>
        internal bool ActivatesTask
        {
            // Read live from the container on every call, not cached, so it reflects a
            // SetActivateTask made through this wrapper as well as changes made to the container
            // by other code. A version outside the three branches yields false.
            get
            {
                bool value = false;
                if (this.arVersion == AutosarVersion.TORNETEC_SIM_32)
                {
                    torneTec_3_2_1.IOsAlarm alarm = (torneTec_3_2_1.IOsAlarm)this.wrappedAlarm;
                    // Only the action choice is compared, so an activate-task action with no child
                    // still gives true here, while TargetReference gives an empty string for the
                    // same alarm.
                    if (alarm.OsAlarmAction.ChoiceOsAlarmAction == torneTec_3_2_1.EnumOsAlarmAction.OsAlarmActivateTask)
                    {
                        value = true;
                    }
                }
                else if (this.arVersion == AutosarVersion.AUTOSAR_21)
                {
                    AUTOSAR_2_1_4.IOsAlarm alarm = (AUTOSAR_2_1_4.IOsAlarm)this.wrappedAlarm;
                    if (alarm.OsAlarmAction.ChoiceOsAlarmAction == AUTOSAR_2_1_4.EnumOsAlarmAction.OsAlarmActivateTask)
                    {
                        value = true;
                    }
                }
                else if (this.arVersion == AutosarVersion.AUTOSAR_30)
                {
                    AUTOSAR_3_0_2.IOsAlarm alarm = (AUTOSAR_3_0_2.IOsAlarm)this.wrappedAlarm;
                    if (alarm.OsAlarmAction.ChoiceOsAlarmAction == AUTOSAR_3_0_2.EnumOsAlarmAction.OsAlarmActivateTask)
                    {
                        value = true;
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Gets or sets the counter reference.
        /// </summary>
        /// <value>The counter reference.</value>
        internal string CounterReference
        {
            get
            {
                // A null field means the reference has not been read yet. If the container itself
                // holds no counter reference, the field stays null and the container is queried
                // again on the next call.
                if (this.counterRef == null)
                {
                    if (this.arVersion == AutosarVersion.TORNETEC_SIM_32)
                    {
                        torneTec_3_2_1.IOsAlarm alarm = (torneTec_3_2_1.IOsAlarm)this.wrappedAlarm;
                        this.counterRef = alarm.OsAlarmCounterRef;
                    }
                    else if (this.arVersion == AutosarVersion.AUTOSAR_21)
                    {
                        AUTOSAR_2_1_4.IOsAlarm alarm = (AUTOSAR_2_1_4.IOsAlarm)this.wrappedAlarm;
                        this.counterRef = alarm.OsAlarmCounterRef;
                    }
                    else if (this.arVersion == AutosarVersion.AUTOSAR_30)
                    {
                        AUTOSAR_3_0_2.IOsAlarm alarm = (AUTOSAR_3_0_2.IOsAlarm)this.wrappedAlarm;
                        this.counterRef = alarm.OsAlarmCounterRef;
                    }
                }

                return this.counterRef;
            }

            set
            {
                // Null or empty values are ignored entirely: neither the container nor the cached
                // field changes, so a reference cannot be cleared through this setter.
                if (!string.IsNullOrEmpty(value))
                {
                    if (this.arVersion == AutosarVersion.TORNETEC_SIM_32)
                    {
                        torneTec_3_2_1.IOsAlarm alarm = (torneTec_3_2_1.IOsAlarm)this.wrappedAlarm;
                        alarm.OsAlarmCounterRef = value;
                    }
                    else if (this.arVersion == AutosarVersion.AUTOSAR_21)
                    {
                        AUTOSAR_2_1_4.IOsAlarm alarm = (AUTOSAR_2_1_4.IOsAlarm)this.wrappedAlarm;
                        alarm.OsAlarmCounterRef = value;
                    }
                    else if (this.arVersion == AutosarVersion.AUTOSAR_30)
                    {
                        AUTOSAR_3_0_2.IOsAlarm alarm = (AUTOSAR_3_0_2.IOsAlarm)this.wrappedAlarm;
                        alarm.OsAlarmCounterRef = value;
                    }

                    // The cache is set after the write, so the getter returns the new value
                    // without reading the container again. For a version outside the three
                    // branches, only this cache changes.
                    this.counterRef = value;
                }
            }
        }

        /// <summary>
        /// Gets the target task reference of the alarm ActivateTasks action.
        /// </summary>
        /// <value>The target reference.</value>
        internal string TargetReference
        {
            get
            {
                if (this.targetRef == null)
                {
                    // Empty string marks the reference as already read for an alarm with another
                    // action or with no activate-task child, so such alarms are not queried again.
                    // Only a child whose own reference is null leaves the cache null and causes a
                    // re-read.
                    this.targetRef = string.Empty;
                    if (this.arVersion == AutosarVersion.TORNETEC_SIM_32)
                    {
                        torneTec_3_2_1.IOsAlarm alarm = (torneTec_3_2_1.IOsAlarm)this.wrappedAlarm;
                        if (alarm.OsAlarmAction.ChoiceOsAlarmAction == torneTec_3_2_1.EnumOsAlarmAction.OsAlarmActivateTask)
                        {
                            // Only the first activate-task child is consulted, and any further
                            // children are ignored.
                            torneTec_3_2_1.IOsAlarmActivateTask child = alarm.OsAlarmAction.OsAlarmActivateTask.FirstOrDefault<torneTec_3_2_1.IOsAlarmActivateTask>();
                            if (child != null)
                            {
                                this.targetRef = child.OsAlarmActivateTaskRef;
                            }
                        }
                    }
                    else if (this.arVersion == AutosarVersion.AUTOSAR_21)
                    {
                        AUTOSAR_2_1_4.IOsAlarm alarm = (AUTOSAR_2_1_4.IOsAlarm)this.wrappedAlarm;
                        if (alarm.OsAlarmAction.ChoiceOsAlarmAction == AUTOSAR_2_1_4.EnumOsAlarmAction.OsAlarmActivateTask)
                        {
                            AUTOSAR_2_1_4.IOsAlarmActivateTask child = alarm.OsAlarmAction.OsAlarmActivateTask.FirstOrDefault<AUTOSAR_2_1_4.IOsAlarmActivateTask>();
                            if (child != null)
                            {
                                this.targetRef = child.OsAlarmActivateTaskRef;
                            }
                        }
                    }
                    else if (this.arVersion == AutosarVersion.AUTOSAR_30)
                    {
                        AUTOSAR_3_0_2.IOsAlarm alarm = (AUTOSAR_3_0_2.IOsAlarm)this.wrappedAlarm;
                        if (alarm.OsAlarmAction.ChoiceOsAlarmAction == AUTOSAR_3_0_2.EnumOsAlarmAction.OsAlarmActivateTask)
                        {
                            AUTOSAR_3_0_2.IOsAlarmActivateTask child = alarm.OsAlarmAction.OsAlarmActivateTask.FirstOrDefault<AUTOSAR_3_0_2.IOsAlarmActivateTask>();
                            if (child != null)
                            {
                                this.targetRef = child.OsAlarmActivateTaskRef;
                            }
                        }
                    }
                }

                return this.targetRef;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmWrapper"/> class for the specified
        /// AUTOSAR alarm container.
        /// </summary>
        /// <param name="container">The alarm container.</param>
        /// <exception cref="System.Exception">
        /// if <paramref name="container"/> is not a supported alarm container.
        /// </exception>
        internal AlarmWrapper(IModuleContainer container)
        {
            // The version comes from the runtime type, and the checks run in this order, so a
            // container implementing more than one of these interfaces is treated as the first
            // match.
            if (container is torneTec_3_2_1.IOsAlarm)
            {
                this.arVersion = AutosarVersion.TORNETEC_SIM_32;
            }
            else if (container is AUTOSAR_2_1_4.IOsAlarm)
            {
                this.arVersion = AutosarVersion.AUTOSAR_21;
            }
            else if (container is AUTOSAR_3_0_2.IOsAlarm)
            {
                this.arVersion = AutosarVersion.AUTOSAR_30;
            }
            else
            {
                // Any other type, and also null (for which every 'is' test is false), ends here.
                throw new Exception("Invalid container object");
            }

            this.wrappedAlarm = container;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmWrapper"/> class for the specified
        /// alarm container adapter with the specified AUTOSAR version.
        /// </summary>
        /// <param name="container">The alarm container.</param>
        /// <param name="arVersion">The AUTOSAR version.</param>
        /// <exception cref="System.Exception">
        /// if <paramref name="container"/> == <c>null</c>.
        /// </exception>
        internal AlarmWrapper(IModuleContainer container, AutosarVersion arVersion)
        {
            // Only null is rejected. The given version is not compared with the container's type,
            // so a mismatch surfaces later as an InvalidCastException in whichever member casts.
            if (container == null)
            {
                throw new Exception("Invalid arguments");
            }

            // With a version outside the three handled values, every member falls through its
            // branches: ActivatesTask gives false, CounterReference null, TargetReference empty,
            // the Get methods null, and the Set methods touch only the cached fields.
            this.arVersion = arVersion;

            this.wrappedAlarm = container;
        }

        /// <summary>
        /// Gets the name of the wrapped alarm.
        /// </summary>
        internal string GetName()
        {
            return this.wrappedAlarm.GetName();
        }

        /// <summary>
        /// Gets the cycle time of the wrapped alarm.
        /// </summary>
        /// <param name="baseTime">Base time</param>
        internal decimal? GetCycleTime(decimal baseTime)
        {
            // The first successful call caches its result, so a later call with a different
            // baseTime returns the value computed with the earlier one until SetCycleTime clears
            // the cache. Without an autostart child nothing is cached and null is returned.
            if (!this.cycleTime.HasValue)
            {
                if (this.arVersion == AutosarVersion.TORNETEC_SIM_32)
                {
                    torneTec_3_2_1.IOsAlarm alarm = (torneTec_3_2_1.IOsAlarm)this.wrappedAlarm;
                    torneTec_3_2_1.IOsAlarmAutostart childAutostart = alarm.OsAlarmAutostart.FirstOrDefault<torneTec_3_2_1.IOsAlarmAutostart>();
                    if (childAutostart != null)
                    {
                        // Here the container holds a whole number of ticks: 10 ticks with baseTime
                        // 0.001 gives 0.010.
                        decimal cycleTimeDecimal = new decimal(childAutostart.OsAlarmCycleTime);
                        this.cycleTime = decimal.Multiply(baseTime, cycleTimeDecimal);
                    }
                }
                else if (this.arVersion == AutosarVersion.AUTOSAR_21)
                {
                    AUTOSAR_2_1_4.IOsAlarm alarm = (AUTOSAR_2_1_4.IOsAlarm)this.wrappedAlarm;
                    AUTOSAR_2_1_4.IOsAlarmAutostart childAutostart = alarm.OsAlarmAutostart.FirstOrDefault<AUTOSAR_2_1_4.IOsAlarmAutostart>();
                    if (childAutostart != null)
                    {
                        // This version stores the cycle time itself, so baseTime is not applied.
                        this.cycleTime = (decimal?)childAutostart.OsAlarmCycleTime;
                    }
                }
                else if (this.arVersion == AutosarVersion.AUTOSAR_30)
                {
                    AUTOSAR_3_0_2.IOsAlarm alarm = (AUTOSAR_3_0_2.IOsAlarm)this.wrappedAlarm;
                    AUTOSAR_3_0_2.IOsAlarmAutostart childAutostart = alarm.OsAlarmAutostart.FirstOrDefault<AUTOSAR_3_0_2.IOsAlarmAutostart>();
                    if (childAutostart != null)
                    {
                        decimal cycleTimeDecimal = new decimal(childAutostart.OsAlarmCycleTime);
                        this.cycleTime = decimal.Multiply(baseTime, cycleTimeDecimal);
                    }
                }
            }

            // Null means there is no autostart child, or the version matched no branch.
            return this.cycleTime;
        }

        /// <summary>
        /// Sets the cycle time for the cyclic alarm.
        /// </summary>
        /// <param name="sampleTime">Sample time.</param>
        /// <param name="baseTime">Base time.</param>
        /// <param name="defaultModeRef">Default mode reference.</param>
        internal void SetCycleTime(decimal sampleTime, decimal baseTime, string defaultModeRef)
        {
            if (this.arVersion == AutosarVersion.TORNETEC_SIM_32)
            {
                torneTec_3_2_1.IOsAlarm alarm = (torneTec_3_2_1.IOsAlarm)this.wrappedAlarm;
                // Only the first autostart child is edited. If none exists, one named
                // OsAlarmAutostart0 is created, so repeated calls do not add further children.
                torneTec_3_2_1.IOsAlarmAutostart childAutostart = alarm.OsAlarmAutostart.FirstOrDefault() ??
                    alarm.OsAlarmAutostart.AddNew("OsAlarmAutostart0");

                // Converts the sample time to ticks, rounding halves to the even neighbour. For
                // example, sampleTime 0.01 with baseTime 0.001 gives 10, and sampleTime 0.0025
                // gives 2.5, which rounds to 2. A baseTime of 0 throws DivideByZeroException.
                decimal cycleTimeDecimal = decimal.Round(decimal.Divide(sampleTime, baseTime), MidpointRounding.ToEven);
                // The alarm starts relative to the moment it is armed, with an alarm time of 0
                // ticks.
                childAutostart.OsAlarmAutostartType = torneTec_3_2_1.EnumOsAlarmAutostartType.RELATIVE;
                childAutostart.OsAlarmAlarmTime = 0;
                // After rounding no fraction remains, and ToInt64 throws OverflowException only if
                // the tick count exceeds the long range.
                childAutostart.OsAlarmCycleTime = decimal.ToInt64(cycleTimeDecimal);
                // The mode reference is added only when missing, so repeated calls do not
                // duplicate it.
                if (!childAutostart.OsAlarmAppModeRef.Contains(defaultModeRef))
                {
                    childAutostart.OsAlarmAppModeRef.Add(defaultModeRef);
                }
            }
            else if (this.arVersion == AutosarVersion.AUTOSAR_21)
            {
                AUTOSAR_2_1_4.IOsAlarm alarm = (AUTOSAR_2_1_4.IOsAlarm)this.wrappedAlarm;
                AUTOSAR_2_1_4.IOsAlarmAutostart childAutostart = alarm.OsAlarmAutostart.FirstOrDefault() ??
                    alarm.OsAlarmAutostart.AddNew("OsAlarmAutostart0");

                // This version keeps the sample time unconverted. baseTime is unused in this
                // branch, and the autostart type is left as it was.
                childAutostart.OsAlarmCycleTime = decimal.ToDouble(sampleTime);
                if (!childAutostart.OsAlarmAppModeRef.Contains(defaultModeRef))
                {
                    childAutostart.OsAlarmAppModeRef.Add(defaultModeRef);
                }
                // Alarm time is set to 0, as in the other branches.
                childAutostart.OsAlarmAlarmTime = 0;
            }
            else if (this.arVersion == AutosarVersion.AUTOSAR_30)
            {
                AUTOSAR_3_0_2.IOsAlarm alarm = (AUTOSAR_3_0_2.IOsAlarm)this.wrappedAlarm;
                AUTOSAR_3_0_2.IOsAlarmAutostart childAutostart = alarm.OsAlarmAutostart.FirstOrDefault() ??
                    alarm.OsAlarmAutostart.AddNew("OsAlarmAutostart0");

                // Same tick conversion and half-to-even rounding as the TORNETEC_SIM_32 branch,
                // with the same divide-by-zero case.
                decimal cycleTimeDecimal = decimal.Round(decimal.Divide(sampleTime, baseTime), MidpointRounding.ToEven);
                childAutostart.OsAlarmAutostartType = AUTOSAR_3_0_2.EnumOsAlarmAutostartType.RELATIVE;
                childAutostart.OsAlarmAlarmTime = 0;
                childAutostart.OsAlarmCycleTime = decimal.ToInt64(cycleTimeDecimal);
                if (!childAutostart.OsAlarmAppModeRef.Contains(defaultModeRef))
                {
                    childAutostart.OsAlarmAppModeRef.Add(defaultModeRef);
                }
            }

            // Both caches are cleared rather than refilled, because the stored ticks can differ
            // from sampleTime after rounding and depend on the baseTime the next Get call
            // supplies. The alarm time is cleared too, since every branch reset it to 0.
            this.cycleTime = null;
            this.alarmTime = null;
        }

        /// <summary>
        /// Gets the alarm time of the wrapped alarm.
        /// </summary>
        /// <param name="baseTime">Base time</param>
        internal decimal? GetAlarmTime(decimal baseTime)
        {
            // Cached like the cycle time: the baseTime of the first successful call wins until
            // SetCycleTime clears the field.
            if (!this.alarmTime.HasValue)
            {
                if (this.arVersion == AutosarVersion.TORNETEC_SIM_32)
                {
                    torneTec_3_2_1.IOsAlarm alarm = (torneTec_3_2_1.IOsAlarm)this.wrappedAlarm;
                    torneTec_3_2_1.IOsAlarmAutostart childAutostart = alarm.OsAlarmAutostart.FirstOrDefault<torneTec_3_2_1.IOsAlarmAutostart>();
                    if (childAutostart != null)
                    {
                        // Alarm time in ticks multiplied by baseTime. Directly after SetCycleTime
                        // this is 0 ticks, giving 0.
                        decimal alarmTimeDecimal = new decimal(childAutostart.OsAlarmAlarmTime);
                        this.alarmTime = decimal.Multiply(baseTime, alarmTimeDecimal);
                    }
                }
                else if (this.arVersion == AutosarVersion.AUTOSAR_21)
                {
                    AUTOSAR_2_1_4.IOsAlarm alarm = (AUTOSAR_2_1_4.IOsAlarm)this.wrappedAlarm;
                    AUTOSAR_2_1_4.IOsAlarmAutostart childAutostart = alarm.OsAlarmAutostart.FirstOrDefault<AUTOSAR_2_1_4.IOsAlarmAutostart>();
                    if (childAutostart != null)
                    {
                        // This version stores the alarm time as a time value, so baseTime is not
                        // applied.
                        this.alarmTime = (decimal?)childAutostart.OsAlarmAlarmTime;
                    }
                }
                else if (this.arVersion == AutosarVersion.AUTOSAR_30)
                {
                    AUTOSAR_3_0_2.IOsAlarm alarm = (AUTOSAR_3_0_2.IOsAlarm)this.wrappedAlarm;
                    AUTOSAR_3_0_2.IOsAlarmAutostart childAutostart = alarm.OsAlarmAutostart.FirstOrDefault<AUTOSAR_3_0_2.IOsAlarmAutostart>();
                    if (childAutostart != null)
                    {
                        decimal alarmTimeDecimal = new decimal(childAutostart.OsAlarmAlarmTime);
                        this.alarmTime = decimal.Multiply(baseTime, alarmTimeDecimal);
                    }
                }
            }

            return this.alarmTime;
        }

        /// <summary>
        /// Sets the target task reference of the wrapped alarm.
        /// </summary>
        /// <param name="targetedTask">Targeted task container.</param>
        internal void SetActivateTask(string targetedTask)
        {
            // Every branch writes the same three things in order: the action choice, the first
            // activate-task child, and that child's task reference.
            if (this.arVersion == AutosarVersion.TORNETEC_SIM_32)
            {
                torneTec_3_2_1.IOsAlarm alarm = (torneTec_3_2_1.IOsAlarm)this.wrappedAlarm;
                // The action choice is switched first so that ActivatesTask and TargetReference
                // find the activate-task action afterwards.
                alarm.OsAlarmAction.ChoiceOsAlarmAction = torneTec_3_2_1.EnumOsAlarmAction.OsAlarmActivateTask;
                // Reuses the first activate-task child or creates one named OsAlarmActivateTask0.
                // The existing reference is overwritten, not appended to.
                torneTec_3_2_1.IOsAlarmActivateTask child = alarm.OsAlarmAction.OsAlarmActivateTask.FirstOrDefault() ??
                    alarm.OsAlarmAction.OsAlarmActivateTask.AddNew("OsAlarmActivateTask0");
                child.OsAlarmActivateTaskRef = targetedTask;
            }
            else if (this.arVersion == AutosarVersion.AUTOSAR_21)
            {
                AUTOSAR_2_1_4.IOsAlarm alarm = (AUTOSAR_2_1_4.IOsAlarm)this.wrappedAlarm;
                alarm.OsAlarmAction.ChoiceOsAlarmAction = AUTOSAR_2_1_4.EnumOsAlarmAction.OsAlarmActivateTask;
                AUTOSAR_2_1_4.IOsAlarmActivateTask child = alarm.OsAlarmAction.OsAlarmActivateTask.FirstOrDefault() ??
                    alarm.OsAlarmAction.OsAlarmActivateTask.AddNew("OsAlarmActivateTask0");
                child.OsAlarmActivateTaskRef = targetedTask;
            }
            else if (this.arVersion == AutosarVersion.AUTOSAR_30)
            {
                AUTOSAR_3_0_2.IOsAlarm alarm = (AUTOSAR_3_0_2.IOsAlarm)this.wrappedAlarm;
                alarm.OsAlarmAction.ChoiceOsAlarmAction = AUTOSAR_3_0_2.EnumOsAlarmAction.OsAlarmActivateTask;
                AUTOSAR_3_0_2.IOsAlarmActivateTask child = alarm.OsAlarmAction.OsAlarmActivateTask.FirstOrDefault() ??
                    alarm.OsAlarmAction.OsAlarmActivateTask.AddNew("OsAlarmActivateTask0");
                child.OsAlarmActivateTaskRef = targetedTask;
            }

            // The cache is updated directly rather than cleared, so TargetReference returns
            // targetedTask without reading the container. A null argument leaves the cache null,
            // so the next read goes back to the container.
            this.targetRef = targetedTask;
        }

        public override string ToString()
        {
            // Delegates to the wrapped container's own text.
            return this.wrappedAlarm.ToString();
        }
    }
}
