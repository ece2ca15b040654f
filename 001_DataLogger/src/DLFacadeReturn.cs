#region Using Directives

using System;

#endregion

namespace DataLogger
{
    /// <summary>
    /// Result of a DataLogger operation: whether it succeeded and, if not, why.
    /// </summary>
    public class DLFacadeReturn
    {
        #region Properties
        /// <summary>
        /// True when the operation succeeded
        /// </summary>
        public bool OperationSuccessful
        {
            get;
            private set;
        }

        /// <summary>
        /// The failure, or null
        /// </summary>
        public Exception Error
        {
            get;
            private set;
        }
        #endregion Properties

        #region C'Tors
        public DLFacadeReturn(bool operationSuccessful)
            : this(operationSuccessful, null)
        {
        }

        public DLFacadeReturn(bool operationSuccessful, Exception error)
        {
            this.OperationSuccessful = operationSuccessful;
            this.Error = error;
        }
        #endregion C'Tors
    }
}
