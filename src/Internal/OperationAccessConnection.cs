namespace torneTec.SystemDesk.Components.OSBuilder.Internal
{
    /// <summary>
    /// Represents an operation access.
    /// </summary>
    internal class OperationAccessConnection : InterRunnableConnection, IOperationAccessConnection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OperationAccessConnection"/> class.
        /// </summary>
        public OperationAccessConnection()
        {
        }

        /// <summary>
        /// Gets or sets if access type is synchron.
        /// </summary>
        public bool IsCalledSynchron { get; set; }

        /// <summary>
        /// Gets or sets if access type is asynchron.
        /// </summary>
        public bool IsCalledAsynchron { get; set; }

        /// <summary>
        /// Gets or sets if access type has a timeout.
        /// </summary>
        public bool IsCalledWithTimeout { get; set; }

        /// <summary>
        /// Gets or sets if access type has no timeout.
        /// </summary>
        public bool IsCalledWithoutTimeout { get; set; }
    }
}
