/*
 * A contract with a single CleanUp method that takes nothing and returns nothing.
 */
namespace Obnodex.Core.DataClasses
{
    public interface IChildrenDisposableViewModel
    {
        void CleanUp();
    }
}
