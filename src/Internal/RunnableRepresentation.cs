/*
 * Holds the scheduling state of one runnable: its owning component and internal behaviour, its
 * data, operation and ordering connections, and flags read when tasks are built. The constructor
 * starts every list empty, so callers can append without null checks. It also sets the flags to
 * cycle time 0, not time-triggered, assignable to a task and no operation invoked. The Scheduler
 * in this document reads and clears the Active flags of the connection objects in these lists
 * while ordering runnables, so the lists are shared, mutable state rather than snapshots.
 */
using System.Collections.Generic;

using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.EntityFoundation.Core;
using torneTec.SystemDesk.Entities.EntityFoundation.CustomAttributes;
using torneTec.SystemDesk.Entities.SoftwareSystems;
using torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour;
using torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent;

namespace torneTec.SystemDesk.Components.OSBuilder.Internal
{
    public class RunnableRepresentation : IRunnableRepresentation
    {
        private AtomicSoftwareComponentValue component;
        private InternalBehaviourEntityValue behaviour;
        private RunnableValue runnableValue;

        private LinkedList<IDataAccessConnection> implicitReads;
        private LinkedList<IDataAccessConnection> implicitWrites;
        private LinkedList<IDataAccessConnection> explicitReads;
        private LinkedList<IDataAccessConnection> explicitWrites;
        private LinkedList<IOperationAccessConnection> accessedServers;
        private LinkedList<IOperationAccessConnection> accessedByClients;

        /// <summary>
        /// Ordering connections touching this runnable. In the Scheduler, an active one whose
        /// Target is this runnable holds it back, and placing this runnable deactivates those whose
        /// Source is this runnable.
        /// </summary>
        private LinkedList<IInterRunnableConnection> constraints;

        /// <summary>
        /// 0 means no cycle. The Scheduler treats a runnable as cyclic only when this is above 0,
        /// and uses the value as the key of its cyclic task.
        /// </summary>
        private double cycleTime;
        private bool isTimeTriggered;
        /// <summary>
        /// Defaults to true; when false, MapRunnables puts the runnable in no task.
        /// </summary>
        private bool assignToTask;
        private bool hasOperationInvoked;
        /// <summary>
        /// Null until SynchronousServer accepts its first value; from then on it can only move from
        /// true to false.
        /// </summary>
        private bool? synchronousAccess;

        public RunnableRepresentation(AtomicSoftwareComponentValue owningSwc, InternalBehaviourEntityValue owningInternalBehaviour, RunnableValue representedRunnable)
        {
            this.component = owningSwc;
            this.behaviour = owningInternalBehaviour;

            this.runnableValue = representedRunnable;
            this.implicitReads = new LinkedList<IDataAccessConnection>();
            this.implicitWrites = new LinkedList<IDataAccessConnection>();
            this.explicitReads = new LinkedList<IDataAccessConnection>();
            this.explicitWrites = new LinkedList<IDataAccessConnection>();
            this.accessedServers = new LinkedList<IOperationAccessConnection>();
            this.accessedByClients = new LinkedList<IOperationAccessConnection>();
            constraints = new LinkedList<IInterRunnableConnection>();

            this.cycleTime = 0;
            this.isTimeTriggered = false;
            this.assignToTask = true;
            this.hasOperationInvoked = false;
        }

        public AtomicSoftwareComponentValue AtomicSoftwareComponent
        {
            get
            {
                return this.component;
            }
            set
            {
                this.component = value;
            }
        }

        public InternalBehaviourEntityValue InternalBehaviourValue
        {
            get
            {
                return this.behaviour;
            }
            set
            {
                this.behaviour = value;
            }
        }

        public RunnableValue RunnableValue
        {
            get
            {
                return this.runnableValue;
            }
        }

        /// <summary>
        /// The setters in this group replace the list instance itself, so lists obtained earlier
        /// from a getter are no longer the ones held here.
        /// </summary>
        public LinkedList<IDataAccessConnection> ImplicitReads
        {
            get
            {
                return this.implicitReads;
            }
            set
            {
                this.implicitReads = value;
            }
        }

        public LinkedList<IDataAccessConnection> ImplicitWrites
        {
            get
            {
                return this.implicitWrites;
            }
            set
            {
                this.implicitWrites = value;
            }
        }

        public LinkedList<IDataAccessConnection> ExplicitReads
        {
            get
            {
                return this.explicitReads;
            }
            set
            {
                this.explicitReads = value;
            }
        }

        public LinkedList<IDataAccessConnection> ExplicitWrites
        {
            get
            {
                return this.explicitWrites;
            }
            set
            {
                this.explicitWrites = value;
            }
        }

        public LinkedList<IOperationAccessConnection> AccessedServers
        {
            get
            {
                return this.accessedServers;
            }
            set
            {
                this.accessedServers = value;
            }
        }

        public LinkedList<IOperationAccessConnection> AccessedByClients
        {
            get
            {
                return this.accessedByClients;
            }
            set
            {
                this.accessedByClients = value;
            }
        }

        public double CycleTime
        {
            get
            {
                return this.cycleTime;
            }
            set
            {
                this.cycleTime = value;
            }
        }

        public LinkedList<IInterRunnableConnection> Constraints
        {
            get
            {
                return constraints;
            }
            set
            {
                this.constraints = value;
            }
        }

        public bool TimeTriggered
        {
            set
            {
                this.isTimeTriggered = value;
            }
            get
            {
                return this.isTimeTriggered;
            }
        }

        public bool AssignToTask
        {
            set
            {
                this.assignToTask = value;
            }
            get
            {
                return this.assignToTask;
            }
        }

        public bool OperationInvoked
        {
            set
            {
                this.hasOperationInvoked = value;
            }
            get
            {
                return this.hasOperationInvoked;
            }
        }

        /// <summary>
        /// Combines reports over all invoked operations: the result stays true only while every
        /// accepted value was true. The getter reports false while nothing has been accepted.
        /// </summary>
        public bool SynchronousServer
        {            
            get
            {
                if (!synchronousAccess.HasValue)
                {
                    return false;
                }

                return synchronousAccess.Value;
            }            
            set
            {
                // Values are ignored unless OperationInvoked was set to true first, so the order
                // of those two setter calls matters.
                if (hasOperationInvoked)
                {
                    if (!synchronousAccess.HasValue)
                    {
                        synchronousAccess = value;
                    }
                    else
                    {
                        // For example, setting true and then true keeps true; a later false turns
                        // it to false, and any true after that leaves it false.
                        if ((bool)synchronousAccess && !value)
                        {
                            synchronousAccess = value;
                        }
                        else if (!(bool)synchronousAccess)
                        {
                            // Assigns false, which it already holds, so a true after a false
                            // changes nothing.
                            if (value == true)
                            {
                                synchronousAccess = false;
                            }
                        }
                    }
                }
            }
        }
    }
}
