/*
 * Places runnables into tasks, then orders each task's runnables so that readers run after writers
 * and declared StartAfter orderings hold. MapRunnables must run first, filling each task's
 * MappedRunnableValues. CreateOrdering then turns StartAfter attributes into active constraint
 * connections and lets a CutMaker adjust the tasks. It then rebuilds every task's list by
 * repeatedly taking runnables with no active incoming reads or constraints. Cycles are handed to a
 * CutMaker to break; if it cannot, an error message is submitted and an OSBuilderException is
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.SystemDesk.Components.OSBuilder.Messages;
using torneTec.SystemDesk.Entities.EntityFoundation.Core;
using torneTec.SystemDesk.Entities.EntityFoundation.CustomAttributes;
using torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour;
using torneTec.SystemDesk.Components.OSBuilder.Exceptions;

namespace torneTec.SystemDesk.Components.OSBuilder.Internal
{
    class Scheduler : IScheduler
    {
        /// <summary>
        /// A purely timer-triggered runnable goes to the cyclic task keyed by its CycleTime; any
        /// other goes to the event task keyed by the runnable itself. Runnables with AssignToTask
        /// false are skipped.
        /// </summary>
        public void MapRunnables(IDependencyGraph graph, ITaskCreator tasks)
        {
            ITask tasktemp;

            foreach (IRunnableRepresentation runnable in graph.RunnableValues)
            {
                tasktemp = null;
                if (runnable.AssignToTask)
                {
                    if (TriggeredByTimingEvent(runnable))                    {

                        tasktemp = tasks.GetCyclicTasks()[runnable.CycleTime];
                    }
                    else
                    {
                        tasktemp = tasks.GetEventTasks()[runnable];

                    }

                    // Appends, so the mapped order follows graph.RunnableValues until
                    // CalculateOrdering rewrites it.
                    tasktemp.MappedRunnableValues.AddLast(runnable);
                }

            }
        }

        /// <summary>
        /// Each StartAfter constraint is reported to the CutMaker and added to the graph as an
        /// active InterRunnableConnection before the cut and ordering steps run, because the
        /// ordering reads those connections' Active flags. graph.Reset is called last, after
        /// ordering has deactivated those connections.
        /// </summary>
        public void CreateOrdering(IDependencyGraph graph, ITaskCreator tasks)
        {
            Dictionary<ITask, LinkedList<OrderingConstraint>> resultsHard = new Dictionary<ITask, LinkedList<OrderingConstraint>>();

            CreateConstraints(graph, tasks, resultsHard);
            CutMaker cutMaker = new CutMaker();

            foreach (KeyValuePair<ITask, LinkedList<OrderingConstraint>> resultPair in resultsHard)
            {
                InterRunnableConnection connection;
                foreach (OrderingConstraint constraint in resultPair.Value)
                {
                    cutMaker.MakeCutConstraint(constraint.RunnableBefore, constraint.RunnableAfter);
                    connection = new InterRunnableConnection();
                    connection.Active = true;
                    connection.Source = constraint.RunnableBefore;
                    connection.Target = constraint.RunnableAfter;
                    graph.AddConstraintConnection(connection);
                }
            }   
            // execute every cut
            cutMaker.MakeCutTasks(tasks);
         
            CalculateOrdering(tasks);
            graph.Reset();


        }

        /// <summary>
        /// Rebuilds each task's list in execution order. The current list is copied, the task's
        /// list is cleared, and runnables are appended back as they become ready.
        /// </summary>
        private void CalculateOrdering(ITaskCreator tasks)
        {
            CutMaker cutMaker = new CutMaker();

            LinkedList<IRunnableRepresentation> tempRunnableValueList;

            foreach (ITask task in tasks.GetAllTasks())
            {                                
                tempRunnableValueList = new LinkedList<IRunnableRepresentation>(task.MappedRunnableValues);

                task.MappedRunnableValues.Clear();

                ScheduleZeroIndegree(tempRunnableValueList, task);
                
                // Whatever is left after a pass is blocked by a cycle. A fresh CutMaker is asked
                // to break it, and scheduling resumes only if it reports success.
                while (tempRunnableValueList.Count != 0)
                {
                    if (!cutMaker.MakeCutStronglyConnected(tempRunnableValueList))
                    {
                        MessageWrapper.Submit(new ConstraintCycleErrorMessage(task.Name));
                        throw new OSBuilderException(Properties.Resources.ConstraintPreventsSchedulingErrorMessage);
                    }
                    ScheduleZeroIndegree(tempRunnableValueList, task);
                }
            }
        }

        /// <summary>
        /// Kahn-style pass: a runnable is ready when none of its implicit or explicit reads is
        /// active and no active constraint has it as Target. Placing it appends it to the task and
        /// deactivates all its writes and the constraints it is the Source of, which unblocks
        /// readers sharing those connection objects. Example: in list [B, A], where B reads what A
        /// writes, the first sweep skips B and places A, and the next sweep places B.
        /// </summary>
        private void ScheduleZeroIndegree(LinkedList<IRunnableRepresentation> runnables, ITask task)
        {
            bool change = true;


            // Placed runnables are collected here and removed after the foreach, because removing
            // from a LinkedList while enumerating it throws InvalidOperationException.
            LinkedList<IRunnableRepresentation> edited = new LinkedList<IRunnableRepresentation>();

            // Repeats sweeps until one places nothing or the list is empty; runnables still
            // blocked stay in runnables for the caller.
            while (change && runnables.Count != 0)
            {
                change = false;
                bool foundBlocking;
                foreach (IRunnableRepresentation runnable in runnables)
                {                                                            
                    foundBlocking = false;

                    foreach (IDataAccessConnection read in runnable.ImplicitReads)
                    {
                        if (read.Active)
                        {
                            foundBlocking = true;
                            break;
                        }
                    }
                    if (!foundBlocking)
                    {
                        foreach (IDataAccessConnection read in runnable.ExplicitReads)
                        {
                            if (read.Active)
                            {
                                foundBlocking = true;
                                break;
                            }
                        }
                        if (!foundBlocking)
                        {
                            
                            foreach (IInterRunnableConnection constraint in runnable.Constraints)
                            {
                                if (constraint.Active)
                                {
                                    if (constraint.Target == runnable)
                                    {
                                        foundBlocking = true;
                                        break;
                                    }
                                }
                            }

                            if (!foundBlocking)
                            {
                                task.MappedRunnableValues.AddLast(runnable);
                                edited.AddLast(runnable);
                                change = true;
                                foreach (IDataAccessConnection write in runnable.ImplicitWrites)
                                {
                                    write.Active = false;
                                }
                                foreach (IDataAccessConnection write in runnable.ExplicitWrites)
                                {
                                    write.Active = false;
                                }

                                foreach (IInterRunnableConnection constraint in runnable.Constraints)
                                {
                                    if (constraint.Source == runnable)
                                    {
                                        constraint.Active = false;
                                    }
                                }
                            }
                        }
                    }
                }
                foreach (IRunnableRepresentation editedRunnable in edited)
                {
                    runnables.Remove(editedRunnable);
                }
                edited.Clear();
                
            }
        }

        /// <summary>
        /// Links only runnables within the same task. For each runnable, the values of its custom
        /// attributes named StartAfter are compared with the QualifiedName of every runnable mapped
        /// to that task. Each match yields a hard constraint (CanBeViolated false) that makes the
        /// match run first. Names of runnables in other tasks produce nothing, and a name listed
        /// twice still yields one constraint per matching runnable.
        /// </summary>
        private void CreateConstraints(IDependencyGraph graph,ITaskCreator tasks, Dictionary<ITask, LinkedList<OrderingConstraint>> resultsHard)
        {
            LinkedList<ITask> allTasks = tasks.GetAllTasks();
            LinkedList<string> startAfterRunnable;
            OrderingConstraint tempOrderingCons;
            foreach (ITask task in allTasks)
            {
                resultsHard[task] = new LinkedList<OrderingConstraint>();
                foreach (IRunnableRepresentation runnable in task.MappedRunnableValues)
                {
                    startAfterRunnable = new LinkedList<string>();
                    
                    if(runnable.RunnableValue.CustomAttributes != null)
                    {                    
                        foreach (CustomAttribute customAttribute in runnable.RunnableValue.CustomAttributes)
                        {
                            if (customAttribute.Name == "StartAfter")
                            {
                                startAfterRunnable.AddLast(customAttribute.AttributeValue);
                            }
                        }
                        foreach (IRunnableRepresentation tempRunnableValue in task.MappedRunnableValues)
                        {
                            if (startAfterRunnable.Contains((string)tempRunnableValue.RunnableValue.QualifiedName))
                            {
                                tempOrderingCons = new OrderingConstraint();
                                tempOrderingCons.CanBeViolated = false;
                                tempOrderingCons.RunnableBefore = tempRunnableValue;
                                tempOrderingCons.RunnableAfter = runnable;
                                resultsHard[task].AddLast(tempOrderingCons);
                            }
                        }
                    }
                }
            }
        }        

        /// <summary>
        /// True only when every trigger event resolves to a TimingEventValue, the runnable has no
        /// wait points, and CycleTime is above 0. A runnable with no trigger events at all passes
        /// the first test, so its cycle time and wait points decide.
        /// </summary>
        private bool TriggeredByTimingEvent(IRunnableRepresentation runnable)
        {            
            bool triggeredByTimer = true;
            TimingEventValue tempTimer;
            foreach (ObjectReference trigger in runnable.RunnableValue.TriggerEvents)
            {
                if (!trigger.TryTargetAs<TimingEventValue>(out tempTimer))
                {
                    triggeredByTimer = false;
                    break;
                }
            }

            if (triggeredByTimer)
            {                
                if (runnable.RunnableValue.WaitPoints.Count == 0 && runnable.CycleTime > 0)
                {
                    return true;
                }
            }


            return false;
        }
        
    }
}
