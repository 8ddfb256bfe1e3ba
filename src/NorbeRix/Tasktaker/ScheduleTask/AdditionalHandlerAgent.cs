using Evritra.Modern.Plugins.EvritraSettingsAppPlugin.Tasktaker.ScheduleTask.AdditionalHandlerPack;
using System;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask
{
    public class AdditionalHandlerAgent
    {
        private ReflectTest.AdditionalHandlerPack.IAdditionalHandler handler;
        public AdditionalHandlerAgent(String type, string classFullPath)
        {
            Create(type, classFullPath);
        }
        /// <summary>
        /// The type argument is ignored; only the class path picks the handler.
        /// </summary>
        private void Create(String type, string classFullPath)
        {
            try
            {
                // If creation fails the handler stays null, and a later call to GetCapability
                // throws a NullReferenceException.
                this.handler = ReflectFactory.Create<ReflectTest.AdditionalHandlerPack.IAdditionalHandler>(classFullPath);
            }
            catch (Exception ex)
            {

            }
        }
        public bool GetCapability()
        {
            return this.handler.GetCapability();
        }
    }
}
