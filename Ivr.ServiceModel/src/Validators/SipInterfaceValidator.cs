/*
 * Validates one SIP interface: a positive Id under the Put rule set, a positive primary proxy that
 * differs from the backup, a non-empty name, and, for secure interfaces, a thumbprint found in the
 * local machine's personal certificate store.
 */
using System;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;
using System.Security.Cryptography.X509Certificates;

namespace Ivr.ServiceModel.Validators
{
    public class SipInterfaceValidator : AbstractValidator<SipInterface>
    {

        public SipInterfaceValidator()
        {
            RuleSet(ApplyTo.Put, () =>
            {
                // WithMessage replaces only the GreaterThan message; NotNull and NotEmpty keep
                // their default text.
                RuleFor(SipInterface => SipInterface.Id)
                .NotNull()
                .NotEmpty()
                .GreaterThan(0)
                .WithMessage("Id should be greater than 0");

            });


            RuleFor(SipInterface => SipInterface.PrimaryProxyId)
                .NotNull()
                .NotEmpty()
                .GreaterThan(0)
                .WithMessage("PrimaryProxyId should be greater than 0");

            RuleFor(SipInterface => SipInterface.Name)
                .NotNull()
                .NotEmpty()
                .WithMessage("Name cannot be neither null nor empty");

            // A primary of 3 with a backup of 3 fails; 3 with 5 passes.
            RuleFor(SipInterface => SipInterface.PrimaryProxyId)
                .NotEqual(q => q.BackupProxyId)
                .WithMessage("PrimaryProxyId cannot equal to BackupProxyId");

            // Equals(true) is false for false or null, so only interfaces marked secure get the
            // certificate check.
            When(SipInterface => SipInterface.IsSecure.Equals(true), () =>
            {
                RuleFor(SipInterface => SipInterface.CertThunbPrint)
                    .Must(ValidateCert)
                    .WithMessage("certificate doesn't exist");
            });

        }

        private bool ValidateCert(string certThumbPrint)
        {
            if (certThumbPrint == null)
                return false;
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);

            // Because validOnly is true, a certificate with a matching thumbprint that fails chain
            // validation is not counted.
            if (store.Certificates.Find(
               X509FindType.FindByThumbprint, certThumbPrint, true).Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only for Required or Supported.
        /// </summary>
        private bool ValidateMediaTls(EMediaEncryption mediaEnc)
        {
            if (mediaEnc.Equals(EMediaEncryption.Required) || mediaEnc.Equals(EMediaEncryption.Supported))
                return true;
            else
                return false;
        }

        /// <summary>
        /// False only for Required.
        /// </summary>
        private bool ValidateMediaTcp(EMediaEncryption mediaEnc)
        {
            if (mediaEnc.Equals(EMediaEncryption.Required))
                return false;
            else
                return true;
        }

    }
}
