// Stand-in for the DevExpress MVVM library (DevExpress.Mvvm, DevExpress.Mvvm.UI, DevExpress.Mvvm.UI.Interactivity),
// which no package registry here serves. It holds only the members this program's code and XAML use: behaviours
// attached through Interaction.Behaviors (handed to the Microsoft.Xaml.Behaviors stand-in) and EventToCommand, which
// runs a command when an element's event fires.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/mvvm", "DevExpress.Mvvm.UI")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/mvvm", "DevExpress.Mvvm.UI.Interactivity")]

namespace DevExpress.Mvvm.Native
{
	public static class EnumerableExtensions
	{
		public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
		{
			foreach (T item in source)
			{
				action(item);
			}
		}

		public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source)
		{
			return new ObservableCollection<T>(source);
		}
	}
}

namespace DevExpress.Mvvm.UI.Interactivity
{
	/// <summary>The behaviours of the Microsoft.Xaml.Behaviors stand-in, under this library's names.</summary>
	public abstract class Behavior<T> : Microsoft.Xaml.Behaviors.Behavior<T> where T : DependencyObject
	{
	}

	public static class Interaction
	{
		public static Microsoft.Xaml.Behaviors.BehaviorCollection GetBehaviors(DependencyObject obj)
		{
			return Microsoft.Xaml.Behaviors.Interaction.GetBehaviors(obj);
		}
	}
}

namespace DevExpress.Mvvm.UI
{
	using DevExpress.Mvvm.UI.Interactivity;

	public interface IEventArgsConverter
	{
		object Convert(object sender, object args);
	}

	public abstract class EventArgsConverterBase<TArgs> : IEventArgsConverter
	{
		protected abstract object Convert(object sender, TArgs args);

		object IEventArgsConverter.Convert(object sender, object args)
		{
			return args is TArgs typedArgs ? Convert(sender, typedArgs) : null;
		}
	}

	/// <summary>
	/// Runs Command when the associated element raises the event named EventName, with CommandParameter or, when
	/// PassEventArgsToCommand is set, the event arguments (through EventArgsConverter if one is given).
	/// </summary>
	public class EventToCommand : Behavior<DependencyObject>
	{
		public static readonly DependencyProperty CommandProperty =
			DependencyProperty.Register("Command", typeof(ICommand), typeof(EventToCommand));

		public static readonly DependencyProperty CommandParameterProperty =
			DependencyProperty.Register("CommandParameter", typeof(object), typeof(EventToCommand));

		private Delegate _handler;
		private EventInfo _event;

		public string EventName { get; set; }

		public bool PassEventArgsToCommand { get; set; }

		public IEventArgsConverter EventArgsConverter { get; set; }

		public ICommand Command
		{
			get { return (ICommand)GetValue(CommandProperty); }
			set { SetValue(CommandProperty, value); }
		}

		public object CommandParameter
		{
			get { return GetValue(CommandParameterProperty); }
			set { SetValue(CommandParameterProperty, value); }
		}

		protected override void OnAttached()
		{
			_event = AssociatedObject.GetType().GetEvent(EventName);
			_handler = Delegate.CreateDelegate(_event.EventHandlerType, this,
				typeof(EventToCommand).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance));
			_event.AddEventHandler(AssociatedObject, _handler);
		}

		protected override void OnDetaching()
		{
			_event.RemoveEventHandler(AssociatedObject, _handler);
		}

		private void OnEvent(object sender, EventArgs e)
		{
			object parameter = CommandParameter;
			if (PassEventArgsToCommand)
			{
				parameter = EventArgsConverter != null ? EventArgsConverter.Convert(sender, e) : e;
			}

			if (Command != null && Command.CanExecute(parameter))
			{
				Command.Execute(parameter);
			}
		}
	}
}
