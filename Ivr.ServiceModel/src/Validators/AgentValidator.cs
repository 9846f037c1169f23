/*
 * Validates one agent. The id is checked only under the Put rule set, and agent data is always
 * required. Of the SIP and telephone URIs, at least one must be given, and any that is given must
 * start with its scheme prefix.
 */
using System;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Validators
{
    public class AgentValidator : AbstractValidator<Agent>
    {
        public AgentValidator()
        {
            // This rule runs only with the Put rule set, so a create request may leave the id
            // unset.
            RuleSet(ApplyTo.Put, ()=>RuleFor(agent => agent.Id).NotNull().NotEmpty().GreaterThan(0L).WithMessage("Id should be greater than 0"));
            RuleFor(agent => agent.AgentData).NotNull();
            // With the next rule, this makes at least one URI required: if both are null or empty,
            // both rules fail, each with its own message.
            When(agent => agent.SipUri == null || agent.SipUri == "", ()=>RuleFor(agent => agent.TelUri).NotNull().WithMessage("When SipUri is null or empty, TelUri can't be null").NotEmpty().WithMessage("When SipUri is null or empty, TelUri can't be empty"));
            When(agent => agent.TelUri == null || agent.TelUri == "", () => RuleFor(agent => agent.SipUri).NotNull().WithMessage("When TelUri is null or empty, SipUri can't be null").NotEmpty().WithMessage("When TelUri is null or empty, SipUri can't be empty"));
            When(agent => agent.AgentData != null && (agent.TelUri != null || agent.TelUri != "")&&(agent.SipUri == null || agent.SipUri == ""), () => RuleFor(agent => agent.AgentData.IgnorePresence).Equal(true).WithMessage("When SipUri is null or empty, IgnorePresence must be true"));
            // The prefix checks let null and empty values pass and leave presence to the rules
            // above; "SIP:alice@host" passes because case is ignored.
            RuleFor(agent => agent.SipUri).Must(ValidateSipUri).WithMessage("Sip Uri should start with 'sip:'");
            RuleFor(agent => agent.TelUri).Must(ValidateTeluri).WithMessage("Tel Uri should start with 'tel:'");
        }

        /// <summary>
        /// Returns false only for a non-empty value lacking the prefix.
        /// </summary>
        private bool ValidateSipUri(string sipUri)
        {
            if (!String.IsNullOrEmpty(sipUri))
            {
                if (sipUri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                    return true;
                return false;
            }
            return true;
        }
        private bool ValidateTeluri(string telUri)
        {
            if (!String.IsNullOrEmpty(telUri))
            {
                if (telUri.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                    return true;
                return false;
            }
            return true;
        }
    }
}
