/*
 * On left-button release over a well element, focuses the enclosing UserControl so it takes
 * keyboard input, then hands the WellViewModel held in the sender Grid's Tag to one of three
 * commands on the bound ViewModel. Shift is checked before Ctrl, so Shift+Ctrl runs the shift
 * command.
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
        /// <summary>
        /// A dependency property so the plate view model can be bound in XAML.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
             DependencyProperty.Register("ViewModel", typeof(PlateViewModelBase), typeof(PlateMouseClickBehaviors));

        public PlateViewModelBase ViewModel
        {
            get => (PlateViewModelBase)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.MouseLeftButtonUp += OnMouseLeftButtonDown;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            // Unsubscribing on detach releases the element's reference to this behavior.
            AssociatedObject.MouseLeftButtonUp -= OnMouseLeftButtonDown;
        }

        private void OnMouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            var userControl = Extensions.FindParent<UserControl>((DependencyObject)sender);

            if (!userControl.IsFocused)
            {
                // A non-focusable control would ignore Focus, so it is made focusable first.
                if (!userControl.Focusable)
                {
                    userControl.Focusable = true;
                }
                userControl.Focus();
            }

            // The sender must be a Grid; a Tag that is not a WellViewModel passes null to the
            // command.
            var model = (sender as Grid).Tag as WellViewModel;
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                ViewModel.ShiftModifiedLeftButtonDownCommand.Execute(model);
                return;
            }
            else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                ViewModel.ControlModifiedLeftButtonDownCommand.Execute(model);
                return;
            }

            ViewModel.LeftButtonDownCommand.Execute(model);
        }
    }
}
