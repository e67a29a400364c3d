/*
 * Builds a dependency graph of runnables for operating-system task configuration from an ECU
 * configuration. CreateRunnables must run first: it turns every runnable that has trigger events
 * into a representation, classifies it by those triggers and derives a cycle time for
 * time-triggered runnables. CreateConnections then reads that list to link the representations:
 * writers to readers of inter-runnable variables, and clients to servers of operations reached
 * through connected ports. The connection lists and the per-runnable lists are shared state that
 * later steps read. AddConstraintConnection and Reset let constraint edges be added and removed
 * without rebuilding the graph.
 */
namespace torneTec.SystemDesk.Components.OSBuilder.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using torneTec.SystemDesk.Components.OSBuilder.Exceptions;
    using torneTec.SystemDesk.Components.OSBuilder.Messages;
    using torneTec.SystemDesk.Components.OSBuilder.Properties;
    using torneTec.SystemDesk.Entities.EcuConfigurations;
    using torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour;
    using torneTec.SystemDesk.Entities.SoftwareSystems.InterfaceElements;
    using torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent;

    internal class DependencyGraph : IDependencyGraph
    {
        private static Guid searchGuid = Guid.NewGuid();

        /// <summary>
        /// Representations in the order CreateRunnables created them; every connection-building
        /// method iterates this list, so it must be filled before CreateConnections.
        /// </summary>
        private LinkedList<IRunnableRepresentation> runnableValues;

        /// <summary>
        /// Maps each runnable to its representation; filled alongside runnableValues in
        /// CreateRunnables and not changed by the RunnableValues setter.
        /// </summary>
        private System.Collections.Generic.Dictionary<RunnableValue, IRunnableRepresentation> runnableToRepr;

        /// <summary>
        /// Every data connection created, both from inter-runnable variables and, when that step
        /// runs, from port data elements; Reset sets each of them Active again.
        /// </summary>
        private LinkedList<IDataAccessConnection> dataAccessConnections;

        /// <summary>
        /// Client-to-server connections built by ConnectOperations; Reset leaves these unchanged.
        /// </summary>
        private LinkedList<IOperationAccessConnection> operationAccessConnections;

        /// <summary>
        /// Constraint edges added through AddConstraintConnection; each is also held by its source
        /// and target representation, so removal must touch all three lists, as Reset does.
        /// </summary>
        private LinkedList<IInterRunnableConnection> constraints;

        private EcuConfiguration ecuConfiguration;

        /// <summary>
        /// Only allocates empty collections; nothing is read from the configuration until
        /// CreateRunnables or CreateConnections is called.
        /// </summary>
        public DependencyGraph(EcuConfiguration ecuConfiguration)
        {
            this.runnableValues = new LinkedList<IRunnableRepresentation>();
            this.runnableToRepr = new System.Collections.Generic.Dictionary<RunnableValue, IRunnableRepresentation>();
            this.dataAccessConnections = new LinkedList<IDataAccessConnection>();
            this.operationAccessConnections = new LinkedList<IOperationAccessConnection>();
            this.constraints = new LinkedList<IInterRunnableConnection>();
            this.ecuConfiguration = ecuConfiguration;
        }

        public LinkedList<IRunnableRepresentation> RunnableValues
        {
            get
            {
                return this.runnableValues;
            }

            set
            {
                this.runnableValues = value;
            }
        }

        public LinkedList<IDataAccessConnection> DataAccessConnections
        {
            get
            {
                return this.dataAccessConnections;
            }

            set
            {
                this.dataAccessConnections = value;
            }
        }

        public LinkedList<IOperationAccessConnection> OperationAccessConnections
        {
            get
            {
                return this.operationAccessConnections;
            }

            set
            {
                this.operationAccessConnections = value;
            }
        }

        public EcuConfiguration EcuConfiguration
        {
            get
            {
                return this.ecuConfiguration;
            }

            set
            {
                this.ecuConfiguration = value;
            }
        }

        /// <summary>
        /// Creates one representation per runnable that has at least one live trigger event and
        /// sets its task flags. When isTornetecRteConfig is false, a runnable without triggers gets
        /// a warning and no representation; when it is true, such a runnable is skipped with no
        /// message. Having no atomic components at all is an error that aborts with
        /// OSBuilderException. A missing selected internal behaviour only produces a warning, and
        /// processing goes on.
        /// </summary>
        public void CreateRunnables(bool isTornetecRteConfig)
        {
            System.Collections.Generic.List<AtomicSoftwareComponentValue> atomicSoftwareComponent = this.ecuConfiguration.GetAllAtomicSoftwareComponents();
            if (atomicSoftwareComponent.Count == 0)
            {
                MessageWrapper.Submit(new NoSoftwareComponentsErrorMessage());
                throw new OSBuilderException();
            }

            // check warning
            foreach (AtomicSoftwareComponentValue atomicSwc in atomicSoftwareComponent)
            {
                if (this.ecuConfiguration.GetSelectedInternalBehavior(atomicSwc) == null)
                {
                    MessageWrapper.Submit(new NoInternalBehaviorSelectedWarningMessage(atomicSwc));
                }
            }

            RunnableRepresentation representation;
            double samplingTime;
            bool modeSwitch, operationInvoked, timingEvent, others;
            InternalBehaviourEntityValue internalBehaviour;
            AtomicSoftwareComponentValue atomicSwc2;
            foreach (RunnableValue runnableValue in this.ecuConfiguration.GetAllRunnables())
            {
                // Both branches test AliveTargets, so a runnable without triggers never reaches
                // the representation code whatever the flag says.
                if (!isTornetecRteConfig && !runnableValue.TriggerEvents.AliveTargets.Any())
                {
                    MessageWrapper.Submit(new NoTriggerEventWarningMessage(runnableValue));
                }
                else if (runnableValue.TriggerEvents.AliveTargets.Any())
                {
                    // The per-runnable flags are reset here because the variables are declared
                    // once outside the loop and would otherwise carry over from the previous
                    // runnable.
                    samplingTime = 0;
                    modeSwitch = false;
                    operationInvoked = false;
                    timingEvent = false;
                    others = false;
                    internalBehaviour = runnableValue.Owner as InternalBehaviourEntityValue;
                    atomicSwc2 = internalBehaviour.Owner as AtomicSoftwareComponentValue;
                    representation = new RunnableRepresentation(atomicSwc2, internalBehaviour, runnableValue);
                    this.runnableValues.AddLast(representation);
                    // Indexer assignment, so a runnable seen twice replaces the earlier entry in
                    // the dictionary, while the list keeps both.
                    this.runnableToRepr[runnableValue] = representation;
                    foreach (var triggerEvent in runnableValue.TriggerEvents.AliveTargets)
                    {
                        var runnableValueTrigger = (RteEventValue)triggerEvent;

                        if (runnableValueTrigger is TimingEventValue)
                        {
                            TimingEventValue timingEventValue = runnableValueTrigger as TimingEventValue;

                            // The first timing event sets the cycle time directly. Later ones fold
                            // into it by greatest common divisor, so the runnable fires often
                            // enough for every period: cycle times 0.01 and 0.025 give 0.005.
                            if (!timingEvent)
                            {
                                samplingTime = timingEventValue.CycleTime;
                            }
                            else
                            {
                                samplingTime = this.GreatestCommonDivisor(samplingTime, timingEventValue.CycleTime);
                            }

                            timingEvent = true;
                        }
                        else if (runnableValueTrigger is ModeSwitchEventValue)
                        {
                            modeSwitch = true;
                        }
                        else if (runnableValueTrigger is OperationInvokedEventValue)
                        {
                            operationInvoked = true;
                            // Only this trigger kind is copied to the representation here; the
                            // other flags stay local and feed the decisions below.
                            representation.OperationInvoked = true;
                        }
                        else
                        {
                            others = true;
                        }
                    }

                    // Being invoked as an operation server cannot be combined with any other
                    // trigger. Such a runnable is kept out of task assignment, and TimeTriggered
                    // and the sample-time check are skipped for it.
                    if (operationInvoked && (timingEvent || modeSwitch || others))
                    {
                        MessageWrapper.Submit(new TriggerEventConflictWarningMessage(runnableValue));
                        representation.AssignToTask = false;
                    }
                    else
                    {
                        // A zero sampling time means there was no timing event and is allowed. Any
                        // positive value below 0.000001 aborts the whole build.
                        if (samplingTime != 0 && samplingTime < 0.000001)
                        {
                            MessageWrapper.Submit(new SampleTimeTooSmallErrorMessage(runnableValue));
                            throw new OSBuilderException();
                        }

                        // Mode-switch runnables are kept out of task assignment. The
                        // time-triggered test below still runs for them, so a runnable with both a
                        // mode-switch and a timing event can end up with TimeTriggered set.
                        if (modeSwitch)
                        {
                            representation.AssignToTask = false;
                            MessageWrapper.Submit(new ModeSwitchRunnableInfoMessage(runnableValue));
                        }

                        // time triggered
                        if (timingEvent && !others && samplingTime > 0 && runnableValue.WaitPoints.Count == 0)
                        {
                            representation.CycleTime = samplingTime;
                            representation.TimeTriggered = true;
                        }
                        else
                        {
                            representation.TimeTriggered = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs CreateRunnables to have run, because every collector below walks runnableValues.
        /// It first caches the interface elements of each component's ports, then groups accesses
        /// by element or variable, and only then pairs them. Inter-runnable variable links and
        /// operation links are always built; port data-element links depend on the local switch
        /// below.
        /// </summary>
        public void CreateConnections()
        {
            System.Collections.Generic.Dictionary<AtomicSoftwareComponentValue, LinkedList<IInterfaceElementValue>> interfaceElementValueMap = new System.Collections.Generic.Dictionary<AtomicSoftwareComponentValue, LinkedList<IInterfaceElementValue>>();
            this.GetAllInterfaceElementValues(interfaceElementValueMap);
            System.Collections.Generic.Dictionary<IInterfaceElementValue, LinkedList<RunnableValueDataAccess>> dataAccessMap = new System.Collections.Generic.Dictionary<IInterfaceElementValue, LinkedList<RunnableValueDataAccess>>();
            this.GetAllInterfaceElementValueAccesses(interfaceElementValueMap, dataAccessMap);
            var withoutComSpec = false;
            if (withoutComSpec)
            {
                this.ConnectValues(dataAccessMap);
            }

            System.Collections.Generic.Dictionary<InterRunnableVariableValue, LinkedList<RunnableValueDataAccessIR>> interRunnableAccessMap = new System.Collections.Generic.Dictionary<InterRunnableVariableValue, LinkedList<RunnableValueDataAccessIR>>();
            this.GetAllInterRunnableAccesses(interRunnableAccessMap);
            this.ConnectValuesIR(interRunnableAccessMap);
            System.Collections.Generic.Dictionary<IInterfaceElementValue, LinkedList<RunnableValueOperationAccess>> operationAccessMap = new System.Collections.Generic.Dictionary<IInterfaceElementValue, LinkedList<RunnableValueOperationAccess>>();
            this.GetAllInterfaceElementValueAccessesOp(interfaceElementValueMap, operationAccessMap);
            this.ConnectOperations(operationAccessMap);
        }

        /// <summary>
        /// Returns the dictionary field itself, not a copy, so changes made by the caller change
        /// the graph's own map.
        /// </summary>
        public System.Collections.Generic.Dictionary<RunnableValue, IRunnableRepresentation> GetRunnableRepresentation()
        {
            return this.runnableToRepr;
        }

        /// <summary>
        /// Registers the edge in three places: the graph list and the Constraints lists of the
        /// source and target. Adding the same connection twice adds it twice everywhere.
        /// </summary>
        public void AddConstraintConnection(IInterRunnableConnection connection)
        {
            this.constraints.AddLast(connection);
            connection.Source.Constraints.AddLast(connection);
            connection.Target.Constraints.AddLast(connection);
        }

        /// <summary>
        /// Restores the state the graph had after CreateConnections. All data connections become
        /// active again, and every constraint edge is removed from both endpoints before the graph
        /// list is cleared. It must happen in that order, because the loop reads the list that
        /// Clear empties. Operation connections are left alone.
        /// </summary>
        public void Reset()
        {
            foreach (var con in this.dataAccessConnections)
            {
                con.Active = true;
            }

            foreach (var con in this.constraints)
            {
                con.Source.Constraints.Remove(con);
                con.Target.Constraints.Remove(con);
            }

            this.constraints.Clear();
        }

        /// <summary>
        /// Euclid's algorithm on the two periods. The values are converted to decimal before the
        /// remainders are taken, so that decimal periods reduce by decimal remainders. Trace for
        /// 0.01 and 0.025: gcd 0.025, remainder 0.01; then 0.01, 0.005; then 0.005, 0; the result
        /// is 0.005. If either input is 0, the other one is returned.
        /// </summary>
        private double GreatestCommonDivisor(double sampleTime1, double sampleTime2)
        {
            decimal gcd;
            decimal remainder;
            // Puts the larger value in gcd so the first remainder is taken of the larger by the
            // smaller.
            if (sampleTime1 > sampleTime2)
            {
                gcd = new decimal(sampleTime1);
                remainder = new decimal(sampleTime2);
            }
            else
            {
                gcd = new decimal(sampleTime2);
                remainder = new decimal(sampleTime1);
            }

            while (remainder != 0)
            {
                var temp = remainder;
                remainder = gcd % remainder;
                gcd = temp;
            }

            return decimal.ToDouble(gcd);
        }

        /// <summary>
        /// Groups every inter-runnable variable access of the represented runnables by the variable
        /// it uses, keeping the order of first use. A use whose variable reference does not resolve
        /// aborts the build with an error naming the runnable.
        /// </summary>
        private void GetAllInterRunnableAccesses(System.Collections.Generic.Dictionary<InterRunnableVariableValue, LinkedList<RunnableValueDataAccessIR>> interRunnableAccessMap)
        {
            InterRunnableVariableValue interRunnableVariable;
            LinkedList<RunnableValueDataAccessIR> dataAccessList;
            RunnableValueDataAccessIR accessIR;
            foreach (RunnableRepresentation runnableRepresentation in this.runnableValues)
            {
                RunnableValue runnableValue = runnableRepresentation.RunnableValue;
                foreach (UsedInterRunnableVariableDetailValue usedIrvDetail in runnableValue.UsedInterRunnableVariablesDetail)
                {
                    interRunnableVariable = usedIrvDetail.AssociatedVariable;
                    if (interRunnableVariable == null)
                    {
                        MessageWrapper.Submit(new IrvReferenceInvalidErrorMessage(runnableValue));
                        throw new OSBuilderException(Resources.IRVErrorMessage + runnableValue.Name);
                    }

                    // Creates the list lazily, so only variables that are actually used get a key.
                    if (!interRunnableAccessMap.ContainsKey(interRunnableVariable))
                    {
                        dataAccessList = new LinkedList<RunnableValueDataAccessIR>();
                        interRunnableAccessMap[interRunnableVariable] = dataAccessList;
                    }

                    accessIR = new RunnableValueDataAccessIR(runnableRepresentation, usedIrvDetail);
                    interRunnableAccessMap[interRunnableVariable].AddLast(accessIR);
                }
            }
        }

        /// <summary>
        /// For each variable, pairs every write access with every read access from a different
        /// runnable and creates a writer-to-reader connection. With one writer W and readers R1 and
        /// R2 this gives W to R1 and W to R2. A runnable that both reads and writes the same
        /// variable gets no connection to itself. A second write access in one runnable produces a
        /// second set of connections.
        /// </summary>
        private void ConnectValuesIR(System.Collections.Generic.Dictionary<InterRunnableVariableValue, LinkedList<RunnableValueDataAccessIR>> interRunnableAccessMap)
        {
            DataAccessConnection dataAccessConnection;
            foreach (var interRunnableInterfaceElement in interRunnableAccessMap)
            {
                foreach (RunnableValueDataAccessIR dataAccessWrite in interRunnableInterfaceElement.Value)
                {
                    if (dataAccessWrite.DataAccess.AccessType == VariableAccessType.Write)
                    {
                        foreach (RunnableValueDataAccessIR dataAccessRead in interRunnableInterfaceElement.Value)
                        {
                            if (dataAccessRead.DataAccess.AccessType == VariableAccessType.Read
                                    && dataAccessWrite.RunnableRepresentation != dataAccessRead.RunnableRepresentation)
                            {
                                dataAccessConnection = new DataAccessConnection(
                                    dataAccessWrite.RunnableRepresentation,
                                    dataAccessRead.RunnableRepresentation,
                                    ConnectionTypeEnum.InternalConnection);
                                // The variable's communication approach decides which per-runnable
                                // lists receive the edge. Explicit variables go to ExplicitReads
                                // and ExplicitWrites, and every other approach is treated as
                                // implicit.
                                if (interRunnableInterfaceElement.Key.CommunicationApproach == CommunicationApproachType.Explicit)
                                {
                                    dataAccessConnection.AccessType = AccessTypeEnum.Explicit;
                                    dataAccessRead.RunnableRepresentation.ExplicitReads.AddLast(dataAccessConnection);
                                    dataAccessWrite.RunnableRepresentation.ExplicitWrites.AddLast(dataAccessConnection);
                                }
                                else
                                {
                                    dataAccessConnection.AccessType = AccessTypeEnum.Implicit;
                                    dataAccessRead.RunnableRepresentation.ImplicitReads.AddLast(dataAccessConnection);
                                    dataAccessWrite.RunnableRepresentation.ImplicitWrites.AddLast(dataAccessConnection);
                                }

                                this.dataAccessConnections.AddLast(dataAccessConnection);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Groups the data accesses of each runnable by the interface element they reference. Only
        /// elements found on the ports of the runnable's own component are recorded, so an access
        /// to any other element is dropped without a message. An unresolved element reference
        /// aborts the build.
        /// </summary>
        private void GetAllInterfaceElementValueAccesses(System.Collections.Generic.Dictionary<AtomicSoftwareComponentValue, LinkedList<IInterfaceElementValue>> interfaceElementValueMap, System.Collections.Generic.Dictionary<IInterfaceElementValue, LinkedList<RunnableValueDataAccess>> dataAccessMap)
        {
            RunnableValue runnableValue;
            LinkedList<IInterfaceElementValue> interfaceElementValues;
            IInterfaceElementValue interfaceElementValue;
            LinkedList<RunnableValueDataAccess> dataAccessList;
            RunnableValueDataAccess dataAccess;
            foreach (RunnableRepresentation runnableRepresentation in this.runnableValues)
            {
                runnableValue = runnableRepresentation.RunnableValue;
                foreach (DataAccessDetailValue dataAccessDetail in runnableValue.DataAccess)
                {
                    DataInterfaceElementValue interfaceElement = dataAccessDetail.AssociatedInterfaceElement;
                    if (interfaceElement == null)
                    {
                        MessageWrapper.Submit(new ElementReferenceInvalidErrorMessage(runnableValue));
                        throw new OSBuilderException(Resources.ResolveReferenceErrorMessage);
                    }

                    // The lookup only misses for components that GetAllInterfaceElementValues did
                    // not cache; that method walks the same runnable list.
                    if (interfaceElementValueMap.TryGetValue(runnableRepresentation.AtomicSoftwareComponent, out interfaceElementValues))
                    {
                        // Picks the cached element that equals the one the access names; the map
                        // is then keyed by that cached instance.
                        interfaceElementValue = interfaceElementValues.FirstOrDefault(candidate => interfaceElement == candidate);
                        if (interfaceElementValue != null)
                        {
                            if (!dataAccessMap.TryGetValue(interfaceElementValue, out dataAccessList))
                            {
                                dataAccessList = new LinkedList<RunnableValueDataAccess>();
                                dataAccessMap[interfaceElementValue] = dataAccessList;
                            }

                            dataAccess = new RunnableValueDataAccess(runnableRepresentation, dataAccessDetail);
                            dataAccessList.AddLast(dataAccess);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Links accesses across connected ports. For each access on an element, every access
        /// recorded on an element the configuration reports as connected becomes a candidate
        /// source, and the candidate access is the target. The connection object is built for every
        /// pair but is kept only for a Read/Write pair, which is explicit, or a
        /// receive/send-by-argument pair, which is implicit. Any other pairing is thrown away.
        /// </summary>
        private void ConnectValues(System.Collections.Generic.Dictionary<IInterfaceElementValue, LinkedList<RunnableValueDataAccess>> dataAccessMap)
        {
            System.Collections.Generic.List<IInterfaceElementValue> connectedInterfaceElements;
            LinkedList<RunnableValueDataAccess> connectedDataAccessList;
            DataAccessConnection dataAccessConnection;
            foreach (var dataElement in dataAccessMap)
            {
                // Connected elements are asked for once per element and reused for all of its
                // accesses.
                connectedInterfaceElements = this.ecuConfiguration.GetAllConnectedInterfaceElements(dataElement.Key);
                foreach (RunnableValueDataAccess dataAccess in dataElement.Value)
                {
                    foreach (IInterfaceElementValue connectedInterfaceElement in connectedInterfaceElements)
                    {
                        if (dataAccessMap.ContainsKey(connectedInterfaceElement))
                        {
                            connectedDataAccessList = dataAccessMap[connectedInterfaceElement];
                            foreach (RunnableValueDataAccess connectedDataAccess in connectedDataAccessList)
                            {
                                dataAccessConnection = new DataAccessConnection(
                                    connectedDataAccess.RunnableRepresentation,
                                    dataAccess.RunnableRepresentation,
                                    ConnectionTypeEnum.DataElementConnection);

                                if (dataAccess.DataAccessValue.AccessType == DataAccessTypeEnum.Read
                                         && connectedDataAccess.DataAccessValue.AccessType == DataAccessTypeEnum.Write)
                                {
                                    dataAccessConnection.AccessType = AccessTypeEnum.Explicit;
                                    dataAccess.RunnableRepresentation.ExplicitReads.AddLast(dataAccessConnection);
                                    connectedDataAccess.RunnableRepresentation.ExplicitWrites.AddLast(dataAccessConnection);
                                    this.dataAccessConnections.AddLast(dataAccessConnection);
                                }

                                if (dataAccess.DataAccessValue.AccessType == DataAccessTypeEnum.DataReceivePointByArgument
                                         && connectedDataAccess.DataAccessValue.AccessType == DataAccessTypeEnum.DataSendPointByArgument)
                                {
                                    dataAccessConnection.AccessType = AccessTypeEnum.Implicit;
                                    dataAccess.RunnableRepresentation.ImplicitReads.AddLast(dataAccessConnection);
                                    connectedDataAccess.RunnableRepresentation.ImplicitWrites.AddLast(dataAccessConnection);
                                    this.dataAccessConnections.AddLast(dataAccessConnection);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Caches, for each component that owns at least one represented runnable, all elements of
        /// all its port interfaces. The cache holds one entry per component however many of its
        /// runnables are represented.
        /// </summary>
        private void GetAllInterfaceElementValues(System.Collections.Generic.Dictionary<AtomicSoftwareComponentValue, LinkedList<IInterfaceElementValue>> interfaceElementValueMap)
        {
            LinkedList<IInterfaceElementValue> list;
            foreach (RunnableRepresentation runnableRepresentation in this.runnableValues)
            {
                if (!interfaceElementValueMap.ContainsKey(runnableRepresentation.AtomicSoftwareComponent))
                {
                    list = new LinkedList<IInterfaceElementValue>();
                    this.GetInterfaceElementValues(runnableRepresentation.AtomicSoftwareComponent, list);
                    interfaceElementValueMap[runnableRepresentation.AtomicSoftwareComponent] = list;
                }
            }
        }

        /// <summary>
        /// Appends elements port by port and skips ports without an interface. An interface used by
        /// two ports contributes its elements twice.
        /// </summary>
        private void GetInterfaceElementValues(AtomicSoftwareComponentValue swc, LinkedList<IInterfaceElementValue> result)
        {
            foreach (var port in swc.PortValues)
            {
                if (port.InterfaceValue != null)
                {
                    foreach (IInterfaceElementValue interfaceElementValue in port.InterfaceValue.InterfaceElementValues)
                    {
                        result.AddLast(interfaceElementValue);
                    }
                }
            }
        }

        /// <summary>
        /// Collects two kinds of operation entries under the matching operation element of the
        /// runnable's own ports. Client entries come from the runnable's operation accesses and
        /// have OperationAccess set. Server entries come from its OperationInvoked triggers and
        /// have OperationAccessBy set. An unresolved operation reference, a null port element or an
        /// invoked event without an operation aborts the build.
        /// </summary>
        private void GetAllInterfaceElementValueAccessesOp(System.Collections.Generic.Dictionary<AtomicSoftwareComponentValue, LinkedList<IInterfaceElementValue>> interfaceElementValueMap, System.Collections.Generic.Dictionary<IInterfaceElementValue, LinkedList<RunnableValueOperationAccess>> operationAccessMap)
        {
            RunnableValue runnableValue;
            OperationValue accessedOperation;
            LinkedList<IInterfaceElementValue> interfaceElements;
            IInterfaceElementValue associatedServer;
            LinkedList<RunnableValueOperationAccess> runnableList;
            RunnableValueOperationAccess operationAccess;
            OperationInvokedEventValue asEvent;
            OperationValue operationval;
            foreach (RunnableRepresentation runnableRepresentation in this.runnableValues)
            {
                runnableValue = runnableRepresentation.RunnableValue;
                foreach (var useOperation in runnableValue.OperationAccess)
                {
                    accessedOperation = useOperation.AssociatedOperation;
                    if (accessedOperation == null)
                    {
                        MessageWrapper.Submit(new OperationReferenceInvalidErrorMessage(runnableValue));
                        throw new OSBuilderException(Resources.MissingClientErrorMessage);
                    }

                    if (interfaceElementValueMap.ContainsKey(runnableRepresentation.AtomicSoftwareComponent))
                    {
                        interfaceElements = interfaceElementValueMap[runnableRepresentation.AtomicSoftwareComponent];
                        associatedServer = null;
                        // Scans the whole list without stopping early, so if the operation appears
                        // on more than one port the last match is used. The null check thus covers
                        // every element, not only those before the match.
                        foreach (IInterfaceElementValue element in interfaceElements)
                        {
                            if (element == null)
                            {
                                MessageWrapper.Submit(new ResolvePortElementReferenceErrorMessage(element));
                                throw new OSBuilderException(Resources.ResolvePortReferenceErrorMessage);
                            }

                            if (accessedOperation == element)
                            {
                                associatedServer = element;
                            }
                        }

                        // An operation not found on the component's ports is skipped with no
                        // message.
                        if (associatedServer != null)
                        {
                            if (operationAccessMap.ContainsKey(associatedServer))
                            {
                                runnableList = operationAccessMap[associatedServer];
                            }
                            else
                            {
                                runnableList = new LinkedList<RunnableValueOperationAccess>();
                                operationAccessMap[associatedServer] = runnableList;
                            }

                            operationAccess = new RunnableValueOperationAccess(runnableRepresentation);
                            operationAccess.OperationAccess = useOperation;
                            runnableList.AddLast(operationAccess);
                        }
                    }
                }

                // Second pass over the same runnable, now over its triggers. A runnable invoked by
                // an operation is recorded as a server under the element it implements.
                foreach (var rteEvent in runnableValue.TriggerEvents.AliveTargets)
                {
                    var runnableTrigger = (RteEventValue)rteEvent;
                    asEvent = runnableTrigger as OperationInvokedEventValue;
                    if (asEvent != null)
                    {
                        operationval = asEvent.AssociatedOperation;
                        if (operationval == null)
                        {
                            MessageWrapper.Submit(new InvokeWithoutOperationErrorMessage(asEvent, asEvent.RunnableValue));
                            throw new OSBuilderException(Resources.MissingOperationErrorMessage);
                        }

                        if (interfaceElementValueMap.ContainsKey(runnableRepresentation.AtomicSoftwareComponent))
                        {
                            interfaceElements = interfaceElementValueMap[runnableRepresentation.AtomicSoftwareComponent];
                            associatedServer = null;
                            foreach (IInterfaceElementValue element in interfaceElements)
                            {
                                if (element == null)
                                {
                                    MessageWrapper.Submit(new ResolvePortElementReferenceErrorMessage(element));
                                    throw new OSBuilderException(Resources.ResolvePortReferenceErrorMessage);
                                }

                                if (operationval == element)
                                {
                                    associatedServer = element;
                                }
                            }

                            if (associatedServer != null)
                            {
                                if (operationAccessMap.ContainsKey(associatedServer))
                                {
                                    runnableList = operationAccessMap[associatedServer];
                                }
                                else
                                {
                                    runnableList = new LinkedList<RunnableValueOperationAccess>();
                                    operationAccessMap[associatedServer] = runnableList;
                                }

                                operationAccess = new RunnableValueOperationAccess(runnableRepresentation);
                                operationAccess.OperationAccessBy = asEvent;
                                runnableList.AddLast(operationAccess);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds client-to-server connections. Only client entries start a connection. For each of
        /// them, every entry recorded under an element that the configuration reports as connected
        /// becomes a target, and the edge is added to the client's AccessedServers, the target's
        /// AccessedByClients and the graph list. Because the call shapes are copied from the
        /// client's access, one server can receive edges of different kinds.
        /// </summary>
        private void ConnectOperations(System.Collections.Generic.Dictionary<IInterfaceElementValue, LinkedList<RunnableValueOperationAccess>> operationAccessMap)
        {
            System.Collections.Generic.List<IInterfaceElementValue> connectedInterfaceElements;
            OperationValue accessedOperation;
            LinkedList<RunnableValueOperationAccess> connectedOperationAccessList;
            OperationAccessConnection operationAccessConnection;
            foreach (var operation in operationAccessMap)
            {
                connectedInterfaceElements = this.ecuConfiguration.GetAllConnectedInterfaceElements(operation.Key);
                foreach (RunnableValueOperationAccess operationAccess in operation.Value)
                {
                    // Server entries have no OperationAccess, so they are reached only as targets
                    // of some client.
                    if (operationAccess.OperationAccess != null)
                    {
                        accessedOperation = operationAccess.OperationAccess.AssociatedOperation;
                        if (accessedOperation == null)
                        {
                            MessageWrapper.Submit(new OperationReferenceInvalidErrorMessage(operationAccess.RunnableRepresentation.RunnableValue));
                            throw new OSBuilderException(Resources.PortClientOperationErrorMessage);
                        }

                        foreach (IInterfaceElementValue connectedInterfaceElement in connectedInterfaceElements)
                        {
                            if (operationAccessMap.ContainsKey(connectedInterfaceElement))
                            {
                                connectedOperationAccessList = operationAccessMap[connectedInterfaceElement];
                                foreach (RunnableValueOperationAccess connectedOperationAccess in connectedOperationAccessList)
                                {
                                    operationAccessConnection = new OperationAccessConnection();
                                    operationAccessConnection.Source = operationAccess.RunnableRepresentation;
                                    operationAccessConnection.IsCalledAsynchron = operationAccess.OperationAccess.AccessType == OperationAccessTypeEnum.Asynchronous;
                                    operationAccessConnection.IsCalledSynchron = operationAccess.OperationAccess.AccessType == OperationAccessTypeEnum.Synchronous;
                                    // The timeout flags are complementary: a timeout of 0 or less
                                    // counts as a call without timeout.
                                    operationAccessConnection.IsCalledWithTimeout = operationAccess.OperationAccess.Timeout > 0;
                                    operationAccessConnection.IsCalledWithoutTimeout = operationAccess.OperationAccess.Timeout <= 0;
                                    operationAccessConnection.Target = connectedOperationAccess.RunnableRepresentation;
                                    operationAccess.RunnableRepresentation.AccessedServers.AddLast(operationAccessConnection);
                                    connectedOperationAccess.RunnableRepresentation.AccessedByClients.AddLast(operationAccessConnection);
                                    // The flag is overwritten for each connection, so after the
                                    // loops it matches the access type of the last client
                                    // connection added for that server.
                                    if (operationAccess.OperationAccess.AccessType == OperationAccessTypeEnum.Synchronous)
                                    {
                                        connectedOperationAccess.RunnableRepresentation.SynchronousServer = true;
                                    }
                                    else
                                    {
                                        connectedOperationAccess.RunnableRepresentation.SynchronousServer = false;
                                    }

                                    this.operationAccessConnections.AddLast(operationAccessConnection);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a representation with one of its data accesses, so the access type can be read
        /// when connections are matched.
        /// </summary>
        private class RunnableValueDataAccess
        {
            private IRunnableRepresentation runnableValue;

            private DataAccessDetailValue dataAccess;

            public RunnableValueDataAccess(IRunnableRepresentation runnable, DataAccessDetailValue runnableAccess)
            {
                this.runnableValue = runnable;
                this.dataAccess = runnableAccess;
            }

            public IRunnableRepresentation RunnableRepresentation
            {
                get
                {
                    return this.runnableValue;
                }
            }

            public DataAccessDetailValue DataAccessValue
            {
                get
                {
                    return this.dataAccess;
                }
            }
        }

        /// <summary>
        /// Pairs a representation with one of its inter-runnable variable uses; ConnectValuesIR
        /// reads the access type from it and uses the representation as an endpoint.
        /// </summary>
        private class RunnableValueDataAccessIR
        {
            private IRunnableRepresentation runnableRepresentation;

            private UsedInterRunnableVariableDetailValue dataAccess;

            public RunnableValueDataAccessIR(IRunnableRepresentation runnable, UsedInterRunnableVariableDetailValue usedIrvDetail)
            {
                this.runnableRepresentation = runnable;
                this.dataAccess = usedIrvDetail;
            }

            public IRunnableRepresentation RunnableRepresentation
            {
                get
                {
                    return this.runnableRepresentation;
                }
            }

            public UsedInterRunnableVariableDetailValue DataAccess
            {
                get
                {
                    return this.dataAccess;
                }
            }
        }

        /// <summary>
        /// Operation entry for one runnable. Exactly one of OperationAccess (client side) or
        /// OperationAccessBy (server side) is set by the collector, and ConnectOperations tells the
        /// two roles apart by whether OperationAccess is null.
        /// </summary>
        private class RunnableValueOperationAccess
        {
            private IRunnableRepresentation runnableValue;

            private OperationAccessDetailValue operationAccess;

            private OperationInvokedEventValue operationAccessBy;

            public RunnableValueOperationAccess(RunnableRepresentation runnable)
            {
                this.runnableValue = runnable;
            }

            public IRunnableRepresentation RunnableRepresentation
            {
                get
                {
                    return this.runnableValue;
                }
            }

            public OperationAccessDetailValue OperationAccess
            {
                get
                {
                    return this.operationAccess;
                }

                set
                {
                    this.operationAccess = value;
                }
            }

            public OperationInvokedEventValue OperationAccessBy
            {
                get
                {
                    return this.operationAccessBy;
                }

                set
                {
                    this.operationAccessBy = value;
                }
            }
        }
    }
}
