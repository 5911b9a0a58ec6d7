/*
 * Turns a left-button release on a plate well into one of three view-model commands, choosing the
 * command by which modifier key is held. The ViewModel dependency property supplies the commands,
 * and OnAttached and OnDetaching add and remove the one mouse handler. The handler first focuses
 * the enclosing UserControl, then takes the well from the clicked Grid's Tag and passes it to the
 * chosen command.
 */
using Microsoft.Xaml.Behaviors;
using Obnodex.WellAssignments.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Obnodex.WellAssignments.Helpers
{
    public class PlateMouseClickBehaviors : Behavior<FrameworkElement>
    {
        #region Properties
        public PlateViewModelBase ViewModel
        {
            get { return (PlateViewModelBase)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        /// <summary>
        /// Registered with no default value, so ViewModel is null until it is set or bound, and it
        /// must be set before the first click because the handler calls its commands directly.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(PlateViewModelBase), typeof(PlateMouseClickBehaviors));
        #endregion

        protected override void OnAttached()
        {
            base.OnAttached();
            // The handler is attached to the button-up event, so the command runs when the button
            // is released.
            AssociatedObject.MouseLeftButtonUp += OnMouseLeftButtonDown;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.MouseLeftButtonUp -= OnMouseLeftButtonDown;
        }

        private void OnMouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            #region 1. Make Control Focused
            UserControl uc = ((DependencyObject)sender).FindParent<UserControl>();

            if (!uc.IsFocused)
            {
                // Focus() has no effect on an element that is not focusable, so Focusable is
                // switched on first.
                if (!uc.Focusable)
                {
                    uc.Focusable = true;
                }

                uc.Focus();
            }
            #endregion

            WellViewModel w = ((sender as Grid).Tag as WellViewModel);

            // Shift is checked before Ctrl, so with both held only the Shift command runs; each
            // branch returns, so exactly one command runs per click.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                ViewModel.ShiftModifiedLeftButtonDownCommand.Execute(w);
                return;
            }

            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                ViewModel.ControlModifiedLeftButtonDownCommand.Execute(w);
                return;
            }

            ViewModel.LeftButtonDownCommand.Execute(w);
        }
    }
}
