/*
 * Builds an IAdditionalHandler by reflection from the class path given to the constructor and
 * forwards capability queries to it. The handler is created once, during construction, and the
 * same instance answers every later GetCapability call.
 */
using Evritra.Modern.Plugins.EvritraSettingsAppPlugin.Tasktaker.ScheduleTask.AdditionalHandlerPack;
using Evritra.Modern.Utilities.Services.Logging;
using System;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask
{
    public class AdditionalHandlerAgent
    {
        /// <summary>
        /// Assigned only in Create, which runs from the constructor, so it does not change after
        /// the object is built.
        /// </summary>
        private ReflectTest.AdditionalHandlerPack.IAdditionalHandler handler;
        public AdditionalHandlerAgent(String type, string classFullPath)
        {
            Create(type, classFullPath);
        }
        private void Create(String type, string classFullPath)
        {
            try
            {
                // If creation fails the cause is logged and the handler stays null, and a later
                // call to GetCapability throws a NullReferenceException.
                this.handler = ReflectFactory.Create<ReflectTest.AdditionalHandlerPack.IAdditionalHandler>(classFullPath);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "=====AdditionalHandlerAgent.Create=====> Exception caught when create the handler " + classFullPath + ": " + ex.Message);
            }
        }
        /// <summary>
        /// Answers with whatever the reflected handler reports.
        /// </summary>
        public bool GetCapability()
        {
            return this.handler.GetCapability();
        }
    }
}
