// Stand-in for the XAML behaviours library (Microsoft.Xaml.Behaviors), which the package registry here does not
// serve. It holds only what this program uses: Behavior<T> and Interaction.Behaviors, which attaches each behaviour
// added to an element and detaches each one removed.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors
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

	public class BehaviorCollection : FreezableCollection<Behavior>
	{
		private readonly List<Behavior> _attached = new List<Behavior>();

		internal BehaviorCollection(DependencyObject owner)
		{
			((INotifyCollectionChanged)this).CollectionChanged += (s, e) =>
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
