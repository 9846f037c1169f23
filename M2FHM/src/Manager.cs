/*
 * Singleton service manager. Load takes the fax manager and fills the timer list from the
 * AllTimers enum. GetTimerInstance turns each enum member into the singleton of the class with the
 * same name, using reflection. Starting requires a valid hMailServer connection before the base
 * start logic runs.
 */
using F2MHelper;
using HtmlAgilityPack;
using System;
using System.Reflection;
using System.ServiceProcess;

namespace M2FHM
{
    public class Manager : AManager
    {
        protected FaxManager _fax_manager;
        protected hMailServer.Account _account;

        //--------------------------------
        private Manager()
        {
        }
        //---------------------------------
        public static Manager Instance
        {
            get { return _instance; }
        }
        //--------------------------------
        private static readonly Manager _instance = new Manager();
        //--------------------------------
        public override void Load()
        {
            logger.Info("Start to load data base.");
            _fax_manager = FaxManager.Instance;

            //Set timer instances
            logger.Info("Start to load timer instaces.");
            all = DllEnums.GetValues<AllTimers>();
        }

        protected override bool TryStart()
        {
            // The && short-circuits, so base.TryStart is not called while HMailServer is invalid.
            return HMailServer.Instance.IsValid && base.TryStart();
        }

        protected override bool PauseTimerInstance(SSimpleTimer timer)
        {
            // Returns false for every timer.
            return false;
        }

        protected override SSimpleTimer GetTimerInstance(Enum timer)
        {
            try
            {
                // A member named X resolves to the type "M2FHM.X", whose static Instance property
                // is read. If that type does not exist, GetType returns null and the property
                // lookup throws; the catch logs this as fatal and null is returned.
                Type myType = Type.GetType("M2FHM." + timer.ToString(), false);
                PropertyInfo prop = myType.GetProperty("Instance");
                if (prop != null)
                {
                    return (SSimpleTimer)prop.GetValue(null, null);
                }
            }
            catch (Exception ex)
            {
                logger.Fatal("Failed to create TIMER INSTANCE property by class name: {0}. Error : {1}", timer, ex.Message);
            }
            return null;
        }
    }
}
