/*
 * Timer manager singleton: Load fills the timer list with every AllTimers value, and
 * GetTimerInstance turns each value into a timer by reflection. An enum member name must match a
 * class in the Fax_To_Email namespace that has a static Instance property returning an
 * SSimpleTimer, so a member named X resolves to Fax_To_Email.X.Instance.
 */
using F2MHelper;
using System;

namespace Fax_To_Email {
    public class FileHandle : AManager {
        private static readonly FileHandle _instance = new FileHandle();
        public static FileHandle Instance { get { return _instance; } }
        private FileHandle() {
        }
        public override void Load() {
            all = F2MHelper.DllEnums.GetValues<AllTimers>();
        }
        protected override bool PauseTimerInstance(SSimpleTimer timer) {
            return false;
        }
        protected override SSimpleTimer GetTimerInstance(Enum timer) {
            try {
                string assemblyQualifiedName = "Fax_To_Email." + timer.ToString();
                // With throwOnError false, an unknown name gives null, and the GetProperty call
                // that follows then ends in the catch and a null result.
                Type instanceType = Type.GetType(assemblyQualifiedName, false);
                System.Reflection.PropertyInfo info = instanceType.GetProperty("Instance");
                if (null != info) {
                    return (SSimpleTimer) info.GetValue(null, null);
                }
            }
            catch (Exception e) {
                logger.Fatal("Failed to create TIMER INSTANCE property by class name: {0}. Error : {1}", timer, e.Message);
            }
            return null;
        }
    }
}
