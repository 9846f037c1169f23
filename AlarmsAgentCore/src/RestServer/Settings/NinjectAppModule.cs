/*
 * Ninject module that binds Controller to the one instance passed in, so each resolution in the
 * REST server yields that same object rather than a new one.
 */
using Ninject.Modules;

namespace AlarmsAgent.Core.RestServer.Settings
{
    class NinjectAppModule : NinjectModule
    {
        private Controller _manager;

        public NinjectAppModule(Controller manager)
        {
            _manager = manager;
        }

        public override void Load()
        {
            Bind<Controller>().ToConstant(_manager);
        }
    }
}
