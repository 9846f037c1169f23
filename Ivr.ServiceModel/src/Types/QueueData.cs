/*
 * Groups a queue's timeout and overflow settings: each has an enable flag, a limit, an action, a
 * destination string and a target queue id, and overflow also has a ForwardCall type. Equals
 * compares every one of these fields and returns true only when all of them match.
 */
namespace Ivr.ServiceModel.Types
{
    public class QueueData
    {
        public bool IsEnabledTimeOutPeriod { get; set; }

        public int TimeOutPeriod { get; set; }

        public EAction TimeOutPeriodAction { get; set; }

        public string TimeOutDest { get; set; }

        public long TimeOutQueueId { get; set; }

        public bool IsEnabledOverFlow { get; set; }

        public int MaxNumOfCalls { get; set; }

        public ForwardType ForwardCall { get; set; }

        public EAction OverFlowAction { get; set; }

        public string OverflowDest { get; set; }

        public long OverflowQueueId { get; set; }

        public override bool Equals(object obj)
        {
            var lhs = obj as QueueData;
            if (lhs == null) return false;
            // The nested ifs form one AND chain; destination strings use string.Compare with
            // default culture-sensitive, case-sensitive rules, so two null destinations count as
            // equal while "Q1" and "q1" do not.
            if (IsEnabledTimeOutPeriod.Equals(lhs.IsEnabledTimeOutPeriod) &&
                TimeOutPeriod == lhs.TimeOutPeriod)
                if (TimeOutPeriodAction.Equals(lhs.TimeOutPeriodAction) && string.Compare(TimeOutDest, lhs.TimeOutDest) == 0)
                    if ( TimeOutQueueId.Equals(lhs.TimeOutQueueId) )
                        if (IsEnabledOverFlow.Equals(lhs.IsEnabledOverFlow) )
                            if (MaxNumOfCalls.Equals(lhs.MaxNumOfCalls) )
                                if( ForwardCall.Equals(lhs.ForwardCall))
                                    if (OverFlowAction.Equals(lhs.OverFlowAction) && string.Compare(OverflowDest, lhs.OverflowDest) == 0)
                                        if (OverflowQueueId.Equals(lhs.OverflowQueueId)) return true;
            
            return false;


        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
