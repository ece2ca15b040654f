#region Using Directives

using System;

#endregion

namespace DataLogger
{
    #region DataLog Trigger

    /// <summary>
    /// One entry of the trigger rule: the trigger variable, a compare constant, a bit mask or an
    /// ORed fault, told apart by its category.
    /// </summary>
    public class DLTrigger : DLSignal
    {
        public DLTrigger(string signal, byte category, string comment)
            : base(signal, category, comment)
        {
        }
    }

    #endregion DataLog Trigger
}
