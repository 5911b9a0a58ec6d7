/*
 * A contract with a single FlushBeforeSaving method that takes nothing and returns nothing.
 */
namespace Obnodex.Core.DataClasses
{
    public interface IChildrenSaveableViewModel
    {
        void FlushBeforeSaving();
    }
}
