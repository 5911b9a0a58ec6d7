/*
 * An internal enum with three states, numbered 0 to 2 by declaration order.
 */
namespace Obnodex.Core.DataClasses
{
    internal enum LowToHighStatus
    {
        Equal,
        LowToHigh,
        HighToLow
    }
}
