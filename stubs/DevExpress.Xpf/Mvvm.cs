// Stand-in for the DevExpress MVVM library (DevExpress.Mvvm, DevExpress.Mvvm.UI, DevExpress.Mvvm.UI.Interactivity),
// which no package registry here serves. It holds only the members this program's code and XAML use: behaviours
// attached through Interaction.Behaviors and EventToCommand, which runs a command when an element's event fires.
using System;
using System.Collections.Generic;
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
	}
}

namespace DevExpress.Mvvm.UI.Interactivity
{
	/// <summary>
	/// A behaviour is a Freezable, so bindings inside it see the DataContext of the element that holds it.
	/// </summary>
	public abstract class Behavior : Freezable
	{
		public DependencyObject AssociatedObject { get; private set; }

		internal void Attach(DependencyObject associatedObject)
		{
			AssociatedObject = associatedObject;
			OnAttached();
		}

		internal void Detach()
		{
			OnDetaching();
			AssociatedObject = null;
		}

		protected virtual void OnAttached()
		{
		}

		protected virtual void OnDetaching()
		{
		}

		protected override Freezable CreateInstanceCore()
		{
			return (Freezable)Activator.CreateInstance(GetType());
		}
	}

	public abstract class Behavior<T> : Behavior where T : DependencyObject
	{
		public new T AssociatedObject
		{
			get { return (T)base.AssociatedObject; }
		}
	}

	/// <summary>
	/// Attaches each behaviour added to it to its owner and detaches each one removed.
	/// </summary>
	public class BehaviorCollection : FreezableCollection<Behavior>
	{
		private readonly List<Behavior> _attached = new List<Behavior>();

		internal BehaviorCollection(DependencyObject owner)
		{
			((System.Collections.Specialized.INotifyCollectionChanged)this).CollectionChanged += (s, e) =>
			{
				foreach (Behavior behavior in _attached.ToArray())
				{
					if (!Contains(behavior))
					{
						behavior.Detach();
						_attached.Remove(behavior);
					}
				}

				foreach (Behavior behavior in this)
				{
					if (!_attached.Contains(behavior))
					{
						_attached.Add(behavior);
						behavior.Attach(owner);
					}
				}
			};
		}

		protected override Freezable CreateInstanceCore()
		{
			return new BehaviorCollection(null);
		}
	}

	public static class Interaction
	{
		private static readonly DependencyProperty BehaviorsProperty =
			DependencyProperty.RegisterAttached("BehaviorsInternal", typeof(BehaviorCollection), typeof(Interaction));

		public static BehaviorCollection GetBehaviors(DependencyObject obj)
		{
			var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
			if (behaviors == null)
			{
				behaviors = new BehaviorCollection(obj);
				obj.SetValue(BehaviorsProperty, behaviors);
			}

			return behaviors;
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
