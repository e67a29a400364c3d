namespace torneTec.SystemDesk.Components.OSBuilder.Internal
{
    /// <summary>
    /// Represents a runnable ordering constraint.
    /// </summary>
    internal class OrderingConstraint
    {
        /// <summary>
        /// Gets or sets the runnable before.
        /// </summary>
        public IRunnableRepresentation RunnableBefore { get; set; }

        /// <summary>
        /// Gets or sets the runnable after.
        /// </summary>
        public IRunnableRepresentation RunnableAfter { get; set; }

        /// <summary>
        /// Gets or sets if constraint can be violated.
        /// </summary>
        public bool CanBeViolated { get; set; }
    }
}
