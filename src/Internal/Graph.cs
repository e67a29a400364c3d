using System.Collections.Generic;

using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour;

namespace torneTec.SystemDesk.Components.OSBuilder.Internal
{
    /// <summary>
    /// Provides the Accesstypes.
    /// </summary>
    public enum AccessTypeEnum
    {
        /// <summary>
        /// The AccessType is explicit.
        /// </summary>
        Explicit,

        /// <summary>
        /// The AccessType is implicit.
        /// </summary>
        Implicit
    }

    /// <summary>
    /// Provides the ConnectionTypes.
    /// </summary>
    public enum ConnectionTypeEnum
    {
        /// <summary>
        /// The ConnectionType of the connection is internal.
        /// </summary>
        InternalConnection,

        /// <summary>
        /// The ConnectionType of the connection is for an data element.
        /// </summary>
        DataElementConnection
    }

    /// <summary>
    /// Represents an access to a data element. Extends the <see cref="IInterRunnableConnection"/>.
    /// </summary>
    public interface IDataAccessConnection : IInterRunnableConnection
    {
        /// <summary>
        /// Gets the <see cref="AccessTypeEnum"/> of the connection.
        /// </summary>
        AccessTypeEnum AccessType { get; }

        /// <summary>
        /// Gets the <see cref="ConnectionTypeEnum"/> of the connection.
        /// </summary>
        ConnectionTypeEnum ConnectionType { get; }
    }

    /// <summary>
    /// Represents the dependency graph that is used to create a matching schedule.
    /// </summary>
    public interface IDependencyGraph
    {
        /// <summary>
        /// Gets a linked list of the runnables in this ECU. 
        /// </summary>
        LinkedList<IRunnableRepresentation> RunnableValues { get; }

        /// <summary>
        /// Gets a linked list of all internal noninter-runnable conntections.
        /// </summary>
        LinkedList<IDataAccessConnection> DataAccessConnections { get; }

        /// <summary>
        /// Gets a Linked List of all <see cref="IOperationAccessConnection"/>.
        /// </summary>
        LinkedList<IOperationAccessConnection> OperationAccessConnections { get; }

        /// <summary>
        /// Gets the ECU on which the operating system should run.
        /// </summary>
        EcuConfiguration EcuConfiguration { get; }

        /// <summary>
        /// Gets a dictionary that maps from RunnableValues to the representation of the runnable in the graph.
        /// </summary>
        /// <returns>A dictionary that maps from RunnableValue to IRunnableRepresentation.</returns>
        Dictionary<RunnableValue, IRunnableRepresentation> GetRunnableRepresentation();

        /// <summary>
        /// Adds an <see cref="IInterRunnableConnection"/> to the graph.
        /// </summary>
        /// <param name="connection">The <see cref="IInterRunnableConnection"/> that should be added.</param>
        void AddConstraintConnection(IInterRunnableConnection connection);

        /// <summary>
        /// Resets the parameter between the analyzes so that there over reserve is transfered from a faulty run to another run.
        /// </summary>
        void Reset();
    }

    /// <summary>
    /// Represents a connection between to runnables.
    /// </summary>
    public interface IInterRunnableConnection
    {
        /// <summary>
        /// Gets the source/predecesor/accessing runnable of the connection.
        /// </summary>
        IRunnableRepresentation Source { get; }

        /// <summary>
        /// Gets the target/sucessor/accessed runnable of the connection .
        /// </summary>
        IRunnableRepresentation Target { get; }

        /// <summary>
        /// Gets or sets a value indicating whether its an active dependency.
        /// </summary>
        bool Active { get; set; }
    }

    /// <summary>
    /// Represents a client/server access of an operation. Extends the <see cref="IInterRunnableConnection"/>.
    /// </summary>
    public interface IOperationAccessConnection : IInterRunnableConnection
    {
    }

    /// <summary>
    /// Represents a runnable in the graph.
    /// </summary>
    public interface IRunnableRepresentation
    {
        /// <summary>
        /// Gets the parent software component.
        /// </summary>
        torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent.AtomicSoftwareComponentValue AtomicSoftwareComponent { get; }

        /// <summary>
        /// Gets the parent internal behaviour that contains the runnable.
        /// </summary>
        InternalBehaviourEntityValue InternalBehaviourValue { get; }

        /// <summary>
        /// Gets the runnable that is represented by the graph node.
        /// </summary>
        RunnableValue RunnableValue { get; }

        /// <summary>
        /// Gets a LinkedList of <see cref="IDataAccessConnection"/> represting the implicit reads.
        /// </summary>
        LinkedList<IDataAccessConnection> ImplicitReads { get; }

        /// <summary>
        /// Gets a LinkedList of <see cref="IDataAccessConnection"/> represting the implicit writes.
        /// </summary>
        LinkedList<IDataAccessConnection> ImplicitWrites { get; }

