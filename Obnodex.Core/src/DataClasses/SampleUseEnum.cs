/*
 * Five sample roles with explicit values, where None is the zero default.
 */
namespace Obnodex.Core.DataClasses
{
    public enum SampleUseEnum
    {
        None = 0,
        Blank = 1,
        Control = 2,
        Standard = 3,
        Unknown = 4
    }
}
