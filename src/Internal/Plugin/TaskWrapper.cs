/*
 * Wraps an OS task configuration container that comes in one of three version-specific forms and
 * gives callers one version-neutral way to read and write its name, priority and scheduling. The
 * version is fixed at construction, either detected from the container's interface or passed in.
 * The priority and schedule accessors switch on it to cast the container to the matching
 * interface. Both constructors also set the task's activation count to 1. SetTaskType and
 * SetSampleTime use reflection on an RTE configuration: they find or create the activation entry
 * whose task reference string equals the task's path, then write one value into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using torneTec.SystemDesk.Components.OSBuilder.Messages;
using torneTec.SystemDesk.Entities.EntityFoundation.Core;
using torneTec.SystemDesk.Entities.SoftwareSystems;
using torneTec.SystemDesk.Components.OSBuilder.Internal;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Components.OSBuilder.Exceptions;
using torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent;
using torneTec.SystemDesk.Components.OSBuilder.Properties;
using torneTec.CmnEcuConfigBaseServices;
using System.Reflection;
using torneTec.SystemDesk.Components.OSBuilder.Rte.AUTOSAR_3_1_2;
using torneTec.SystemDesk.Components.OSBuilder.Rte;

namespace torneTec.SystemDesk.Components.OSBuilder.Internal.Plugin
{
    internal class TaskWrapper
    {
        /// <summary>
        /// Set once by a constructor and never changed. It decides which version-specific IOsTask
        /// interface osTask is cast to in Priority and OSTaskSchedule, so it must match the
        /// interface the container really implements.
        /// </summary>
        private readonly AutosarVersion arVersion;

        /// <summary>
        /// The member names matter: SetTaskType looks up a field of the same name (BASIC or
        /// EXTENDED) on the RTE's task type enum, so renaming a member makes that lookup find
        /// nothing and nothing is written.
        /// </summary>
        internal enum TaskType { BASIC = 0, EXTENDED = 1};
        /// <summary>
        /// OSTaskSchedule translates this to and from each version's EnumOsTaskSchedule by member
        /// name, not by number.
        /// </summary>
        internal enum ScheduleType { FULL = 0, NON = 1 };

        /// <summary>
        /// Name and FullPath use this container directly; the other members cast it according to
        /// arVersion.
        /// </summary>
        private readonly IModuleContainer osTask;

        /// <summary>
        /// Detects the version by testing the container against each IOsTask interface in turn, and
        /// the first match wins. A container implementing several of them would therefore be
        /// treated as the torneTec_3_2_1 form.
        /// </summary>
        internal TaskWrapper(IModuleContainer task)
        {
            if (task is torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.IOsTask)
            {
                // Assigning OsTaskActivation changes the caller's container: wrapping a task sets
                // its activation count to 1.
                arVersion = AutosarVersion.TORNETEC_SIM_32;
                (task as torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.IOsTask).OsTaskActivation = 1;
            }
            else if (task is torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.IOsTask)
            {
                arVersion = AutosarVersion.AUTOSAR_21;
                (task as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.IOsTask).OsTaskActivation = 1;
            }
            else if (task is torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.IOsTask)
            {

                arVersion = AutosarVersion.AUTOSAR_30;
                (task as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.IOsTask).OsTaskActivation = 1;
            }
            else
            {
                // Also reached for a null container, because every is test is false for null.
                throw new Exception("Invalid container object");
            }

            osTask = task;
        }

        /// <summary>
        /// Trusts the given version instead of detecting it. The container must implement that
        /// version's IOsTask interface; otherwise the as cast yields null and setting
        /// OsTaskActivation throws a NullReferenceException. A version outside the three listed
        /// throws after arVersion and osTask have already been assigned.
        /// </summary>
        internal TaskWrapper(IModuleContainer task, AutosarVersion version)
        {
            if (null == task)
            {
                throw new Exception("Invalid container object");
            }

            arVersion = version;
            osTask = task;

            if (version == AutosarVersion.TORNETEC_SIM_32)
            {
                (task as torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.IOsTask).OsTaskActivation = 1;
            }
            else if (version == AutosarVersion.AUTOSAR_21)
            {
                (task as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.IOsTask).OsTaskActivation = 1;
            }
            else if (version == AutosarVersion.AUTOSAR_30)
            {
                (task as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.IOsTask).OsTaskActivation = 1;
            }
            else
            {
                throw new Exception("Invalid container object");
            }
        }

        public string Name
        {
            get
            {
                return osTask.GetName();
            }
            set
            {
                osTask.SetName(value);
            }
        }

        /// <summary>
        /// Uses the container's ToString as its path. SetTaskType and SetSampleTime compare this
        /// same string with RteActivationOsTaskRef values, so entries match only when their
        /// references are stored in this format.
        /// </summary>
        public string FullPath
        {
            get
            {
                return osTask.ToString();
            }
        }

        /// <summary>
        /// Stored as long. The setter does nothing for a version outside the three cases, while the
        /// getter falls back to the AUTOSAR_3_0_2 interface for any unlisted version.
        /// </summary>
        public long Priority
        {
            set
            {
                switch (arVersion)
                {
                    case AutosarVersion.TORNETEC_SIM_32:
                        (osTask as torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.IOsTask).OsTaskPriority = value;
                        break;
                    case AutosarVersion.AUTOSAR_21:
                        (osTask as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.IOsTask).OsTaskPriority = value;
                        break;
                    case AutosarVersion.AUTOSAR_30:
                        (osTask as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.IOsTask).OsTaskPriority = value;
                        break;
                }
            }
            get
            {
                switch (arVersion)
                {
                    case AutosarVersion.TORNETEC_SIM_32:
                        return (osTask as torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.IOsTask).OsTaskPriority;
                    case AutosarVersion.AUTOSAR_21:
                        return (osTask as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.IOsTask).OsTaskPriority;
                    case AutosarVersion.AUTOSAR_30:
                    default:
                        return (osTask as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.IOsTask).OsTaskPriority;
                }
            }
        }

        /// <summary>
        /// The setter maps FULL and NON to the same-named member of the version's
        /// EnumOsTaskSchedule and leaves the container unchanged for an unlisted version.
        /// </summary>
        public ScheduleType OSTaskSchedule
        {
            set
            {
                switch (value)
                {
                    case ScheduleType.FULL:
                        switch (arVersion)
                        {
                            case AutosarVersion.TORNETEC_SIM_32:
                                (osTask as torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.IOsTask).OsTaskSchedule = torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.EnumOsTaskSchedule.FULL;
                                break;
                            case AutosarVersion.AUTOSAR_21:
                                (osTask as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.IOsTask).OsTaskSchedule = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.EnumOsTaskSchedule.FULL;
                                break;
                            case AutosarVersion.AUTOSAR_30:
                                (osTask as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.IOsTask).OsTaskSchedule = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.EnumOsTaskSchedule.FULL;
                                break;
                            default:
                                break;
                        }
                        break;
                    case ScheduleType.NON:
                        switch (arVersion)
                        {
                            case AutosarVersion.TORNETEC_SIM_32:
                                (osTask as torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.IOsTask).OsTaskSchedule = torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.EnumOsTaskSchedule.NON;
                                break;
                            case AutosarVersion.AUTOSAR_21:
                                (osTask as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.IOsTask).OsTaskSchedule = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.EnumOsTaskSchedule.NON;
                                break;
                            case AutosarVersion.AUTOSAR_30:
                                (osTask as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.IOsTask).OsTaskSchedule = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.EnumOsTaskSchedule.NON;
                                break;
                            default:
                                break;
                        }
                        break;
                }
            }
            // Maps back the other way. Any schedule value other than FULL or NON in the container
            // throws, and an unlisted version is read through the AUTOSAR_3_0_2 interface.
            get
            {
                switch (arVersion)
                {
                    case AutosarVersion.TORNETEC_SIM_32:
                        switch ((osTask as torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.IOsTask).OsTaskSchedule)
                        {
                            case torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.EnumOsTaskSchedule.FULL:
                                return ScheduleType.FULL;
                            case torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.EnumOsTaskSchedule.NON:
                                return ScheduleType.NON;
                            default:
                                throw new Exception("Unknown task schedule");
                        }
                    case AutosarVersion.AUTOSAR_21:
                        switch ((osTask as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.IOsTask).OsTaskSchedule)
                        {
                            case torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.EnumOsTaskSchedule.FULL:
                                return ScheduleType.FULL;
                            case torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.EnumOsTaskSchedule.NON:
                                return ScheduleType.NON;
                            default:
                                throw new Exception("Unknown task schedule");
                        }
                    case AutosarVersion.AUTOSAR_30:
                    default:
                        switch ((osTask as torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.IOsTask).OsTaskSchedule)
                        {
                            case torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.EnumOsTaskSchedule.FULL:
                                return ScheduleType.FULL;
                            case torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.EnumOsTaskSchedule.NON:
                                return ScheduleType.NON;
                            default:
                                throw new Exception("Unknown task schedule");
                        }
                }
            }
        }

        /// <summary>
        /// Records in the RTE configuration whether this task is expected to be BASIC or EXTENDED.
        /// It reads RteOsInteraction and takes its RteUsedOsActivation container home. It then
        /// finds the first activation whose RteActivationOsTaskRef equals FullPath, or adds one
        /// named after the task, and sets that entry's RteExpectedTaskType to the same-named enum
        /// member.
        /// </summary>
        internal void SetTaskType(TaskType taskType, IRte rteConfig)
        {
            // The property is looked up on the runtime type, so an RTE configuration type without
            // RteOsInteraction makes the whole method do nothing.
            PropertyInfo p = rteConfig.GetType().GetProperty("RteOsInteraction");

            if (p != null)
            {
                object osInteraction = p.GetValue(rteConfig, null);

                string taskPath = osTask.ToString();

                // Must resolve to an IContainerHome; if the as cast yields null, reading
                // Containers throws.
                IContainerHome activationCont = Reflector.GetProperty(osInteraction, "RteUsedOsActivation") as IContainerHome;

                IEnumerable<IContainerHome> activations = activationCont.Containers;

                // Compares plain path strings; when several entries match, only the first is
                // updated.
                IContainerHome activation = activations.FirstOrDefault(container => taskPath == (string)Reflector.GetProperty(container, "RteActivationOsTaskRef"));

                if (null == activation)
                {
                    activation = Reflector.CallMethod(activationCont, "AddNew", new object[] { osTask.GetName() }) as IContainerHome;
                }

                // The current value is read only to learn the enum type of RteExpectedTaskType. It
                // must not be null, since GetType is called on it.
                object expectedTaskTypeProp = Reflector.GetProperty(activation, "RteExpectedTaskType");

                // Activator.CreateInstance on an enum type yields its zero value, which serves
                // only as an instance to read the static field from.
                Enum enumValue = (Enum)Activator.CreateInstance(expectedTaskTypeProp.GetType());
                // Looks up the enum member named like taskType; for example, TaskType.EXTENDED
                // finds the field EXTENDED. If that member does not exist, nothing is written.
                FieldInfo taskTypeField = enumValue.GetType().GetField(taskType.ToString());
                if (taskTypeField != null)
                {
                    // The unboxing cast to int requires the enum's underlying type to be int.
                    // Enum.ToObject then turns the number back into a value of that enum type for
                    // the reflective setter.
                    int value = (int)taskTypeField.GetValue(enumValue);

                    object enumNewValue = Enum.ToObject(enumValue.GetType(), value);
                    
                    Reflector.SetProperty(activation, "RteExpectedTaskType", enumNewValue);
                }
            }
        }

        /// <summary>
        /// Writes sampleTime into RteExpectedTickDuration of this task's activation entry, which is
        /// found or created the same way as in SetTaskType. Nothing happens when the RTE
        /// configuration type has no RteOsInteraction property.
        /// </summary>
        internal void SetSampleTime(double sampleTime, IRte rteConfig)
        {
            PropertyInfo p = rteConfig.GetType().GetProperty("RteOsInteraction");

            if (p != null)
            {
                object osInteraction = p.GetValue(rteConfig, null);
                
                string taskPath = osTask.ToString();

                IContainerHome activationCont = Reflector.GetProperty(osInteraction, "RteUsedOsActivation") as IContainerHome;

                IContainerHome activation = activationCont.Containers.FirstOrDefault(container => taskPath == (string)Reflector.GetProperty(container, "RteActivationOsTaskRef"));

                if (null == activation)
                {
                    activation = Reflector.CallMethod(activationCont, "AddNew", new object[] { osTask.GetName() }) as IContainerHome;
                    // Storing the path as the task reference lets later calls of either method
                    // find this entry instead of adding another.
                    Reflector.SetProperty(activation, "RteActivationOsTaskRef", taskPath);
                }
                
                Reflector.SetProperty(activation, "RteExpectedTickDuration", sampleTime);
            }
        }
    }
}