        /// <summary>
        /// Gets a LinkedList of <see cref="IDataAccessConnection"/> represting the explicit reads.
        /// </summary>
        LinkedList<IDataAccessConnection> ExplicitReads { get; }

        /// <summary>
        /// Gets a LinkedList of <see cref="IDataAccessConnection"/> represting the explicit writes.
        /// </summary>
        LinkedList<IDataAccessConnection> ExplicitWrites { get; }

        /// <summary>
        /// Gets a LinkedList of <see cref="IInterRunnableConnection"/> represting the constraints.
        /// </summary>
        LinkedList<IInterRunnableConnection> Constraints { get; }

        /// <summary>
        /// Gets a LinkedList of <see cref="IOperationAccessConnection"/> represting the accessed servers.
        /// </summary>
        LinkedList<IOperationAccessConnection> AccessedServers { get; }

        /// <summary>
        /// Gets a LinkedList of <see cref="IOperationAccessConnection"/> represting the accessing clients.
        /// </summary>
        LinkedList<IOperationAccessConnection> AccessedByClients { get; }

        /// <summary>
        /// Gets the cycle time of the runnables timing event. Its 0.0 for runnables mapped via CanInvoke triggers or asynchronous client invocations.
        /// If the runnable is mapped to several cyclic tasks the cycle time of the smallest task is reported.
        /// </summary>
        double CycleTime { get; }

        /// <summary>
        /// Gets a value indicating whether the runnable has a trigger with a TimingEventValue.
        /// </summary>
        bool TimeTriggered { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the runnable should be mapped to a task.
        /// </summary>
        bool AssignToTask { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the runnable is invoked by a CanInvokeRunnables trigger.
        /// </summary>
        bool OperationInvoked { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the runnable represents a server runnable that implements a synchronous client/server command.
        /// </summary>
        bool SynchronousServer { get; set; }
    }

    /// <summary>
    /// Defines the task creator interface. The task creator takes as an input a graph that contains runnables that should sorted into tasks according to certain triggers.
    /// </summary>
    internal interface ITaskCreator
    {
        /// <summary>
        /// Creates all tasks using bottom-up principle for the given runnables.
        /// </summary>
        /// <param name="graph">The dependency graph of the CPU operatiing system.</param>
        /// <param name="osWrapper">The Os plugin wrapper object that is used to do create the Os specific tasks.</param>
        /// <param name="rteConfig">The generated RTE configuration.</param>
        void CreateTasks(IDependencyGraph graph, Plugin.OsWrapper osWrapper, torneTec.SystemDesk.Components.OSBuilder.Rte.AUTOSAR_3_1_2.IRte rteConfig);

        /// <summary>
        /// Gets the cyclic tasks. The cyclic tasks are stored in a sorted dict that maps from period length (in seconds) to the Task.
        /// </summary>
        /// <returns>The sorted list of cyclic tasks.</returns>
        SortedDictionary<double, ITask> GetCyclicTasks();

        /// <summary>
        /// Gets the event tasks. The event tasks are stored in  sorted dict that maps from trigger key to the Task.
        /// </summary>
        /// <returns>The sorted list of event tasks.</returns>
        SortedDictionary<IRunnableRepresentation, ITask> GetEventTasks();

        /// <summary>
        /// Returns all tasks that the creator created.
        /// </summary>
        /// <returns>The list of all tasks.</returns>
        LinkedList<ITask> GetAllTasks();

        /// <summary>
        /// Gets a dictionary that maps from task wrapper objects to tasks.
        /// </summary>
        /// <returns>The dictionary that maps from task wrapper objects to tasks.</returns>
        Dictionary<Plugin.TaskWrapper, ITask> GetTaskRepresentation();
    }

    /// <summary>
    /// Represents tasks.
    /// </summary>
    internal interface ITask 
    {
        /// <summary>
        /// Gets the name of the task.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets a LinkedList of runnables in the order given by the nodes, mapped to the task.
        /// </summary>
        LinkedList<IRunnableRepresentation> MappedRunnableValues { get; }
    }
           
    /// <summary>
    /// Represents the Interface defining the Scheduler.
    /// </summary>
    internal interface IScheduler
    {
        /// <summary>
        /// Maps runnables to tasks in the given task creator.
        /// </summary>
        /// <param name="graph">The dependency graph containing the dependencies between runnables.</param>
        /// <param name="tasks">The task creator.</param>
        void MapRunnables(IDependencyGraph graph, ITaskCreator tasks);

        /// <summary>
        /// Create a schedule for all created tasks with the help of the IDependencyGraph.
        /// </summary>
        /// <param name="graph">The dependency graph of the CPU operatiing system.</param>
        /// <param name="tasks">The task creator.</param>
        void CreateOrdering(IDependencyGraph graph, ITaskCreator tasks);
    }
}
