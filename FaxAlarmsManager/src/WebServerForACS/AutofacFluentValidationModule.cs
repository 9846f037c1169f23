/*
 * Registers every FluentValidation validator in this assembly under the IValidator<T> interface it
 * implements, so AutofacFluentValidationFactory can resolve it. Startup loads this module through
 * RegisterAssemblyModules.
 */
using Autofac;
using Autofac.Builder;
using FluentValidation;

using System.Reflection;
namespace FaxAlarmsManager.WebServerForACS
{
    public class AutofacFluentValidationModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            AssemblyScanner.FindValidatorsInAssembly(Assembly.GetExecutingAssembly()).ForEach(result => builder.RegisterType(result.ValidatorType).As(result.InterfaceType));
        }
    }
}
