namespace DataLogger
{
    /// <summary>
    /// Main DataLogger state
    /// </summary>
    public enum MainState
    {
        Idle,
        Running
    }

    /// <summary>
    /// DataLogger data storing state
    /// </summary>
    public enum TriggerState
    {
        /// <summary>
        /// DataLogger stopped
        /// </summary>
        Idle,
        /// <summary>
        /// DataLogger running in Auto mode and waiting for trigger condition to occur
        /// </summary>
        Running,
        /// <summary>
        /// Trigger condition occurred and now DataLogger is counting data log cycles until it stops logging
        /// </summary>
        PostTrigging,
        /// <summary>
        /// DataLogger was running in Single mode and trigger condition occurred and DataLogger stopped logging, 
        /// or DataLogger was running in Auto mode and all data log buffers are ocupied
        /// </summary>
        Trigged
    }

    /// <summary>
    /// Buffers' state
    /// </summary>
    public enum BufferState
    {
        Idle,
        Running,
        Frozen
    }
}
