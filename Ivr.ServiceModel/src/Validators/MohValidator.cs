/*
 * Validates TableMoh records and the Moh file and database requests, whose validators are nested
 * inside MohValidator. Record names and uploaded file names must also pass
 * FileValidatorHelper.ValidFileName.
 */
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;

namespace Ivr.ServiceModel.Validators
{
    public class MohValidator : AbstractValidator<TableMoh>
    {
        public MohValidator()
        {
                // The custom message is attached to Must only. A null or empty name reports the
                // default NotNull and NotEmpty messages.
                RuleFor(r => r.Name).NotNull().NotEmpty().Must(r => FileValidatorHelper.ValidFileName(r)).WithMessage(
                    "Illegal file name");
            
            // This ServiceStack rule set applies the Id check only to PUT requests, so a record
            // sent by other methods may carry Id 0.
            RuleSet(ApplyTo.Put, () => RuleFor(r => r.Id).GreaterThan(0).WithMessage("Id is missing or not greater than 0"));
        }
        
        public class UpdateMohDbValidator: AbstractValidator<UpdateMohDb>
        {
            public UpdateMohDbValidator()
            {
                // Each element of Mohs is checked by a MohValidator, so every element's Name must
                // be a valid file name.
                RuleFor(r => r.Mohs).NotNull().NotEmpty().SetCollectionValidator(new MohValidator());
            }
        }
        
        public class UploadMohFileValidator : AbstractValidator<CreateMohFile>
        {
            public UploadMohFileValidator()
            {
                RuleFor(r => r.Name).NotNull().NotEmpty().Must(r => FileValidatorHelper.ValidFileName(r)).WithMessage(
                    "Illegal file name");
            }
        }
        public class UpdateMohFileValidator : AbstractValidator<UpdateMohFile>
        {
            public UpdateMohFileValidator()
            {
                // Update and download need only a non-empty name. Unlike upload, they skip the
                // file-name check.
                RuleFor(r => r.Name).NotNull().NotEmpty();
            }
        }
        public class DownloadMohFileValidator : AbstractValidator<DownloadMohFile>
        {
            public DownloadMohFileValidator()
            {
                RuleFor(r => r.Name).NotNull().NotEmpty();
            }
        }
    }
}
