/*
 * Maps the runnables of a dependency graph onto OS tasks. CreateTasks walks graph.RunnableValues
 * in order, drops concurrently invokable server runnables, and sends each remaining runnable to
 * CreateTimedTask if it is time-triggered or to CreateEventTask otherwise. All runnables with the
 * same cycle time share one task, named from that time, while each event runnable gets its own
 * task. Both paths create the OS-side TaskWrapper through osWrapper.AddTask and record a matching
 * Task in the shared collections. The getters return those same live collections, so they are only
 * complete after CreateTasks has run.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using torneTec.SystemDesk.Entities;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour;
using torneTec.SystemDesk.Entities.SoftwareSystems.InterfaceElements;
using torneTec.SystemDesk.Core;
using torneTec.SystemDesk.Components.OSBuilder.Exceptions;
using torneTec.SystemDesk.Components.OSBuilder.Messages;
using torneTec.SystemDesk.Components.OSBuilder.Rte.AUTOSAR_3_1_2;
using torneTec.SystemDesk.Entities.EntityFoundation;
using torneTec.SystemDesk.Components.OSBuilder.Internal.Plugin;

namespace torneTec.SystemDesk.Components.OSBuilder.Internal
  {
  internal class TaskCreator : ITaskCreator
    {
    /// <summary>
    /// Keyed by cycle time, so each distinct value maps to exactly one shared task, kept in
    /// ascending order.
    /// </summary>
    private SortedDictionary<double, ITask> timeTriggeredTasks;
    /// <summary>
    /// Keys are equal when their component and runnable names join to the same text, so a second
    /// such runnable replaces the first one's value.
    /// </summary>
    private SortedDictionary<IRunnableRepresentation, ITask> eventTasks;
    /// <summary>
    /// Links each OS-side wrapper to its Task. CreateTimedTask searches it by value to get back
    /// from a shared Task to its wrapper.
    /// </summary>
    private Dictionary<TaskWrapper, ITask> taskToRepr;
    /// <summary>
    /// Holds tasks in creation order, which follows the order of graph.RunnableValues.
    /// </summary>
    private LinkedList<ITask> allTasks;
    /// <summary>
    /// Every task created here gets this priority, and nothing in this class changes it.
    /// </summary>
    private int defaultPriority = 10;

    internal int DefaultPriority
      {
      get
        {
        return defaultPriority;
        }
      }

    public TaskCreator()
      {
      timeTriggeredTasks = new SortedDictionary<double, ITask>();
      eventTasks = new SortedDictionary<IRunnableRepresentation, ITask>(new EventComparer());
      taskToRepr = new Dictionary<TaskWrapper, ITask>();
      allTasks = new LinkedList<ITask>();
      }
      
    #region private classes
    /// <summary>
    /// RunnableEntities are sorted by the atomic software
    /// component name and then by runnable name
    /// </summary>
    private class EventComparer : IComparer<IRunnableRepresentation>
      {
      /// <summary>
      /// Compares the text "component/runnable" with string.CompareTo. For example, "CompA/Run1"
      /// sorts before "CompA/Run2", and both sort before "CompB/Run0".
      /// </summary>
      public int Compare(IRunnableRepresentation run1, IRunnableRepresentation run2)
        {
        string c1 = run1.AtomicSoftwareComponent.Name;
        string c2 = run2.AtomicSoftwareComponent.Name;
        string r1 = run1.RunnableValue.Name;
        string r2 = run2.RunnableValue.Name;
        string s1 = c1 + "/" + r1;
        string s2 = c2 + "/" + r2;
        return s1.CompareTo(s2);
        }
      }
      #endregion

    #region private methods

    /// <summary>
    /// Reuses the task for an equal cycle time, or creates one. A shared task's schedule only ever
    /// moves from NON to FULL, never back.
    /// </summary>
    private void CreateTimedTask(OsWrapper osWrapper, IRte rteConfig, IRunnableRepresentation runnable)
      {
      double samplingTime = runnable.CycleTime;

      // try to find sampling time in cyclic tasks
      ITask taskObj;
      if (!timeTriggeredTasks.TryGetValue(samplingTime, out taskObj))
        {
        TaskWrapper task = osWrapper.AddTask();
        string taskName = CreateTaskName(samplingTime);
        // CreateTaskName returns null when the time has no whole number of s, ms, microseconds or
        // ns. The error is reported and the build aborts.
        if (String.IsNullOrEmpty(taskName))
          {
          MessageWrapper.Submit(new InvalidTaskNameErrorMessage(runnable.RunnableValue));
          throw new OSBuilderException();
          }
        task.Name = taskName;
        task.Priority = defaultPriority;
        task.SetSampleTime(samplingTime, rteConfig);
        // if the runnable operation invocation is not empty, we need a FULL task, otherwise NON is enough
        if (runnable.RunnableValue.OperationAccess != null && runnable.RunnableValue.OperationAccess.Count > 0)
          task.OSTaskSchedule = TaskWrapper.ScheduleType.FULL;
        else
          task.OSTaskSchedule = TaskWrapper.ScheduleType.NON;

        // The Task gets the same name as the wrapper so the two can be matched.
        taskObj = new Task(taskName);
        timeTriggeredTasks[samplingTime] = taskObj;
        taskToRepr[task] = taskObj;
        allTasks.AddLast(taskObj);
        }
      else if (runnable.RunnableValue.OperationAccess != null && runnable.RunnableValue.OperationAccess.Count > 0)
        {
        taskToRepr.First(entry => entry.Value == taskObj).Key.OSTaskSchedule = TaskWrapper.ScheduleType.FULL;
        }
      }

    /// <summary>
    /// Event tasks are never shared. A second call for a runnable with the same comparer key adds
    /// another OS task and overwrites its eventTasks entry.
    /// </summary>
    private void CreateEventTask(OsWrapper osWrapper, IRte rteConfig, IRunnableRepresentation runnable)
      {
      // each event triggered task will get its own OS task
      TaskWrapper task = osWrapper.AddTask();
      // Uses the count before insertion, so the first event task is "Task0", the next "Task1", and
      // so on.
      task.Name = "Task" + eventTasks.Count;
      // A cycle time of 0 is passed on as -1.
      task.SetSampleTime(runnable.CycleTime == 0 ? -1 : runnable.CycleTime, rteConfig);
      task.OSTaskSchedule = TaskWrapper.ScheduleType.NON;
      task.Priority = defaultPriority;

      // if the runnable operation invocation is not empty, we need a FULL and an EXTENDED task, otherwise NON and BASIC is enough
      if (runnable.RunnableValue.OperationAccess != null && runnable.RunnableValue.OperationAccess.Count > 0)
        {
        task.OSTaskSchedule = TaskWrapper.ScheduleType.FULL;
        task.SetTaskType(TaskWrapper.TaskType.EXTENDED, rteConfig);
        }

      // Wait points alone force EXTENDED, even without operation access.
      if (runnable.RunnableValue.WaitPoints.Count > 0)
        {
        task.SetTaskType(TaskWrapper.TaskType.EXTENDED, rteConfig);
        }

      if (runnable.OperationInvoked)
        {
        if (runnable.AccessedByClients != null && runnable.AccessedByClients.Count > 0)
          {
          Boolean hasSynchronCall = false;
          Boolean hasAsynchronCall = false;
          Boolean hasTimeoutCall = false;
          Boolean hasNoTimeoutCall = false;

          foreach (OperationAccessConnection opAccess in runnable.AccessedByClients)
            {
            // The flags depend only on opAccess, so a client sets them only if its runnable has at
            // least one OperationAccess entry. A null OperationAccess makes this foreach throw.
            foreach (OperationAccessDetailValue opAccessDetailValue in opAccess.Source.RunnableValue.OperationAccess)
              {
              hasAsynchronCall |= opAccess.IsCalledAsynchron;
              hasSynchronCall |= opAccess.IsCalledSynchron;
              hasTimeoutCall |= opAccess.IsCalledWithTimeout;
              hasNoTimeoutCall |= opAccess.IsCalledWithoutTimeout;
              }
            }

          // The flags are gathered over all clients. A synchronous call from one client and a
          // timeout call from another still give FULL.
          if (hasSynchronCall)
            {
            if (hasTimeoutCall)
              {
              task.OSTaskSchedule = TaskWrapper.ScheduleType.FULL;
              }
            }
          }
        }

      // store the task into dictionaries
      Task taskObj = new Task(task.Name);
      eventTasks[runnable] = taskObj;
      taskToRepr[task] = taskObj;
      allTasks.AddLast(taskObj);
      }

    /// <summary>
    /// Multiplies by 1000 until the value is whole. For 0.01: 0.01 is not whole, ×1000 gives 10.00,
    /// which equals 10, so the name is "Task_10ms". For 2 the name is "Task_2s".
    /// </summary>
    private string CreateTaskName(double samplingTime)
      {
      string taskName = null;

      //from the sample time, find the biggest unit in which the sample time can be expressed without floating point
      decimal decSampleTime = new decimal(samplingTime);
      bool found = false;
      string[] units = { "s", "ms", "microseconds", "ns" };
      int unitPower;
      for (unitPower = 0; unitPower < units.Length; unitPower++)
        {
        // decimal Equals compares values, so trailing zeros such as 10.00 still match 10.
        decimal intPart = decimal.Truncate(decSampleTime);
        if (decSampleTime.Equals(intPart))
          {
          taskName = String.Format("Task_{0:F0}", intPart);
          found = true;
          break;
          }
        decSampleTime = decSampleTime * 1000;
        }

      // if the sampling period cannot be expressed without fractions in any unit, taskName is still null
      if (!found)
        {
        taskName = null;
        }
      else
        {
        // try to get the unit from the units array
        try
          {
          // unitPower holds the number of ×1000 steps taken before the break, which selects the
          // matching unit suffix.
          taskName += units[unitPower];
          }
        catch (IndexOutOfRangeException)
          {
          taskName = null; // the sampling time is not in a valid unit
          }
        }
      return taskName;
      }

    #endregion

    #region ITaskCreator Members

    public void CreateTasks(IDependencyGraph graph, OsWrapper osWrapper, IRte rteConfig)
      {
      // create the task via OS wrapper
      foreach (IRunnableRepresentation run in graph.RunnableValues)
        {
        // AccessedByClients is only read when SynchronousServer is false, because ||
        // short-circuits.
        if (run.AssignToTask && run.OperationInvoked)
          {
          if (run.SynchronousServer || run.AccessedByClients.Count == 0)
            {
            if (run.RunnableValue.CanBeInvokedConcurrently)
              {
              MessageWrapper.Submit(new ConcurrentlyInvokableServerRunnableInfoMessage(run.RunnableValue));
              // since concurrently invokable runnables do not need any OS resources,
              // they can be ignored by task mapping.
              run.AssignToTask = false;
              }
            }
          }

        if (run.AssignToTask)
          {
          if (run.TimeTriggered)
            {
            CreateTimedTask(osWrapper, rteConfig, run);
            }
          else
            {
            CreateEventTask(osWrapper, rteConfig, run);
            }
          }
        }

      }

    /// <summary>
    /// Returns the internal collection itself, so changes made by a caller affect this creator.
    /// </summary>
    public SortedDictionary<double, ITask> GetCyclicTasks()
      {
      return timeTriggeredTasks;
      }

    public SortedDictionary<IRunnableRepresentation, ITask> GetEventTasks()
      {
      return eventTasks;
      }

    public Dictionary<TaskWrapper, ITask> GetTaskRepresentation()
      {
      return taskToRepr;
      }

    public LinkedList<ITask> GetAllTasks()
      {
      return allTasks;
      }

    #endregion
    }
  }
