namespace torneTec.SystemDesk.Components.OSBuilder.Internal
{
    /// <summary>
    /// Describes one type of connection between runnablesrepresentation in OSBuilder algorithm
    /// </summary>
    internal class InterRunnableConnection : IInterRunnableConnection
    {
        /// <summary>
        /// Gets or sets source IRunnablerepresentation.
        /// </summary>
        protected IRunnableRepresentation source;

        /// <summary>
        /// Gets or sets target IRunnablerepresentation.
        /// </summary>
        protected IRunnableRepresentation target;
        #region IInterRunnableConnection Members
        /// <summary>
        /// Backing field for Active
        /// </summary>
        private bool active = true;

        /// <summary>
        /// Gets or sets source IRunnablerepresentation.
        /// </summary>
        public IRunnableRepresentation Source
        {
            get
            {
                return this.source;
            }

            // The setters accept any value, including null, so a connection can be repointed after
            // construction; subclasses assign the same protected fields directly.
            set
            {
                this.source = value;
            }
        }

        /// <summary>
        /// Gets or sets target IRunnablerepresentation.
        /// </summary>
        public IRunnableRepresentation Target
        {
            get
            {
                return this.target;
            }

            set
            {
                this.target = value;
            }
        }

        /// <summary>
        /// Gets or sets the Active flag
        /// </summary>
        public bool Active
        {
            // Every connection starts active because the backing field is initialized to true; a
            // caller must clear it explicitly.
            get
            {
                return this.active;
            }

            set
            {
                this.active = value;
            }
        }
        #endregion
    }
}
