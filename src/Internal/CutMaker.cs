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
                return true;
            }

            Dictionary<IRunnableRepresentation, bool> usedRunnables = new Dictionary<IRunnableRepresentation, bool>();
            LinkedList<IRunnableRepresentation> readingRunnables = new LinkedList<IRunnableRepresentation>();
            LinkedList<LinkedList<IRunnableRepresentation>> partition = new LinkedList<LinkedList<IRunnableRepresentation>>();
            LinkedList<IRunnableRepresentation> stack = new LinkedList<IRunnableRepresentation>();


            // for each non-visited runnable
            foreach (IRunnableRepresentation runnable1 in runnables)
            {
                if (!usedRunnables.ContainsKey(runnable1))
                {
                    // BFS search in reading direction
                    stack.AddLast(runnable1);
                    while (stack.Count != 0)
                    {
                        IRunnableRepresentation tempRunnable = stack.First.Value;
                        stack.RemoveFirst();
                        readingRunnables.AddLast(tempRunnable);
                        // enqueue all writeValues for processing
                        foreach (IDataAccessConnection connection in tempRunnable.ImplicitWrites)
                        {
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
                if (!usedRunnables.ContainsKey(runnableBegin))
                {
                    // BFS search in opsite (writing) direction
                    stack.AddLast(runnableBegin);
                    LinkedList<IRunnableRepresentation> newPartition = new LinkedList<IRunnableRepresentation>();
                    while (stack.Count != 0)
                    {
                        IRunnableRepresentation tempAectArrayValue = stack.First.Value;
                        stack.RemoveFirst();
                        newPartition.AddFirst(tempAectArrayValue);

                        // enqueue all readValues for processing
                        foreach (IDataAccessConnection connection in tempAectArrayValue.ImplicitReads)
                        {
                            if ((connection.Active) && (!usedRunnables.ContainsKey(connection.Source)))
                            {
                                stack.AddLast(connection.Source);
                            }
                        }

                        foreach (IDataAccessConnection connection in tempAectArrayValue.ExplicitReads)
                        {
                            if ((connection.Active) && (!usedRunnables.ContainsKey(connection.Source)))
                            {
                                stack.AddLast(connection.Source);
                            }
                        }

                        // mark as visited
                        usedRunnables[tempAectArrayValue] = true;
                    }

                    partition.AddFirst(newPartition);
                }
            }

            // find first partition without incoming active connections from outside;
            // if there is none -> return false
            bool isPossibleToDeleteRunnable;
            IRunnableRepresentation[] np;
            bool isPossibleToDelete = false;
            foreach (LinkedList<IRunnableRepresentation> tempConHelpList in partition)
            {
                // check for deleting
                isPossibleToDeleteRunnable = false;
                foreach (IRunnableRepresentation aect in tempConHelpList)
                {
                    foreach (IDataAccessConnection connection in aect.ExplicitReads)
                    {
                        if ((connection.Active) && (!tempConHelpList.Contains(connection.Source)))
                        {
                            isPossibleToDeleteRunnable = true;
                            break;
                        }
                    }

                    if (isPossibleToDeleteRunnable)
                    {
                        break;
                    }

                    foreach (IDataAccessConnection connection in aect.ImplicitReads)
                    {
                        if ((connection.Active) && (!tempConHelpList.Contains(connection.Source)))
                        {
                            isPossibleToDeleteRunnable = true;
                            break;
                        }
                    }

                    if (isPossibleToDeleteRunnable)
                    {
                        break;
                    }

                    foreach (IInterRunnableConnection connection in aect.Constraints)
                    {
                        if ((connection.Active) && (connection.Target == aect) && (!tempConHelpList.Contains(connection.Source)))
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
                    // improvment: for determenistic result: sort avectValue by aectName
                    np = new IRunnableRepresentation[tempConHelpList.Count];
                    tempConHelpList.CopyTo(np, 0);
                    System.Array.Sort(np, new SortRunnablesByName());

                    // choose deleting only sortest aectValue
                    foreach (IDataAccessConnection connection in np[0].ExplicitReads)
                    {
                        connection.Active = false;
                    }

                    foreach (IDataAccessConnection connection in np[0].ImplicitReads)
                    {
                        connection.Active = false;
                    }

                    isPossibleToDelete = true;
                    break;
                }
            }

            if (!isPossibleToDelete)
            {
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
            foreach (ITask task in tasks.GetAllTasks())
            {
                foreach (IRunnableRepresentation runnableValue in task.MappedRunnableValues)
                {
                    foreach (IDataAccessConnection connection in runnableValue.ExplicitReads)
                    {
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

            stack.AddLast(runnableAfter);
            while (stack.Count != 0)
            {
                IRunnableRepresentation tempRunnable = stack.First.Value;
                stack.RemoveFirst();

                // iterate all implicit writeValues and explicit writeValues
                foreach (IDataAccessConnection writeValue in tempRunnable.ImplicitWrites)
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
