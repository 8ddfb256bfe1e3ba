/*
 * Implementers report their capability as a bool through one method.
 */
namespace ReflectTest.AdditionalHandlerPack
{
    public interface IAdditionalHandler
    {
        bool GetCapability();
    }
}
