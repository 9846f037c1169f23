/*
 * Lets FluentValidation obtain validators from the Autofac container that Startup builds. A
 * validator type that is not registered resolves to null, and FluentValidation treats that as "no
 * validator" for the model.
 */
using Autofac;
using FluentValidation;

using System;


namespace FaxAlarmsManager.WebServerForACS
{
    class AutofacFluentValidationFactory : ValidatorFactoryBase
    {
        private IContainer _container;

        public AutofacFluentValidationFactory(IContainer container)
        {
            _container = container;
        }

        public override IValidator CreateInstance(Type validatorType)
        {
            object instance;
            if (_container.TryResolve(validatorType, out instance))
            {
                // The "as" cast also yields null when the registered instance does not implement
                // IValidator.
                return instance as IValidator;
            }

            return null;
        }
    }

}
