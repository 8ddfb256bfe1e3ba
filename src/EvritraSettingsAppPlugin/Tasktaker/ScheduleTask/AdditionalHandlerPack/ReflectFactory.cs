/*
 * Builds an object of type T from a full type name, namespace included. It resolves the name with
 * Type.GetType, asks that type's assembly to create an instance through the parameterless
 * constructor, and casts the result to T. Every exception is thrown on to the caller.
 */
using System;

namespace Evritra.Modern.Plugins.EvritraSettingsAppPlugin.Tasktaker.ScheduleTask.AdditionalHandlerPack
{
    public static class ReflectFactory
    {
        public static T Create<T>(string classPath)
        {
            T obj = default(T);
            try
            {
                //path must be the full type path, including the namespace
                var typeName = classPath.Trim();
                // If the name does not resolve, Type.GetType returns null and reading Assembly
                // throws, so the general catch below sends that on. A type that cannot be cast to
                // T throws InvalidCastException the same way.
                obj = (T)Type.GetType(typeName).Assembly.CreateInstance(typeName);
            }
            catch (ArgumentException e)
            {
                throw e;
            }
            catch (TypeLoadException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw e;
            }
            return obj;
        }
    }
}
