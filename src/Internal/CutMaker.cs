/*
 * Breaks cycles among runnables by switching off data-access connections, setting their Active
 * flag to false rather than removing them. MakeCutStronglyConnected groups a runnable set with a
 * forward walk over active writes and then a backward walk over active reads. In the first group
 * with no active read or constraint coming from outside, it deactivates every read of the runnable
 * whose name sorts first. MakeCutTasks deactivates reads whose source is mapped to a different
 * task. MakeCutConstraint walks forward from one runnable along active writes and deactivates each
 * write that leads into the other. Every walk and check here skips inactive connections, so a cut
 * made by one call is ignored by all later calls.
 */
namespace torneTec.SystemDesk.Components.OSBuilder.Internal
{
    using System.Collections.Generic;

    /// <summary>
    /// Implements algorithm for making cuts from SCC
    /// </summary>
    internal class CutMaker
    {
        /// <summary>
        /// Compares two runnables by name.
        /// </summary>
        private class SortRunnablesByName : System.Collections.Generic.IComparer<IRunnableRepresentation>
        {
            #region IComparer<IRunnableRepresentation> Members

            /// <summary>
            /// Compares two runnables by name.
            /// </summary>
            /// <param name="runnable1">First runnable.</param>
            /// <param name="runnable2">Second runnable.</param>
            /// <returns>-1 runnable1 is less than runnable 2, 0 if runnable 1 is equal to runnable2, 1 if runnable1 is greather than runnable2.</returns>
            public int Compare(IRunnableRepresentation runnable1, IRunnableRepresentation runnable2)
            {
                // Orders by string.CompareTo on the names, which uses current-culture comparison;
                // for "Alpha" and "Beta" it returns a negative value, so "Alpha" sorts first.
                return runnable1.RunnableValue.Name.CompareTo(runnable2.RunnableValue.Name);
            }

            #endregion
        }

