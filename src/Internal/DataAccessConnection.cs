namespace torneTec.SystemDesk.Components.OSBuilder.Internal
{
    /// <summary>
    /// Data access connection between runnable representations.
    /// </summary>
    internal class DataAccessConnection : InterRunnableConnection, IDataAccessConnection
    {
        /// <summary>
        /// Gets or sets data access type.
        /// </summary>
        private AccessTypeEnum dataAccessType;

        /// <summary>
        /// Gets or sets ConnectionTypeEnum value.
        /// </summary>
        private ConnectionTypeEnum connectionType;

        #region IDataAccessConnection Members
        /// <summary>
        /// Gets or sets data access type.
        /// </summary>
        public AccessTypeEnum AccessType
        {
            get
            {
                return this.dataAccessType;
            }

            set
            {
                this.dataAccessType = value;
            }
        }

        /// <summary>
        /// Gets or sets ConnectionTypeEnum value.
        /// </summary>
        public ConnectionTypeEnum ConnectionType
        {
            get
            {
                return this.connectionType;
            }

            set
            {
                this.connectionType = value;
            }
        }
        #endregion

        /// <summary>
        /// Only the endpoints and connection type are set here; AccessType keeps the default zero
        /// value of AccessTypeEnum until assigned, and Active starts as true from the base field.
        /// </summary>
        internal DataAccessConnection(IRunnableRepresentation source, IRunnableRepresentation target, ConnectionTypeEnum connectionType)
        {
            // Endpoints are stored without null checks, so either side may be null.
            this.source = source;
            this.target = target;
            this.connectionType = connectionType;
        }
    }
}
