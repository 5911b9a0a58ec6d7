/*
 * Makes Enter in a TextBox move keyboard focus to the next element in tab order. Moving focus away
 * ends editing, so a Text binding that updates on lost focus writes the value back at that moment.
 * OnAttached and OnDetaching add and remove the KeyDown handler.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows.Controls;
using System.Windows.Input;

namespace Obnodex.WellAssignments.Helpers
{
    public class TextBoxEnterKeyUpdateBehavior : Behavior<TextBox>
    {
        protected override void OnAttached()
        {
            if (AssociatedObject != null)
            {
                base.OnAttached();
                AssociatedObject.KeyDown += AssociatedObject_KeyDown;
            }
        }

        protected override void OnDetaching()
        {
            if (AssociatedObject != null)
            {
                AssociatedObject.KeyDown -= AssociatedObject_KeyDown;
                base.OnDetaching();
            }
        }

        /// <summary>
        /// In case enter key is pressed the source will be updated.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AssociatedObject_KeyDown(object sender, KeyEventArgs e)
        {
            var textbox = sender as TextBox;
            if (textbox != null && e.Key == Key.Enter)
            {
                if (e.Key == Key.Enter)
                {
                    // Focus moves in tab order, and the key event is not marked handled, so later
                    // handlers still receive Enter.
                    textbox.MoveFocus(new System.Windows.Input.TraversalRequest(FocusNavigationDirection.Next));
                }
            }
        }
    }
}
