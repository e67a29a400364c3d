/*
 * A named task holding the runnables the Scheduler maps into it.
 */
using System.Collections.Generic;

namespace torneTec.SystemDesk.Components.OSBuilder.Internal
{
    class Task : ITask
    {
        private LinkedList<IRunnableRepresentation> mappedRunnableValues;
        private string name;


        public Task(string name)
        {
            this.name = name;
            mappedRunnableValues = new LinkedList<IRunnableRepresentation>();
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// The reference is get-only, but the list is mutable: the Scheduler appends to it, clears
        /// it and refills it in execution order.
        /// </summary>
        public LinkedList<IRunnableRepresentation> MappedRunnableValues
        {
            get
            {
                return mappedRunnableValues;
            }
        }

    }
}
