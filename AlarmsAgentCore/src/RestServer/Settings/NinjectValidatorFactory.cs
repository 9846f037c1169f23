/*
 * FluentValidation factory that looks validators up in the Ninject kernel. An unbound type, or a
 * bound object that is not an IValidator, yields null instead of throwing.
 */
using FluentValidation;
using Ninject;
using System;

namespace AlarmsAgent.Core.RestServer.Settings
{
    public class NinjectValidatorFactory : ValidatorFactoryBase
    {
        private IKernel _kernel;

        public NinjectValidatorFactory(IKernel kernel)
        {
            _kernel = kernel;
        }

        public override IValidator CreateInstance(Type validatorType)
        {
            return _kernel.TryGet(validatorType) as IValidator;
        }
    }
}
