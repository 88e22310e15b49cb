using System;
using System.ComponentModel;

namespace ServiceUtils
{
    /// <summary>
    /// One service recovery step: what to do after a failure, and the delay in minutes before it.
    /// </summary>
    [TypeConverter(typeof(FailureActionConverter))]
    [Serializable]
    public class FailureAction
    {
        public FailureAction()
        {
            Type = RecoverAction.None;
            Delay = 1;
        }

        public FailureAction(RecoverAction actionType, int actionDelay)
        {
            Type = actionType;
            Delay = actionDelay;
        }

        public RecoverAction Type { get; set; }

        public int Delay { get; set; }
    }
}
