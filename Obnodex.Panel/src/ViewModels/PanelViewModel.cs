using Obnodex.Core.DataClasses;

namespace Obnodex.Panel.ViewModels
{
    /// <summary>
    /// The Analytes Panel: lists the run's analytes so the user can rename them, include or
    /// exclude them and set their display order. The new order is applied when the panel is left,
    /// so the other screens and the report pick it up.
    /// </summary>
    public class PanelViewModel : RunViewModelBase
    {
        public PanelViewModel()
        {
        }

        protected override void OnIsVisibleChanged(bool isVisible)
        {
            base.OnIsVisibleChanged(isVisible);

            if (!isVisible)
            {
                AnalyteModel.RefreshDisplayIndexFromPending(Analytes);
            }
        }
    }
}
