/*
 * Makes Enter in a TextBox move keyboard focus to the next element in tab order, so a Text binding
 * that updates on lost focus, the TextBox default, commits the typed value.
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
            // base.OnAttached runs only with an associated TextBox, and detaching mirrors the
            // guard.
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

        private void AssociatedObject_KeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox == null)
                return;
            if (e.Key == Key.Enter && e.Key == Key.Enter)
            {
                // Other keys pass through; the Enter event is not marked handled.
                textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
    }
}
