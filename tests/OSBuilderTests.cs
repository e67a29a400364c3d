/*
 * Tests the OS builder end to end. Each test loads an ECU configuration, either from an example
 * project or from the Project template written to a temporary file. It then runs
 * GenerateRunnableSchedule, and for some tests the OS trigger plug-in through Host. Finally it
 * checks the containers, parameters and references left in the Os and Rte module configurations,
 * together with the message types collected in the static MessageForwarder. Parallel test runs are
 * switched off for the assembly, so tests do not run at the same time against that shared message
 * list.
 */
using torneTec.CmnEcuConfigBaseServices;
using torneTec.SystemDesk.Components;
using torneTec.SystemDesk.Core;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;
using Xunit;
using VetOs = torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1.IOs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OSBuilder.Tests
{
    public class OSBuilderTests
    {
        // SwcA's and SwcB's internal behaviours ({0}, {1}) are filled in by each test; their pCalc ports are connected.
        private const string Project = """
            <Project>
              <Package name="Interfaces">
                <ClientServerInterface name="IfCalc"><Operation name="Add" /></ClientServerInterface>
              </Package>
              <Package name="Components">
                <AtomicSoftwareComponent name="SwcA">
                  <Port name="pCalc" interface="/Interfaces/IfCalc" />
                  <InternalBehaviour name="IB_SwcA">{0}</InternalBehaviour>
                </AtomicSoftwareComponent>
                <AtomicSoftwareComponent name="SwcB">
                  <Port name="pCalc" interface="/Interfaces/IfCalc" />
                  <InternalBehaviour name="IB_SwcB">{1}</InternalBehaviour>
                </AtomicSoftwareComponent>
              </Package>
              <ComponentInstance name="A" type="/Components/SwcA" />
              <ComponentInstance name="B" type="/Components/SwcB" />
              <Connector from="A.pCalc" to="B.pCalc" />
              <EcuConfiguration name="Ecu1">
                <MappedInstance instance="A" internalBehaviour="IB_SwcA" />
                <MappedInstance instance="B" internalBehaviour="IB_SwcB" />
                <ModuleConfiguration name="Os" definition="/tornetec_sim/Os" definitionFile="Definitions/Os_torneTec_3_2_1.xml">
                  <Container name="OSDEFAULTAPPMODE" definition="OsAppMode" />{2}
                </ModuleConfiguration>
                <ModuleConfiguration name="Rte" definition="/torneTec/Rte" definitionFile="Definitions/Rte_torneTec.xml">
                  <Container name="A" definition="SwComponentInstance"><Reference definition="SoftwareComponentInstanceRef" value="/Components/SwcA" /></Container>
                  <Container name="B" definition="SwComponentInstance"><Reference definition="SoftwareComponentInstanceRef" value="/Components/SwcB" /></Container>
                </ModuleConfiguration>{3}
              </EcuConfiguration>
            </Project>
            """;

        /// <summary>
        /// xUnit makes a new instance for every test, so this runs before each one. Messages()
        /// therefore sees only the current test's messages, and values are formatted and parsed
        /// invariantly unless a test sets its own culture.
        /// </summary>
        public OSBuilderTests()
        {
            MessageForwarder.Messages.Clear();
            MessageForwarder.RemoveContext();
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        }

        [Fact]
        public void StartPublishesOsBuilderAndConnectsTheBswPluginManager()
        {
            // The expected list holds the names of the module configurations the callbacks
            // receive, in order: Rte, then SchM. Only the two update plug-ins may run, each once,
            // and "Generate SchM Code" must not run.
            BswPluginManager plugins = new BswPluginManager();
            List<string> ran = new List<string>();
            plugins.Register("/torneTec/Rte", "Update Rte Configuration", m => ran.Add(m.Name));
            plugins.Register("/AUTOSAR/SchM", "Generate SchM Code", m => ran.Add("not an update plug-in"));
            plugins.Register("/AUTOSAR/SchM", "Update SchM Configuration (AUTOSAR 3.x)", m => ran.Add(m.Name));
            // Only the last argument (modules) is used here; it adds a SchM module configuration
            // so that the SchM plug-ins have a module to act on.
            EcuConfiguration ecu = Load(Runnable("Run_A", Timing(0.01)), "", "", """<ModuleConfiguration name="SchM" definition="/AUTOSAR/SchM" />""");

            Assert.True(OsBuilder(plugins).GenerateRunnableSchedule(ecu));
            Assert.Equal(new[] { "Rte", "SchM" }, ran);
        }

        [Fact]
        public void GenerateRunnableScheduleCreatesTasksMappingsAndActivations()
        {
            EcuConfiguration ecu = new ProjectManager().LoadProject("example/vet.xml");

            Assert.True(OsBuilder().GenerateRunnableSchedule(ecu));

            Assert.Contains("SchedulingDoneInfoMessage", Messages());
            // Only top-level Os containers whose definition ends in OsTask are compared, in their
            // list order. The expected names come from the example project.
            Assert.Equal(new[] { "IdleTask", "Task_10ms", "Task_50ms", "Task0", "Task_100ms", "Task1" }, Module(ecu, "Os").Container.Where(c => c.DefinitionReference.EndsWith("OsTask")).Select(c => c.Name));
            Assert.Equal("NON", Value(Container(ecu, "Os", "Task_10ms"), "OsTaskSchedule"));
            Assert.Equal("FULL", Value(Container(ecu, "Os", "Task_50ms"), "OsTaskSchedule"));
            Assert.Equal("FULL", Value(Container(ecu, "Os", "Task0"), "OsTaskSchedule"));

            // the two timing events of Run_A_Calc (100 ms, 250 ms) give it their greatest common divisor
            EcuConfigurationContainer calc = Container(ecu, "Rte", "T_Calc_250ms");
            Assert.Equal("/Os/Task_50ms", Value(calc, "MappedToTaskRef"));
            // The reference must resolve to the very container in the Os module. "/Os/Task_50ms"
            // splits into Os, which selects the module, and Task_50ms, which selects the top-level
            // container.
            Assert.Same(Container(ecu, "Os", "Task_50ms"), calc.ReferenceValues.First(r => r.DefinitionReference.EndsWith("MappedToTaskRef")).ValueReference.TargetObject);
            Assert.Equal("/Components/SwcA/IB_SwcA/Run_A_Calc", Value(calc, "RunnableRef"));
            Assert.Equal("/Components/SwcA/IB_SwcA/T_Calc_250ms", Value(calc, "RTEEventRef"));
            Assert.Equal("0.05", Value(Container(ecu, "Rte", "Task_50ms"), "RteExpectedTickDuration"));
            // Task0 is not named after a period, and its expected tick duration is -1, unlike the
            // 0.05 of Task_50ms.
            Assert.Equal("-1", Value(Container(ecu, "Rte", "Task0"), "RteExpectedTickDuration"));
            Assert.Equal("EXTENDED", Value(Container(ecu, "Rte", "Task1"), "RteExpectedTaskType"));
        }

        /// <summary>
        /// Three example projects, each with its own way of storing the counter. Where a counter
        /// has OsSecondsPerTick 0.005, the 10 ms alarm cycle is counted in ticks: 0.01 / 0.005 = 2.
        /// For autosar21.xml the counter unit is SECONDS and the cycle stays 0.01.
        /// </summary>
        [Theory]
        [InlineData("vet.xml", "OsSecondsPerTick", "0.005", "2")]
        [InlineData("autosar30.xml", "OsSecondsPerTick", "0.005", "2")]
        [InlineData("autosar21.xml", "OsCounterUnit", "SECONDS", "0.01")]
        public void OsTriggerPluginCreatesCounterAndAlarmsForTheCyclicTasks(string file, string counterParameter, string counterValue, string cycleOf10ms)
        {
            EcuConfiguration ecu = new ProjectManager().LoadProject("example/" + file);
            IOSBuilder osBuilder = OsBuilder();
            Assert.True(osBuilder.GenerateRunnableSchedule(ecu));

            // The trigger plug-in needs the tasks that the schedule created, so it must run after
            // GenerateRunnableSchedule.
            Assert.NotNull(Host.RunOsTriggerPlugin(osBuilder, ecu));

            Assert.Contains("PluginOsConfigurationModifiedInfoMessage", Messages());
            // One alarm is expected for each period-named task, in that order. Task0 and Task1 get
            // no alarm.
            Assert.Equal(new[] { "Alarm_10ms", "Alarm_50ms", "Alarm_100ms" }, Module(ecu, "Os").Container.Where(c => c.DefinitionReference.EndsWith("OsAlarm")).Select(c => c.Name));
            EcuConfigurationContainer alarm = Container(ecu, "Os", "Alarm_10ms");
            // The counter is found by resolving the alarm's counter reference through the ECU
            // configuration, not by its name.
            EcuConfigurationContainer counter = (EcuConfigurationContainer)alarm.ReferenceValues.Single(r => r.DefinitionReference.EndsWith("OsAlarmCounterRef")).ValueReference.TargetObject;
            Assert.Equal(counterValue, Value(counter, counterParameter));
            Assert.Equal("/Os/Task_10ms", Value(All(alarm.SubContainers).Single(c => c.DefinitionReference.EndsWith("OsAlarmActivateTask")), "OsAlarmActivateTaskRef"));
            EcuConfigurationContainer autostart = All(alarm.SubContainers).Single(c => c.DefinitionReference.EndsWith("OsAlarmAutostart"));
            Assert.Equal(cycleOf10ms, Value(autostart, "OsAlarmCycleTime"));
            // OSDEFAULTAPPMODE is the application mode that the example projects, like the
            // template, declare in the Os module.
            Assert.Equal("/Os/OSDEFAULTAPPMODE", Value(autostart, "OsAlarmAppModeRef"));
        }

        /// <summary>
        /// A name is chosen only where the period is a whole number in some unit. 0.0000015 s is
        /// 1.5 µs but 1500 ns, giving Task_1500ns. 0.0000012345 s is 1234.5 ns, which is not whole
        /// in any unit, so scheduling fails.
        /// </summary>
        [Theory]
        [InlineData("2", "Task_2s")]
        [InlineData("0.01", "Task_10ms")]
        [InlineData("0.0005", "Task_500microseconds")]
        [InlineData("0.0000015", "Task_1500ns")]
        [InlineData("0.0000012345", null)]
        public void CyclicTaskIsNamedAfterItsSampleTimeInTheLargestWholeUnit(string period, string taskName)
        {
            // The period is written as given rather than through Timing, so its exact text reaches
            // the project file.
            EcuConfiguration ecu = Load(Runnable("Run_A", $"""<TimingEvent name="T" period="{period}" />"""));

            Assert.Equal(taskName != null, OsBuilder().GenerateRunnableSchedule(ecu));

            if (taskName == null)
            {
                Assert.Contains("InvalidTaskNameErrorMessage", Messages());
                return;
            }

            // The Rte mapping container takes the timing event's name, here T.
            Assert.Equal("/Os/" + taskName, Value(Container(ecu, "Rte", "T"), "MappedToTaskRef"));
        }

        [Fact]
        public void ConflictingModeSwitchAndConcurrentServerRunnablesAreLeftOut()
        {
            // Run_Conflict has both a timing and an operation-invoked event. Run_Mode is started
            // by a mode switch. Run_Server in SwcB may be invoked concurrently. The
            // A.pCalc–B.pCalc connector links both Add operations.
            EcuConfiguration ecu = Load(
                Runnable("Run_Conflict", Timing(0.01) + """<OperationInvokedEvent name="OI_Conflict" port="pCalc" operation="Add" />""")
                + Runnable("Run_Mode", """<ModeSwitchEvent name="MS" />"""),
                """<Runnable name="Run_Server" canBeInvokedConcurrently="true"><OperationInvokedEvent name="OI_Server" port="pCalc" operation="Add" /></Runnable>""");

            // The schedule still succeeds even though every runnable is left out.
            Assert.True(OsBuilder().GenerateRunnableSchedule(ecu));

            Assert.Contains("TriggerEventConflictWarningMessage", Messages());
            Assert.Contains("ModeSwitchRunnableInfoMessage", Messages());
            Assert.Contains("ConcurrentlyInvokableServerRunnableInfoMessage", Messages());
            // Neither an Os task nor an Rte runnable mapping, at any depth, may be created for the
            // runnables that were left out.
            Assert.DoesNotContain(Module(ecu, "Os").Container, c => c.DefinitionReference.EndsWith("OsTask"));
            Assert.DoesNotContain(All(Module(ecu, "Rte").Container), c => c.DefinitionReference.EndsWith("RunnableEntityMapping"));
        }

        [Fact]
        public void ClientTasksArePrioritisedByTheirTimeoutsAndServerTasksKeepTheDefault()
        {
            // Run_Plain and Run_Timeout share the 10 ms task. Run_NoTimeout has a 20 ms task of
            // its own. Run_Add, the server of Add in SwcB, goes to Task0.
            EcuConfiguration ecu = Load(
                Runnable("Run_Plain", Timing(0.01, "Plain"))
                + Runnable("Run_Timeout", Timing(0.01) + """<OperationAccess port="pCalc" operation="Add" type="Synchronous" timeout="0.005" />""")
                + Runnable("Run_NoTimeout", Timing(0.02) + """<OperationAccess port="pCalc" operation="Add" type="Synchronous" />"""),
                Runnable("Run_Add", """<OperationInvokedEvent name="OI_Add" port="pCalc" operation="Add" />"""));

            Assert.True(OsBuilder().GenerateRunnableSchedule(ecu));

            // Going by the test name, the server's Task0 keeps the default 10. The 10 ms task,
            // whose client has a timeout, expects 11, and the 20 ms task, whose client has none,
            // expects 9.
            Assert.Equal("11", Value(Container(ecu, "Os", "Task_10ms"), "OsTaskPriority"));
            // the task that Run_Plain created turns FULL when Run_Timeout, which calls an operation, joins it
            Assert.Equal("FULL", Value(Container(ecu, "Os", "Task_10ms"), "OsTaskSchedule"));
            Assert.Equal("9", Value(Container(ecu, "Os", "Task_20ms"), "OsTaskPriority"));
            Assert.Equal("10", Value(Container(ecu, "Os", "Task0"), "OsTaskPriority"));
            Assert.Equal("FULL", Value(Container(ecu, "Os", "Task0"), "OsTaskSchedule"));
        }

        [Fact]
        public void RunnablesAreOrderedByStartAfterAndByIrvDataFlowWithCyclesCut()
        {
            // All six runnables have 10 ms timing events, so they share one task, and their order
            // inside it is read through Position. Each timing event has its own name, so each Rte
            // mapping container can be found.
            EcuConfiguration ecu = Load(
                """<InterRunnableVariable name="irvX" communication="Implicit" /><InterRunnableVariable name="irvY" communication="Explicit" /><InterRunnableVariable name="irvW" communication="Implicit" />"""
                + Runnable("Run_Late", Timing(0.01, "Late") + """<CustomAttribute name="StartAfter" value="/Components/SwcA/IB_SwcA/Run_Early" />""")
                + Runnable("Run_Early", Timing(0.01, "Early"))
                + Runnable("Run_Z", Timing(0.01, "Z") + Irv("irvX", "Write") + Irv("irvY", "Read"))
                + Runnable("Run_M", Timing(0.01, "M") + Irv("irvY", "Write") + Irv("irvX", "Read"))
                + Runnable("Run_Writer", Timing(0.01, "Writer") + Irv("irvW", "Write"))
                + Runnable("Run_Reader", Timing(0.01, "Reader") + Irv("irvW", "Read")));

            Assert.True(OsBuilder().GenerateRunnableSchedule(ecu));

            Assert.True(Position(ecu, "Early") < Position(ecu, "Late"));
            // the cycle between Run_Z and Run_M is cut at the reads of the runnable first by name
            Assert.True(Position(ecu, "M") < Position(ecu, "Z"));
            // an inter-runnable variable's writer runs before its reader
            Assert.True(Position(ecu, "Writer") < Position(ecu, "Reader"));
        }

        [Fact]
        public void ConstraintCycleFailsTheSchedule()
        {
            // Each runnable names the other in StartAfter, so no order inside Task_10ms can
            // satisfy both.
            EcuConfiguration ecu = Load(
                Runnable("Run_P", Timing(0.01, "P") + """<CustomAttribute name="StartAfter" value="/Components/SwcA/IB_SwcA/Run_Q" />""")
                + Runnable("Run_Q", Timing(0.01, "Q") + """<CustomAttribute name="StartAfter" value="/Components/SwcA/IB_SwcA/Run_P" />"""));

            Assert.False(OsBuilder().GenerateRunnableSchedule(ecu));

            // The cycle error carries only the name of the task where the cycle lies.
            Assert.Equal("Task_10ms", Message("ConstraintCycleErrorMessage").Parameters.Single());
            Assert.Contains("RunnableMappingFailedErrorMessage", Messages());
        }

        [Fact]
        public void SecondRunReplacesTheTasksOfTheFirst()
        {
            EcuConfiguration ecu = new ProjectManager().LoadProject("example/vet.xml");
            IOSBuilder osBuilder = OsBuilder();
            Assert.True(osBuilder.GenerateRunnableSchedule(ecu));
            // Names are taken depth first, so the comparison below checks both the count and the
            // order of every container after a second run.
            List<string> os = All(Module(ecu, "Os").Container).Select(c => c.Name).ToList();
            List<string> rte = All(Module(ecu, "Rte").Container).Select(c => c.Name).ToList();

            Assert.True(osBuilder.GenerateRunnableSchedule(ecu));

            Assert.Equal(os, All(Module(ecu, "Os").Container).Select(c => c.Name));
            Assert.Equal(rte, All(Module(ecu, "Rte").Container).Select(c => c.Name));
        }

        [Theory]
        [InlineData("", "0.01")]
        [InlineData("""<ModuleConfiguration name="Dem" definition="/AUTOSAR/Dem"><Container name="G" definition="DemGeneral"><Parameter definition="DemTaskTime" value="5" /></Container></ModuleConfiguration>""", "0.005")]
        [InlineData("""<ModuleConfiguration name="Com" definition="/AUTOSAR/Com"><Container name="G" definition="ComGeneral"><Parameter definition="ComConfigurationTimeBase" value="0.002" /></Container></ModuleConfiguration>""", "0.002")]
        [InlineData("""<ModuleConfiguration name="EcuM" definition="/AUTOSAR/EcuM"><Container name="G" definition="EcuMGeneral"><Parameter definition="EcuMMainFunctionPeriod" value="0.0025" /></Container></ModuleConfiguration>""", "0.0025", "de-DE")]
        public void TickDurationIsTheGcdOfTaskPeriodsAndBswMainFunctionTimes(string bswModule, string tick, string culture = "")
        {
            // An empty name gives the invariant culture. de-DE writes a comma as the decimal
            // separator, so the last case checks that the tick is still written as "0.0025".
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(culture);
            // The 10 ms and 20 ms tasks alone give gcd(0.01, 0.02) = 0.01. Com's 0.002 lowers this
            // to 0.002, and EcuM's 0.0025 to 0.0025. For Dem, the value 5 leads to an expected
            // 0.005, as a 5 ms time would.
            EcuConfiguration ecu = Load(Runnable("Run_A", Timing(0.01)) + Runnable("Run_B", Timing(0.02, "B")), "", "", bswModule);

            Assert.NotNull(ScheduleAndTrigger(ecu));

            // OsCounter0 is the counter the trigger plug-in creates when no alarm supplies one.
            Assert.Equal(tick, Value(Container(ecu, "Os", "OsCounter0"), "OsSecondsPerTick"));
        }

        [Fact]
        public void ExistingAlarmIsCheckedAndItsCounterReused()
        {
            // AlarmA already activates Task_10ms through SysCounter with a cycle of 20. At 0.001 s
            // per tick that is 20 × 0.001 = 0.02 s, which does not match the task's 0.01 s.
            EcuConfiguration ecu = Load(Runnable("Run_A", Timing(0.01)) + Runnable("Run_B", Timing(0.02, "B")), "", Counter + Alarm("AlarmA", "/Os/SysCounter", "/Os/Task_10ms"));

            Assert.NotNull(ScheduleAndTrigger(ecu));

            Assert.Equal("Task_10ms", Message("PluginTriggerTimeMismatchWarningMessage").Parameters.Single());
            // AlarmA is kept as it is, and only the 20 ms task gets a new alarm.
            Assert.Equal(new[] { "AlarmA", "Alarm_20ms" }, Module(ecu, "Os").Container.Where(c => c.DefinitionReference.EndsWith("OsAlarm")).Select(c => c.Name));
            // The new alarm reuses SysCounter, the counter of the existing alarm, so no OsCounter0
            // is created.
            Assert.Equal("/Os/SysCounter", Value(Container(ecu, "Os", "Alarm_20ms"), "OsAlarmCounterRef"));
            Assert.DoesNotContain(Module(ecu, "Os").Container, c => c.Name == "OsCounter0");
        }

        [Fact]
        public void AlarmWithInvalidCounterReferenceFailsThePlugin()
        {
            // "/Os/NoCounter" finds the Os module but no container of that name, so its target
            // resolves to null.
            EcuConfiguration ecu = Load(Runnable("Run_A", Timing(0.01)), "", Counter + Alarm("AlarmB", "/Os/NoCounter", "/Os/Task_10ms"));

            // The trigger plug-in reports this failure by returning null.
            Assert.Null(ScheduleAndTrigger(ecu));

            Assert.Equal("AlarmB", Message("PluginInvalidCounterReferenceErrorMessage").Parameters.Single());
            Assert.Contains("OSConfigurationGenerationFailedErrorMessage", Messages());
        }

        [Theory]
        [InlineData("no ECU", "PluginNoEcuFoundErrorMessage")]
        [InlineData("no Os", "PluginNoModuleConfigFoundErrorMessage")]
        [InlineData("no Rte", "PluginNoRteModuleConfigFoundErrorMessage")]
        [InlineData("no software components", "NoSoftwareComponentsErrorMessage")]
        [InlineData("missing definition file", "WrapperGenerationErrorMessage")]
        [InlineData("unknown inter-runnable variable", "IrvReferenceInvalidErrorMessage")]
        [InlineData("unknown invoked operation", "InvokeWithoutOperationErrorMessage")]
        public void ScheduleErrorsAreReported(string mistake, string message)
        {
            // Every case starts from a valid project: Run_A reads the declared irvA, and Run_B
            // serves Add, an operation of IfCalc. Each case then brings in exactly one mistake,
            // either through this text (irvNone, Sub) or in the switch below.
            EcuConfiguration ecu = Load(Runnable("Run_A", Timing(0.01) + Irv(mistake == "unknown inter-runnable variable" ? "irvNone" : "irvA", "Read"))
                + """<InterRunnableVariable name="irvA" communication="Implicit" />""",
                Runnable("Run_B", $"""<OperationInvokedEvent name="OI" port="pCalc" operation="{(mistake == "unknown invoked operation" ? "Sub" : "Add")}" />"""));
            switch (mistake)
            {
                case "no ECU":
                    ecu = null;
                    break;
                case "no Os":
                case "no Rte":
                    // Substring(3) turns "no Os" into "Os" and "no Rte" into "Rte".
                    ecu.Modules.RemoveAll(m => m.Name == mistake.Substring(3));
                    break;
                case "no software components":
                    ecu.MappedInstances.Clear();
                    break;
                case "missing definition file":
                    // The Os wrapper is generated from this file, and the file does not exist.
                    Module(ecu, "Os").DefinitionFilename = "Definitions/Missing.xml";
                    break;
            }

            Assert.False(OsBuilder().GenerateRunnableSchedule(ecu));

            Assert.Contains(message, Messages());
        }

        [Theory]
        [InlineData("no Os", "PluginNoModuleConfigFoundErrorMessage")]
        [InlineData("no ECU", "PluginNoEcuFoundErrorMessage")]
        [InlineData("no Rte", "PluginNoRteModuleConfigFoundErrorMessage")]
        [InlineData("no OS task", "PluginNoOsTasksErrorMessage")]
        public void OsTriggerPluginErrorsAreReported(string mistake, string message)
        {
            EcuConfiguration ecu = Load(Runnable("Run_A", Timing(0.01)));
            ModuleConfiguration os = Module(ecu, "Os");
            // The Os wrapper is built directly from its definition with the VetOs interface. No
            // schedule is generated, so the Os module has no tasks; the "no OS task" case relies
            // on exactly this.
            IModule wrapper = WrapperGenerator.CreateNewModuleClass(os.DefinitionFilename, os.DefinitionReference, typeof(VetOs), new ModuleManager(), out _);
            if (mistake == "no Rte")
            {
                // Removing Rte from the ECU happens after the wrapper is made, so only the Rte
                // lookup can fail.
                ecu.Modules.Remove(Module(ecu, "Rte"));
            }

            Assert.Null(OsBuilder().InitializeOsConfigurationForVet(mistake == "no Os" ? null : (VetOs)wrapper, mistake == "no ECU" ? null : ecu, PluginMessageMode.NoPrint));

            Assert.Contains(message, Messages());
        }

        /// <summary>
        /// A counter container with 0.001 s per tick, used by the alarms built below.
        /// </summary>
        private const string Counter = """<Container name="SysCounter" definition="OsCounter"><Parameter definition="OsSecondsPerTick" value="0.001" /><Parameter definition="OsCounterTicksPerBase" value="1" /></Container>""";

        /// <summary>
        /// Builds an alarm that counts on the given counter and activates the given task. Its
        /// autostart cycle is always 20 ticks.
        /// </summary>
        private static string Alarm(string name, string counter, string task) => $"""
            <Container name="{name}" definition="OsAlarm"><Reference definition="OsAlarmCounterRef" value="{counter}" />
              <Container name="OsAlarmAction" definition="OsAlarmAction"><Container name="Act" definition="OsAlarmActivateTask"><Reference definition="OsAlarmActivateTaskRef" value="{task}" /></Container></Container>
              <Container name="Auto" definition="OsAlarmAutostart"><Parameter definition="OsAlarmCycleTime" value="20" /></Container>
            </Container>
            """;

        /// <summary>
        /// Starts a new host on each call. A fresh BswPluginManager is used unless the test
        /// supplies one with registered plug-ins.
        /// </summary>
        private static IOSBuilder OsBuilder(BswPluginManager plugins = null)
        {
            return (IOSBuilder)Host.Start(plugins ?? new BswPluginManager()).PpOsBuilder.GetService(typeof(IOSBuilder));
        }

        /// <summary>
        /// Asserts that scheduling succeeds before running the trigger plug-in, and returns that
        /// plug-in's result (null on failure).
        /// </summary>
        private static IModule ScheduleAndTrigger(EcuConfiguration ecu)
        {
            IOSBuilder osBuilder = OsBuilder();
            Assert.True(osBuilder.GenerateRunnableSchedule(ecu));
            return Host.RunOsTriggerPlugin(osBuilder, ecu);
        }

        private static EcuConfiguration Load(string swcA, string swcB = "", string osContainers = "", string modules = "")
        {
            // Each call writes the filled template to a new temporary file, which LoadProject then
            // reads.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, string.Format(Project, swcA, swcB, osContainers, modules));
            return new ProjectManager().LoadProject(file);
        }

        private static string Runnable(string name, string content) => $"""<Runnable name="{name}">{content}</Runnable>""";

        /// <summary>
        /// Formats the period invariantly, so a test running under de-DE still writes "0.01" and
        /// not "0,01".
        /// </summary>
        private static string Timing(double period, string name = "T") => $"""<TimingEvent name="{name}" period="{period.ToString(System.Globalization.CultureInfo.InvariantCulture)}" />""";

        private static string Irv(string variable, string type) => $"""<IrvAccess variable="{variable}" type="{type}" />""";

        /// <summary>
        /// First throws if the ECU has no module configuration of that name.
        /// </summary>
        private static ModuleConfiguration Module(EcuConfiguration ecu, string name) => ecu.Modules.First(m => m.Name == name);

        /// <summary>
        /// Lists the containers depth first, each before its own sub-containers. For Os[T1[A], T2]
        /// the order is T1, A, T2.
        /// </summary>
        private static IEnumerable<EcuConfigurationContainer> All(IEnumerable<EcuConfigurationContainer> containers) =>
            containers.SelectMany(c => All(c.SubContainers).Prepend(c));

        /// <summary>
        /// The first match by name anywhere in the module. The module must be given because names
        /// such as Task_50ms occur in both Os and Rte.
        /// </summary>
        private static EcuConfigurationContainer Container(EcuConfiguration ecu, string module, string name) =>
            All(Module(ecu, module).Container).First(c => c.Name == name);

        /// <summary>
        /// Matches on "/" plus the name, so OsTaskSchedule does not match a definition ending in
        /// XOsTaskSchedule. Parameter values are tried before reference target paths, and null is
        /// returned when neither exists.
        /// </summary>
        private static string Value(EcuConfigurationContainer container, string name) =>
            container.ParameterValues.Where(p => p.DefinitionReference.EndsWith("/" + name)).Select(p => p.ValueString)
                .Concat(container.ReferenceValues.Where(r => r.DefinitionReference.EndsWith("/" + name)).Select(r => r.TargetPath))
                .FirstOrDefault();

        /// <summary>
        /// The runnable's position is read from the Rte mapping container named after its timing
        /// event.
        /// </summary>
        private static int Position(EcuConfiguration ecu, string timingEvent) => int.Parse(Value(Container(ecu, "Rte", timingEvent), "PositionInTask"));

        /// <summary>
        /// Flattens the message tree depth first, each message before its children, so nested
        /// messages are found as well.
        /// </summary>
        private static IEnumerable<RawMessage> Flatten(IEnumerable<RawMessage> messages) => messages.SelectMany(m => Flatten(m.Children).Prepend(m));

        private static List<string> Messages() => Flatten(MessageForwarder.Messages).Select(m => m.GetType().Name).ToList();

        /// <summary>
        /// Throws if no collected message has that type name.
        /// </summary>
        private static RawMessage Message(string name) => Flatten(MessageForwarder.Messages).First(m => m.GetType().Name == name);
    }
}
