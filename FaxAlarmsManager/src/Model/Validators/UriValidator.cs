/*
 * A FluentValidation property validator accepts only absolute http addresses whose host is
 * localhost or a literal IP address. The extension method attaches it to string rules as
 * ValidUriAddress.
 */
using System;
using System.Net;

using FluentValidation;
using FluentValidation.Validators;


namespace FaxAlarmsManager.Model.Validators
{
    public class UriAddressValidator : PropertyValidator
    {
        public UriAddressValidator()
            : base("'{PropertyName}' with value '{PropertyValue}' is not a valid uri address")
        {
        }
        protected override bool IsValid(PropertyValidatorContext context)
        {
            string url = context.PropertyValue as string;

            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            Uri urlRef;
            bool urlValid = Uri.TryCreate(url, UriKind.Absolute, out urlRef);

            if (!urlValid)
                return urlValid;

            // check uri data
            if (urlRef.Port == 0)
            {
                // Port 0 is rejected; when no port is written, Uri supplies the scheme default, 80
                // for http, so that passes.
                return false;
            }

            if (!urlRef.Scheme.Equals("http"))
            {
                return false;
            }

            if (urlRef.Host.Equals("localhost"))
                return true;

            IPAddress ip;
            return IPAddress.TryParse(urlRef.Host, out ip);
        }
    }

    public static class ValidatorExtensiosns
    {
        public static IRuleBuilderOptions<T, string> ValidUriAddress<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            return ruleBuilder.SetValidator(new UriAddressValidator());
        }
    }
}
