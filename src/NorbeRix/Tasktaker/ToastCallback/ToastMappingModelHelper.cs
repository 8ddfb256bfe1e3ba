using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using System;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.ToastCallback
{
    public class ToastMappingModelHelper
    {
        private ToastMappingModelHelper()
        {
        }
        private static Lazy<ToastMappingModelHelper> instanceWrapper = new Lazy<ToastMappingModelHelper>(() => new ToastMappingModelHelper());
        public static ToastMappingModelHelper GetInstance()
        {
            return instanceWrapper.Value;
        }

        /// <summary>
        /// Turns the text of a callback file, whose signature the caller has checked, into its
        /// mapping list; null when the text does not parse.
        /// </summary>
        public ToastCallbackMappingList GetToastMapping(string xml)
        {
            try
            {
                return Serializer.Deserialize<ToastCallbackMappingList>(xml);
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, "=====ToastMappingModelHelper.GetToastMapping=====> Exception caught when deserialize the callback mapping xml.");
                return null;
            }
        }
    }
}