        /// <summary>
        /// Finds a cut from SCC
        /// </summary>
        /// <returns>Returns true if found false otherwise</returns>
        public bool MakeCutStronglyConnected(LinkedList<IRunnableRepresentation> runnables)
        {
            // if only one runnables -> nothing to do
            if (runnables.Count < 2)
            {
                // An empty or single-element list is reported as successful without touching any
                // connection.
                return true;
            }

            // Visited set shared by both walks; it is cleared between them so the second walk
            // starts fresh.
            Dictionary<IRunnableRepresentation, bool> usedRunnables = new Dictionary<IRunnableRepresentation, bool>();
            // Holds runnables in the order the first walk dequeues them, and this order decides
            // where each group of the second walk is seeded.
            LinkedList<IRunnableRepresentation> readingRunnables = new LinkedList<IRunnableRepresentation>();
            // Groups found by the second walk; each new group is prepended, so the last group
            // found is examined first.
            LinkedList<LinkedList<IRunnableRepresentation>> partition = new LinkedList<LinkedList<IRunnableRepresentation>>();
            // Used as a FIFO queue (added at the end, taken from the front), so both walks are
            // breadth-first despite the name.
            LinkedList<IRunnableRepresentation> stack = new LinkedList<IRunnableRepresentation>();


            // for each non-visited runnable
            foreach (IRunnableRepresentation runnable1 in runnables)
            {
                if (!usedRunnables.ContainsKey(runnable1))
                {
                    // BFS search in reading direction
                    stack.AddLast(runnable1);
                    // A runnable is marked visited only when dequeued, so it can be queued more
                    // than once; repeated entries can land in readingRunnables, and the second
                    // walk skips them through its own visited check.
                    while (stack.Count != 0)
                    {
                        IRunnableRepresentation tempRunnable = stack.First.Value;
                        stack.RemoveFirst();
                        readingRunnables.AddLast(tempRunnable);
                        // enqueue all writeValues for processing
                        foreach (IDataAccessConnection connection in tempRunnable.ImplicitWrites)
                        {
                            // Only active connections link runnables, so writes switched off by an
                            // earlier cut are no longer followed.
                            if ((connection.Active) && (!usedRunnables.ContainsKey(connection.Target)))
                            {
                                stack.AddLast(connection.Target);
                            }
                        }

                        foreach (IDataAccessConnection connection in tempRunnable.ExplicitWrites)
                        {
                            if ((connection.Active) && (!usedRunnables.ContainsKey(connection.Target)))
                            {
                                stack.AddLast(connection.Target);
                            }
                        }

                        // mark as visited
                        usedRunnables[tempRunnable] = true;
                    }
                }
            }

            // in the 2nd BFS search not found runnables are from other partition
            usedRunnables.Clear();

            // for each non-visited runnable
            foreach (IRunnableRepresentation runnableBegin in readingRunnables)
            {
                // Each runnable not yet reached, taken in reading order, seeds a new group.
                if (!usedRunnables.ContainsKey(runnableBegin))
                {
                    // BFS search in opsite (writing) direction
                    stack.AddLast(runnableBegin);
                    LinkedList<IRunnableRepresentation> newPartition = new LinkedList<IRunnableRepresentation>();
                    while (stack.Count != 0)
                    {
                        IRunnableRepresentation tempRunnable = stack.First.Value;
                        stack.RemoveFirst();
                        // Prepending leaves each group in reverse dequeue order.
                        newPartition.AddFirst(tempRunnable);

                        // enqueue all readValues for processing
                        foreach (IDataAccessConnection connection in tempRunnable.ImplicitReads)
                        {
                            // Walks against the data flow: a read's Source is the runnable that
                            // writes the value.
                            if ((connection.Active) && (!usedRunnables.ContainsKey(connection.Source)))
                            {
                                stack.AddLast(connection.Source);
                            }
                        }

                        foreach (IDataAccessConnection connection in tempRunnable.ExplicitReads)
                        {
                            if ((connection.Active) && (!usedRunnables.ContainsKey(connection.Source)))
                            {
                                stack.AddLast(connection.Source);
                            }
                        }

                        // mark as visited
                        usedRunnables[tempRunnable] = true;
                    }

                    // Example: A writes to B and B writes to A. The first walk gives reading order
                    // A, B; the second starts at A, follows A's read back to B, and yields the
                    // single group {B, A}.
                    partition.AddFirst(newPartition);
                }
            }

            // find first partition without incoming active connections from outside;
            // if there is none -> return false
            bool isPossibleToDeleteRunnable;
            IRunnableRepresentation[] sortedRunnables;
            bool isPossibleToDelete = false;
            // A group qualifies only when none of its runnables has an active read, explicit or
            // implicit, from outside the group, and none is the target of an active constraint
            // whose source lies outside.
            foreach (LinkedList<IRunnableRepresentation> partitionRunnables in partition)
            {
                // check for deleting
                isPossibleToDeleteRunnable = false;
                foreach (IRunnableRepresentation runnable in partitionRunnables)
                {
                    foreach (IDataAccessConnection connection in runnable.ExplicitReads)
                    {
                        if ((connection.Active) && (!partitionRunnables.Contains(connection.Source)))
                        {
                            // Setting the flag to true marks the group as having an incoming
                            // connection from outside, so it is skipped.
                            isPossibleToDeleteRunnable = true;
                            break;
                        }
                    }

                    if (isPossibleToDeleteRunnable)
                    {
                        break;
                    }

                    foreach (IDataAccessConnection connection in runnable.ImplicitReads)
                    {
                        if ((connection.Active) && (!partitionRunnables.Contains(connection.Source)))
                        {
                            isPossibleToDeleteRunnable = true;
                            break;
                        }
                    }

                    if (isPossibleToDeleteRunnable)
                    {
                        break;
                    }

                    // Constraints count only where this runnable is the target, that is,
                    // requirements coming into the group.
                    foreach (IInterRunnableConnection connection in runnable.Constraints)
                    {
                        if ((connection.Active) && (connection.Target == runnable) && (!partitionRunnables.Contains(connection.Source)))
                        {
                            isPossibleToDeleteRunnable = true;
                            break;
                        }
                    }

                    if (isPossibleToDeleteRunnable)
                    {
                        break;
                    }
                }

                if (!isPossibleToDeleteRunnable)
                {
                    // improvment: for determenistic result: sort runnables by name
                    sortedRunnables = new IRunnableRepresentation[partitionRunnables.Count];
                    partitionRunnables.CopyTo(sortedRunnables, 0);
                    // Sorting by name makes the choice independent of the order the walks
                    // produced; each group holds at least its seed runnable, so index 0 always
                    // exists.
                    System.Array.Sort(sortedRunnables, new SortRunnablesByName());

                    // choose deleting only the reads of the first runnable
                    foreach (IDataAccessConnection connection in sortedRunnables[0].ExplicitReads)
                    {
                        // Every read of the chosen runnable is switched off, including reads from
                        // inside the group; in the A/B example A sorts first, so A's read from B
                        // is deactivated and the cycle is broken.
                        connection.Active = false;
                    }

                    foreach (IDataAccessConnection connection in sortedRunnables[0].ImplicitReads)
                    {
                        connection.Active = false;
                    }

                    isPossibleToDelete = true;
                    // Only one group is cut per call; cycles in other groups are left as they are.
                    break;
                }
            }

            if (!isPossibleToDelete)
            {
                // Every group has an incoming active connection from outside, so no connection has
                // been changed.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes all readValues and explicitVaues which is connected to task unbelonged runnables(runnables witch is executed on another core).
        /// </summary>
        /// <param name="tasks">Tasks creator.</param>
        public void MakeCutTasks(ITaskCreator tasks)
        {
            // Each connection is reached through its reader, so only reads are examined; writes
            // are not visited here.
            foreach (ITask task in tasks.GetAllTasks())
            {
                foreach (IRunnableRepresentation runnableValue in task.MappedRunnableValues)
                {
                    foreach (IDataAccessConnection connection in runnableValue.ExplicitReads)
                    {
                        // Example: if a task maps R1 and R2, R2's read from R1 stays active while
                        // R2's read from R3, mapped to another task, is switched off.
                        if ((connection.Active) && (!task.MappedRunnableValues.Contains(connection.Source)))
                        {
                            connection.Active = false;
                        }
                    }

                    foreach (IDataAccessConnection connection in runnableValue.ImplicitReads)
                    {
                        if ((connection.Active) && (!task.MappedRunnableValues.Contains(connection.Source)))
                        {
                            connection.Active = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes connection between first runnable (runnableBefore) and second (runnableAfter)
        /// </summary>
        public void MakeCutConstraint(IRunnableRepresentation runnableBefore, IRunnableRepresentation runnableAfter)
        {
            // forward search in direction of writing it is used to match Flow Graph Marker definition
            LinkedList<IRunnableRepresentation> stack = new LinkedList<IRunnableRepresentation>();
            Dictionary<IRunnableRepresentation, bool> usedRunnables = new Dictionary<IRunnableRepresentation, bool>();

            // The search starts at runnableAfter and follows active writes, reaching every
            // runnable that data flows to from it.
            stack.AddLast(runnableAfter);
            while (stack.Count != 0)
            {
                IRunnableRepresentation tempRunnable = stack.First.Value;
                stack.RemoveFirst();

                // iterate all implicit writeValues and explicit writeValues
                foreach (IDataAccessConnection writeValue in tempRunnable.ImplicitWrites)
                {
                    // Inactive writes are neither cut nor followed.
                    if (writeValue.Active)
                    {
                        // check target
                        if (writeValue.Target == runnableBefore)
                        {
                            // A write into runnableBefore from any runnable reachable from
                            // runnableAfter is switched off and runnableBefore is never queued
                            // through it, so after the call no active write path leads from
                            // runnableAfter to runnableBefore.
                            writeValue.Active = false;
                        }
                        else
                        {
                            // check usedRunnables runnable
                            if (!usedRunnables.ContainsKey(writeValue.Target))
                            {
                                // Visited is recorded only on dequeue, so a runnable can be queued
                                // several times; reprocessing finds its writes into runnableBefore
                                // already inactive, and the loop still ends because processed
                                // targets are not queued again.
                                stack.AddLast(writeValue.Target);
                            }
                        }
                    }
                }

                foreach (IDataAccessConnection writeValue in tempRunnable.ExplicitWrites)
                {
                    if (writeValue.Active)
                    {
                        // check target
                        if (writeValue.Target == runnableBefore)
                        {
                            writeValue.Active = false;
                        }
                        else
                        {
                            // check usedRunnables runnable
                            if (!usedRunnables.ContainsKey(writeValue.Target))
                            {
                                stack.AddLast(writeValue.Target);
                            }
                        }
                    }
                }

                // this runnable is visited
                usedRunnables[tempRunnable] = true;
            }
        }
    }
}
