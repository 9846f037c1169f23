// Replacement for Owin.IAppBuilder (the OWIN startup interface): the builder that Startup classes
// add middleware to. Microsoft.Owin.Builder.AppBuilder implements it.
using System;
using System.Collections.Generic;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        IAppBuilder Use(object middleware, params object[] args);

        object Build(Type returnType);

        IAppBuilder New();
    }
}
