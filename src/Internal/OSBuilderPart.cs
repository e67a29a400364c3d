/*
 * Builds a runnable-to-task schedule for an ECU configuration. It finds the Os, Rte and optional
 * SchM module configurations, deletes the OsTask containers that runnables are currently mapped
 * to, and runs the Rte and SchM update plugins. It then loads Os and Rte into temporary wrapper
 * modules and builds a dependency graph, from which TaskCreator creates tasks and Scheduler maps
 * and orders runnables. The resulting runnable entity mappings and priority changes are written
 * into the temporary Rte and task objects, and both modules are exported back. Progress and errors
 * go through the static MessageWrapper, whose message context is set at the start of each run and
 * flushed on every return path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using torneTec.CmnEcuConfigBaseServices;
using torneTec.CmnEcuConfigBaseServices.Collections;
using torneTec.SystemDesk.Components.OSBuilder.Exceptions;
using torneTec.SystemDesk.Components.OSBuilder.Internal;
using torneTec.SystemDesk.Components.OSBuilder.Internal.Plugin;
using torneTec.SystemDesk.Components.OSBuilder.Messages;
using torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1;
using torneTec.SystemDesk.Components.OSBuilder.Rte.AUTOSAR_3_1_2;
using torneTec.SystemDesk.Core;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;
using torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour;
using torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent;
using torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport;

namespace torneTec.SystemDesk.Components.OSBuilder.Internal
{
    /// <summary>
    /// Generates a task configuration from a runnable configuration.
    /// </summary>
    internal class OSBuilderPart : IOSBuilder
    {
        #region Constructor

        #endregion

        #region Private Fields
        // used bar keeper part
        IBarKeeper rpBarKeeper;

        // used project manager part
        IProjectManager rpProjectManager;

        // the context Ecu configuration
        EcuConfiguration contextEcuConfiguration;

        #endregion

        #region Properties     
        /// <summary>
        /// The BarKeeper part.
        /// </summary>
        public IBarKeeper RpBarKeeper
        {
            get { return rpBarKeeper; }
            set { rpBarKeeper = value; }
        }

        /// <summary>
        /// The ProjectManager part.
        /// </summary>
        public IProjectManager RpProjectManager
        {
            get { return rpProjectManager; }
            set { rpProjectManager = value; }
        }

        /// <summary>
        /// The BswPluginManager part.
        /// </summary>
        public IBswPluginManager RpBswPluginManager { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// This method is called by the part after initial construction
        /// </summary>
        internal void Init()
        {
        }

        /// <summary>
        /// Plugin wrapper in VET.
        /// </summary>
        public IModule InitializeOsConfigurationForVet(IOs osConfig, EcuConfiguration ecuConfig, PluginMessageMode messageMode)
        {
            // Delegates directly to the static OsTriggerPlugin; this part adds no state of its own
            // to the call.
            return OsTriggerPlugin.InitializeOsConfigurationForVet(osConfig, ecuConfig, messageMode);
        }

        /// <summary>
        /// Generates the runnable schedule.
        /// </summary>
        /// <param name="ecuConfiguration">The ECU configuration.</param>
        /// <returns>True in case of success</returns>
        public bool GenerateRunnableSchedule(EcuConfiguration ecuConfiguration)
        {
            // Non-interactive overload: messages are only submitted by MessageWrapper, never shown
            // in a dialog.
            return GenerateRunnableSchedule(ecuConfiguration, false);
        }

        /// <summary>
        /// Generates the runnable schedule.
        /// </summary>
        /// <param name="ecuConfiguration">The ECU configuration.</param>
        /// <param name="runsInteractive">If set to true UI (eg. Error Dialogs) can be displayed</param>
        /// <returns>True in case of success</returns>
        public bool GenerateRunnableSchedule(EcuConfiguration ecuConfiguration, bool runsInteractive)
        {
            // Any OSBuilderException or other exception from the steps below becomes an error
            // message and a false result, so callers only ever see the boolean.
            try
            {
                // initialize the static message wrapper
                MessageWrapper.Init(runsInteractive);
                // A fresh info message becomes the root context, so every later Submit is added to
                // it as a child and shown together; each exit path below must call Flush to submit
                // and clear it.
                MessageWrapper.MessageContext = new GeneratingScheduleInfoMessage();

                // A null argument keeps the previously stored configuration, which is non-null
                // only if an earlier run returned before the field was cleared at the end.
                if (ecuConfiguration != null)
                {
                    // save the ecu configuration in a context field
                    this.contextEcuConfiguration = ecuConfiguration;
                }

                if (contextEcuConfiguration == null)
                {
                    MessageWrapper.Submit(new PluginNoEcuFoundErrorMessage());
                    MessageWrapper.Flush(false);
                    return false;
                }

                // get the mandatory module configurations
                ModuleConfiguration osModuleConfiguration = contextEcuConfiguration.Modules.FirstOrDefault(p => p.DefinitionReference.EndsWith("Os"));
                // Modules are matched by the suffix of their definition reference and the first
                // match is used; a missing Os or Rte module aborts with an error message and
                // false.
                if (osModuleConfiguration == null)
                {
                    MessageWrapper.Submit(new PluginNoModuleConfigFoundErrorMessage());
                    MessageWrapper.Flush(false);
                    return false;
                }

                ModuleConfiguration rteModuleConfiguration = contextEcuConfiguration.Modules.FirstOrDefault(p => p.DefinitionReference.EndsWith("Rte"));
                if (rteModuleConfiguration == null)
                {
                    MessageWrapper.Submit(new PluginNoRteModuleConfigFoundErrorMessage());
                    MessageWrapper.Flush(false);
                    return false;
                }

                // SchM is optional; when no module reference ends in "SchM" the SchM update plugin
                // step is skipped.
                ModuleConfiguration schmConfig = contextEcuConfiguration.Modules.FirstOrDefault(p => p.DefinitionReference.EndsWith("SchM"));

                //////////////////////////////////////////
                // UPDATE RTE/SCHM CONFIGURATION        //
                //////////////////////////////////////////

                // get the names of the tasks runnables are mapped to
                List<string> mappedRunnables =
                    (from t in rteModuleConfiguration.Container
                     where t.DefinitionReference.EndsWith("SwComponentInstance")
                     from subc in t.SubContainers
                     where subc.DefinitionReference.EndsWith("RunnableEntityMapping")
                     from rv in subc.ReferenceValues
                     where rv.DefinitionReference.EndsWith("MappedToTaskRef") && rv.ValueReference.TargetObject != null
                     select rv.ValueReference.TargetObject.Name).ToList();

                // The list above holds the names of the tasks referenced by MappedToTaskRef
                // values, built before this loop so deletions cannot change it. The loop runs
                // backwards so RemoveAt does not shift indices still to be visited. A container is
                // removed only if its reference ends in OsTask and its name equals a listed name
                // ignoring case, e.g. list {Task_A} removes an OsTask named task_a but keeps any
                // other container type named Task_A.
                for (int i = osModuleConfiguration.Container.Count - 1; i >= 0; i--)
                {
                    // delete the mapped OsTask container
                    EcuConfigurationContainer taskContainer = osModuleConfiguration.Container[i];
                    bool isMapped = mappedRunnables.Any(t => t.Equals(taskContainer.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (isMapped && taskContainer.DefinitionReference.EndsWith("OsTask"))
                    {
                        osModuleConfiguration.Container.RemoveAt(i);
                    }
                }

                // The Rte update plugin runs after the mapped tasks are deleted and before the Rte
                // is imported into the temporary wrapper below.
                RpBswPluginManager.RunBswPlugin(rteModuleConfiguration, "Update Rte Configuration");
                if (schmConfig != null)
                {
                    // The plugin names are copied into a list; only the first name starting with
                    // "Update SchM Configuration" is run, then the loop stops.
                    List<string> plugins = new List<string>(RpBswPluginManager.GetBswPlugins(schmConfig));
                    foreach (string pluginName in plugins)
                    {
                        if (!string.IsNullOrEmpty(pluginName) && pluginName.StartsWith("Update SchM Configuration"))
                        {
                            RpBswPluginManager.RunBswPlugin(schmConfig, pluginName);
                            break;
                        }
                    }
                }

                //////////////////////////////////////////
                // CREATE TEMP CONFIGURATIONS           //
                //////////////////////////////////////////

                ModuleManager manager = new CmnEcuConfigBaseServices.ModuleManager();

                // create config for rte
                List<CmnEcuConfigBaseServices.Messages.IMessage> messages;
                // Creates an empty wrapper module typed as IRte from the Rte definition file and
                // reference; any message produced counts as failure, even if a module was
                // returned.
                IModule temporary = WrapperGenerator.CreateNewModuleClass(rteModuleConfiguration.DefinitionFilename,
                                                                                     rteModuleConfiguration.DefinitionReference,
                                                                                     typeof(IRte),
                                                                                     manager,
                                                                                     out messages);
                // The as-cast yields null when the created module does not implement IRte, which
                // is checked after the messages.
                IRte tempRteConfiguration = temporary as IRte;

                // check messages
                if (messages.Count != 0)
                {
                    foreach (var message in messages)
                    {
                        // Each creation message is converted and added under the context message,
                        // followed by a summary error, so all of them appear together on Flush.
                        MessageWrapper.Submit(message.ToRawMessage());
                    }

                    MessageWrapper.Submit(new InternalErrorErrorMessage("Creating Rte Configuration failed."));
                    MessageWrapper.Flush(false);
                    return false;
                }

                // check rte configuration
                if (tempRteConfiguration == null)
                {
                    MessageWrapper.Submit(new InternalErrorErrorMessage("Creating Rte Configuration failed."));
                    MessageWrapper.Flush(false);
                    return false;
                }

                // import existing rte configuration
                EntityImport.Import(rteModuleConfiguration, tempRteConfiguration, true);

                // clear existing mapping
                foreach (var swcInstance in tempRteConfiguration.SwComponentInstance)
                {
                    // Removes every existing mapping in the temporary Rte, going backwards so
                    // indices stay valid; CreateRunnableMappings adds the new ones later, and the
                    // export replaces the old set.
                    for (int i = swcInstance.RunnableEntityMapping.Count - 1; i >= 0; i--)
                    {
                        swcInstance.RunnableEntityMapping.RemoveAt(i);
                    }
                }

                // get type for os
                // standard
                Type osConfigurationType = typeof(IOs);
                // not standard
                if (!string.IsNullOrEmpty(osModuleConfiguration.DefinitionReference) &&
                    osModuleConfiguration.DefinitionReference.ToLower() != "/tornetec_sim/os")
                {
                    // Any definition reference other than "/tornetec_sim/os" (compared
                    // lower-cased) selects the AUTOSAR 3.0.2 interface; an empty or null reference
                    // keeps the unqualified IOs.
                    osConfigurationType = typeof(torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2.IOs);
                    // GetAutosarVersion reads the definition file and switches to the 2.1.4
                    // interface for a 2.x namespace; if the file is missing it throws, which ends
                    // the run as a mapping failure.
                    if (GetAutosarVersion(osModuleConfiguration) == AutosarVersion.AUTOSAR_21)
                    {
                        osConfigurationType = typeof(torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4.IOs);
                    }
                }

                // create config
                IModule tempOsConfiguration = WrapperGenerator.CreateNewModuleClass(osModuleConfiguration.DefinitionFilename,
                                                                                   osModuleConfiguration.DefinitionReference,
                                                                                   osConfigurationType,
                                                                                   manager,
                                                                                   out messages);

                // check messages
                if (messages.Count != 0)
                {
                    // As with the Rte, creation messages are collected under the context and the
                    // run stops with false.
                    foreach (var message in messages)
                    {
                        MessageWrapper.Submit(message.ToRawMessage());
                    }

                    MessageWrapper.Submit(new InternalErrorErrorMessage("Creating OS Configuration failed."));
                    MessageWrapper.Flush(false);
                    return false;
                }

                // import existing os configuration
                EntityImport.Import(osModuleConfiguration, tempOsConfiguration, true);

                // create temp os wrapper object
                OsWrapper tempConfig = new OsWrapper(tempOsConfiguration);

                ///////////////////////////////////
                // CREATE DEPENDENCY GRAPH       //
                ///////////////////////////////////

                // create dependency graph
                DependencyGraph dependencyGraph = new DependencyGraph(this.contextEcuConfiguration);
                // The flag is true only when the Rte definition reference is exactly
                // "/torneTec/Rte", compared case-sensitively; the graph itself is built from the
                // stored ECU configuration, not from the temporary modules.
                dependencyGraph.CreateRunnables(tempRteConfiguration.DefinitionReference.Equals("/torneTec/Rte", StringComparison.InvariantCulture));
                dependencyGraph.CreateConnections();

                ///////////////////////////////////
                // CREATE TASKS                  //
                ///////////////////////////////////

                // create tasks
                MessageWrapper.Submit(new GeneratingTasksInfoMessage());
                // TaskCreator receives the graph, the temporary Os wrapper and the temporary Rte;
                // its task representation is read later by the Scheduler, CreateRunnableMappings
                // and CalculatePriorities.
                TaskCreator taskManager = new TaskCreator();
                taskManager.CreateTasks(dependencyGraph, tempConfig, tempRteConfiguration);

                ///////////////////////////////////
                // PERFORM MAPPING               //
                ///////////////////////////////////

                // perform runnable mapping
                MessageWrapper.Submit(new PerfomingMappingInfoMessage());
                Scheduler scheduler = new Scheduler();
                // Both steps get the same graph and task manager, with mapping called before
                // ordering.
                scheduler.MapRunnables(dependencyGraph, taskManager);
                scheduler.CreateOrdering(dependencyGraph, taskManager);

                ///////////////////////////////////
                // OUTPUT GENERATION             //
                ///////////////////////////////////
                bool success = true;

                // generate runnable mappings, priorities
                MessageWrapper.Submit(new GeneratingOutputInfoMessage());
                // Becomes false if any mapped runnable's component has no matching Rte instance;
                // output is still exported in that case.
                success &= CreateRunnableMappings(taskManager, tempRteConfiguration);

                // export configurations
                EntityExport.Export(osModuleConfiguration, tempOsConfiguration);
                // Both temporary modules are exported back even when mapping reported a failure,
                // so the mappings that were found still reach the configuration.
                EntityExport.Export(rteModuleConfiguration, tempRteConfiguration);

                // display info message if mapping was successful, otherwise display error message
                if (success)
                {
                    MessageWrapper.Submit(new SchedulingDoneInfoMessage());
                    // A successful run flushes silently: the summary is submitted but not
                    // displayed even in interactive mode, while the failure branch is displayed.
                    MessageWrapper.Flush(true);
                }
                else
                {
                    MessageWrapper.Submit(new RunnableMappingFailedErrorMessage());
                    MessageWrapper.Flush(false);
                }

                // Releases references and clears the stored ECU configuration; the early error
                // returns above and the catch blocks skip this, leaving the field set.
                dependencyGraph = null;
                scheduler = null;
                taskManager = null;
                this.contextEcuConfiguration = null;
                
                return success;
            }
            catch (OSBuilderException)
            {
                // Its detail, such as the missing definition file message from GetAutosarVersion,
                // has already been submitted under the context; only the summary failure is added
                // here.
                MessageWrapper.Submit(new RunnableMappingFailedErrorMessage());
                MessageWrapper.Flush(false);
                return false;
            }
            catch (Exception exc)
            {
                // Any other exception, including an invalid cast in CreateRunnableMappings, is
                // reported with its text as an internal error.
                MessageWrapper.Submit(new InternalErrorErrorMessage(exc.Message));
                MessageWrapper.Flush(false);
                return false;
            }
        }

        /// <summary>
        /// Walks each task's mapped runnables in order and writes one Rte mapping per live trigger
        /// event, or a single mapping named after the runnable when it has none. PositionInTask
        /// counts runnables, not events: runnables R1 (events E1, E2) and R2 (no events) in task T
        /// give E1→0, E2→0, R2→1, each with T's full path as task ref. Returns false if any
        /// component lacks an Rte instance, but still processes the rest and then adjusts
        /// priorities.
        /// </summary>
        private bool CreateRunnableMappings(TaskCreator taskManager, IRte tempRteConfiguration)
        {
            bool success = true;
            foreach (var task in taskManager.GetTaskRepresentation())
            {
                var taskRepres = task.Value;
                var taskWrapper = task.Key;

                if (taskRepres.MappedRunnableValues.Any())
                {
                    int posInTask = 0;
                    foreach (var runnable in taskRepres.MappedRunnableValues)
                    {

                        var runnableValue = runnable.RunnableValue;
                        // The component is taken as the owner of the runnable's owner and cast
                        // directly; any other owner type throws an InvalidCastException, which the
                        // caller reports as an internal error.
                        AtomicSoftwareComponentValue parent = (AtomicSoftwareComponentValue)runnableValue.Owner.Owner;
                        var swcInstance = GetSwcInstance(parent, tempRteConfiguration);

                        if (swcInstance != null)
                        {
                            // try to find events
                            if (runnableValue.TriggerEvents.AliveTargets.Count > 0)
                            {
                                foreach (RteEventValue rteEventValue in runnableValue.TriggerEvents.AliveTargets)
                                {
                                    // set positions and task refs
                                    IRunnableEntityMapping mapping = swcInstance.RunnableEntityMapping.AddNew(rteEventValue.Name);
                                    mapping.PositionInTask = posInTask;
                                    mapping.MappedToTaskRef = taskWrapper.FullPath;
                                    mapping.RTEEventRef = (string)rteEventValue.QualifiedName;
                                    SetRunnableRef(mapping, runnableValue);
                                }
                            }
                            else
                            {
                                // set positions and task refs
                                IRunnableEntityMapping mapping = swcInstance.RunnableEntityMapping.AddNew(runnableValue.Name);
                                mapping.PositionInTask = posInTask;
                                mapping.MappedToTaskRef = taskWrapper.FullPath;
                                SetRunnableRef(mapping, runnableValue);
                            }
                        }
                        else
                        {
                            success = false;
                        }

                        // The position advances even when no instance was found, so later
                        // runnables keep their place in the task order.
                        posInTask++;
                    }
                }
            }

            // perform priority calculation
            CalculatePriorities(taskManager);
            return success;
        }

        /// <summary>
        /// RunnableRef is looked up by reflection on the runtime mapping type, so mapping types
        /// without that property are left unchanged.
        /// </summary>
        private static void SetRunnableRef(IRunnableEntityMapping mapping, RunnableValue runnable)
        {
            var mappingType = mapping.GetType();
            var property = mappingType.GetProperty("RunnableRef");
            if (property != null)
            {
                property.SetValue(mapping, runnable.QualifiedName.FullPath, null);
            }
        }

        /// <summary>
        /// Adjusts each task's priority from the operation accesses of its runnables. Only
        /// runnables with at least one accessed server and a non-null runnable value count; with
        /// none, the priority is reset to the default. Otherwise server accesses only give +1;
        /// client accesses only give +1 when any timeout is above zero, else −1; both kinds, or no
        /// accesses at all, leave it unchanged. Example: priority 5 with only client calls and no
        /// timeout becomes 4.
        /// </summary>
        private void CalculatePriorities(TaskCreator taskManager)
        {
            foreach (var task in taskManager.GetTaskRepresentation())
            {
                bool hasRunnables = false;
                bool hasServerAccess = false;
                bool hasClientAccess = false;
                bool hasOperationTimeout = false;

                foreach (var runnable in task.Value.MappedRunnableValues)
                {
                    if (runnable.AccessedServers.Count > 0)
                    {
                        if (runnable.RunnableValue != null)
                        {
                            hasRunnables = true;

                            if (runnable.RunnableValue.OperationAccess != null)
                            {
                                foreach (var access in runnable.RunnableValue.OperationAccess)
                                {
                                    // Every access type other than Server is counted as a client
                                    // access.
                                    if (access.AccessType == OperationAccessTypeEnum.Server)
                                    {
                                        hasServerAccess = true;
                                    }
                                    else
                                    {
                                        hasClientAccess = true;
                                    }

                                    if (access.Timeout > 0)
                                    {
                                        hasOperationTimeout = true;
                                    }
                                }
                            }
                        }
                    }
                }


                if (hasRunnables)
                {
                    // high prio
                    if (hasServerAccess && !hasClientAccess)
                    {
                        task.Key.Priority += 1;
                    }
                    // low prio
                    else if (!hasServerAccess && hasClientAccess)
                    {
                        if (hasOperationTimeout)
                        {
                            task.Key.Priority += 1;
                        }
                        else
                        {
                            task.Key.Priority -= 1;
                        }
                    }
                    else if (hasServerAccess && hasClientAccess)
                    {
                        // Nothing follows in the loop body, so this only leaves the priority
                        // unchanged for tasks with both access kinds.
                        continue;
                    }
                }
                else
                {
                    // Overrides whatever priority the task had, including one set when the task
                    // was created.
                    task.Key.Priority = taskManager.DefaultPriority;
                }
            }
        }

        private AutosarVersion GetAutosarVersion(ModuleConfiguration moduleConfiguration)
        {
            // get the defintion file name
            string xmlFilePath = moduleConfiguration.DefinitionFilename;
            if (!Path.IsPathRooted(xmlFilePath))
            {
                xmlFilePath = Path.Combine(EnvironmentManager.ApplicationRoot, xmlFilePath);
            }

            // check if file exists
            if (File.Exists(xmlFilePath))
            {
                // check autosar version
                XElement tempElement;
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are ignored and no resolver is set, so loading the file does not fetch
                // external entities.
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(xmlFilePath, settings))
                {
                    // The whole file is loaded only to read the root element's namespace.
                    tempElement = XElement.Load(reader);
                }

                if (tempElement.GetDefaultNamespace().NamespaceName.StartsWith("http://autosar.org/2."))
                {
                    return AutosarVersion.AUTOSAR_21;
                }

                return AutosarVersion.AUTOSAR_30;
            }

            // A file that does not exist, including a relative name not found under the
            // application root, submits an error and throws; GenerateRunnableSchedule catches this
            // and reports a mapping failure.
            MessageWrapper.Submit(new DefinitionFilenameNotSetErrorMessage(moduleConfiguration));
            throw new OSBuilderException("Definition Filename not set for module confiugration " + moduleConfiguration.Name);
        }

        /// <summary>
        /// Returns the first Rte instance whose component instance reference or service component
        /// prototype reference equals the component's qualified name, or null if none matches.
        /// </summary>
        private static ISwComponentInstance GetSwcInstance(AtomicSoftwareComponentValue swc, IRte rteConfiguration)
        {
            return rteConfiguration
                .SwComponentInstance
                .FirstOrDefault(p => p.SoftwareComponentInstanceRef == (string)swc.QualifiedName || p.ServiceComponentPrototypeRef == (string)swc.QualifiedName);
        }

        #endregion
    }
}
