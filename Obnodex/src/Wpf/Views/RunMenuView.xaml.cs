/*
 * Code-behind for the run menu view; the constructor only loads the XAML-defined layout through
 * InitializeComponent.
 */
using Obnodex.Core;
using Obnodex.Core.Messenger;

namespace Obnodex.Wpf.Views
{
    public partial class RunMenuView
    {
        #region Constructors
        public RunMenuView()
        {
            this.InitializeComponent();
        }

        #endregion Constructors
    }
}
