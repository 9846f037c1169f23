/*
 * Checks a single Queue, and is applied to each element of the create and modify requests. Id must
 * be positive only when the Put rule set runs. Timeout settings and overflow settings are each
 * checked only while their enable flag is true. Within each group, the chosen action decides which
 * field is used. For SipAddress, TelNumber and VoiceMail, a destination string must be filled and
 * the queue id must stay 0. For OtherQueue, the queue id must be positive and the destination
 * string must stay empty. Name is checked whatever the flags are.
 */
using Ivr.ServiceModel.Types;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.Validation;
using System;

namespace Ivr.ServiceModel.Validators
{
    public class QueueValidator : AbstractValidator<Queue>
    {
        public QueueValidator()
        {
            // Put
            RuleSet(ApplyTo.Put, () =>
            {
                // This rule lives in the Put rule set, so it runs only when that rule set is
                // selected; otherwise Id may be left at 0.
                RuleFor(r => r.Id).GreaterThan(0).WithMessage("Id is missing or not greater than 0");
            });

            When(queue => queue.QueueData.IsEnabledTimeOutPeriod.Equals(true), () =>
            {
                RuleFor(queue => queue.QueueData.TimeOutPeriodAction).NotEqual(EAction.Invalid).WithMessage("TimeOutPeriod is enabled but no action chosen, Please choose action.");
                // The bounds are inclusive, so a TimeOutPeriod of 10 or 1800 passes and 9 or 1801
                // fails.
                RuleFor(queue => queue.QueueData.TimeOutPeriod).GreaterThanOrEqualTo(10);
                RuleFor(queue => queue.QueueData.TimeOutPeriod).LessThanOrEqualTo(1800);

                //TimeOutDest
                RuleFor(queue => queue.QueueData.TimeOutDest).NotNull().NotEmpty().When(queue => queue.QueueData.TimeOutPeriodAction.Equals(EAction.SipAddress) || queue.QueueData.TimeOutPeriodAction.Equals(EAction.TelNumber) || queue.QueueData.TimeOutPeriodAction.Equals(EAction.VoiceMail), ApplyConditionTo.AllValidators);
                // OtherQueue routes by queue id, so the id must be positive and the next rule
                // requires the destination string to be null or empty.
                RuleFor(queue => queue.QueueData.TimeOutQueueId).GreaterThan(0).When(queue => queue.QueueData.TimeOutPeriodAction.Equals(EAction.OtherQueue), ApplyConditionTo.AllValidators);
                RuleFor(queue => queue.QueueData.TimeOutDest).Must(TimeoutDest => TimeoutDest == null || TimeoutDest == string.Empty).When(queue => queue.QueueData.TimeOutPeriodAction.Equals(EAction.OtherQueue), ApplyConditionTo.AllValidators).WithMessage("When action is OtherQueue,field 'TimeoutDest' should be null or empty");
                // Only TelNumber, SipAddress and VoiceMail force TimeOutQueueId to 0. Actions
                // outside the four listed face none of these destination rules.
                RuleFor(queue => queue.QueueData.TimeOutQueueId).Must(TimeOutQueueId => TimeOutQueueId == 0).When((queue =>
                {
                    if (queue.QueueData.TimeOutPeriodAction.Equals(EAction.TelNumber) || queue.QueueData.TimeOutPeriodAction.Equals(EAction.SipAddress) || queue.QueueData.TimeOutPeriodAction.Equals(EAction.VoiceMail))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }), ApplyConditionTo.AllValidators).WithMessage("When action is not OtherQueue, field 'TimeoutQueueId' should be zero");
            });




            // This block has the same structure as the timeout block, applied to the overflow
            // fields. It also requires ForwardCall to be something other than Invalid.
            When(queue => queue.QueueData.IsEnabledOverFlow.Equals(true), () =>
            {
                // OverFlow
                RuleFor(queue => queue.QueueData.OverFlowAction).NotEqual(EAction.Invalid);
                RuleFor(queue => queue.QueueData.ForwardCall).NotEqual(ForwardType.Invalid);
                // The range is inclusive, so a MaxNumOfCalls of 1 or 50 passes and 0 or 51 fails.
                RuleFor(queue => queue.QueueData.MaxNumOfCalls).GreaterThanOrEqualTo(1);
                RuleFor(queue => queue.QueueData.MaxNumOfCalls).LessThanOrEqualTo(50);

                //OverflowDest
                RuleFor(queue => queue.QueueData.OverflowDest).NotNull().NotEmpty().When(queue => queue.QueueData.OverFlowAction.Equals(EAction.SipAddress) || queue.QueueData.OverFlowAction.Equals(EAction.TelNumber) || queue.QueueData.OverFlowAction.Equals(EAction.VoiceMail), ApplyConditionTo.AllValidators);
                RuleFor(queue => queue.QueueData.OverflowQueueId).GreaterThan(0).When(queue => queue.QueueData.OverFlowAction.Equals(EAction.OtherQueue), ApplyConditionTo.AllValidators);
                RuleFor(queue => queue.QueueData.OverflowDest).Must(OverflowDest => OverflowDest == null || OverflowDest == string.Empty).When(queue => queue.QueueData.OverFlowAction.Equals(EAction.OtherQueue), ApplyConditionTo.AllValidators).WithMessage("When action is OtherQueue,field 'OverflowDest' should be null or empty");
                // The string-based actions must leave OverflowQueueId at 0, while OtherQueue
                // instead needs it to be positive.
                RuleFor(queue => queue.QueueData.OverflowQueueId).Must(OverflowQueueId => OverflowQueueId == 0).When((queue =>
                {
                    if (queue.QueueData.OverFlowAction.Equals(EAction.TelNumber) || queue.QueueData.OverFlowAction.Equals(EAction.SipAddress) || queue.QueueData.OverFlowAction.Equals(EAction.VoiceMail))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }), ApplyConditionTo.AllValidators).WithMessage("When action is not OtherQueue, field 'OverflowQueueId' should be zero");
            });

            // This rule sits outside both When blocks, so Name is checked whatever the enable
            // flags are.
            RuleFor(queue => queue.Name).NotEmpty(); 
        }
    }
}
