/*
 * Holds one shared value, delay_second = 120, read through the type without creating an instance.
 */
namespace Evritra.Modern.Plugins.NorbeRix.Utilities.Models
{
    public class TimeConstant
    {
        public static readonly int delay_second = 120;
        public TimeConstant()
        {

        }
    }
}
