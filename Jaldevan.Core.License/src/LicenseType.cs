/*
 * The kind of license; None marks an absent or rejected license.
 */
namespace Jaldevan.Core.License
{
    public enum LicenseType
    {
        None = 0,
        Evaluation = 1,
        Full = 2
    }
}
