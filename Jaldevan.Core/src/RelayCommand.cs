using System;
using System.Diagnostics;
using System.Windows.Input;

namespace Jaldevan.Core
{
    /// <summary>
    /// Forwards the ICommand calls to the delegates passed to its constructors.
    /// </summary>
    public class RelayCommand : ICommand
    {
        Action<object> _doWork;
        /// <summary>
        /// The _canExecute method is a Predicate delegate, which is a generic delegate type that takes a single 
        /// parameter of type object and returns a bool. This is the method that will be called to determine
        /// whether the command can be executed.


/// </summary>

private readonly Predicate<object> _canExecute;



/// <summary>
/// Accepts a null work delegate and sets no predicate, so the command always reports that it can
/// execute.
/// </summary>
public RelayCommand(Action<object> work)
{
    _doWork = work;
}
/// <summary>
/// Unlike the single-argument constructor, this one rejects a null work delegate. A null canExecute
/// is allowed and means the command is always executable.
/// </summary>
public RelayCommand(Action<object> work, Predicate<object> canExecute)
{
    if (work == null)
        throw new ArgumentNullException("execute");

    _doWork = work;
    _canExecute = canExecute;
}

#region ICommand Members

/// <summary>
/// The event is part of the ICommand interface and is used to notif whenever the value of CanExecute changes


/// </summary>

public event EventHandler CanExecuteChanged;

/// <summary>
/// The CanExecute method of the RelayCommand class simply invokes the _canExecute Predicate delegate (if it exists)
/// to determine whether the command can be executed.It returns true if _canExecute is null (i.e., if no predicate
/// was provided when the RelayCommand was created).This method is called by the ICommand interface to determine
/// whether the command can be executed.


/// </summary>

[DebuggerStepThrough]
public bool CanExecute(object parameter)
{
    return _canExecute == null ? true : _canExecute(parameter);
}
/// <summary>
/// The Execute method of the RelayCommand class simply invokes the _doWork Action delegate (if it exists) to
/// perform the command.It takes a single parameter of type object, which can be used to pass additional data
/// to the command.This method is called by the ICommand interface to execute the command.
/// </summary>
public void Execute(object parameter)
{
    // This guard only matters for a null delegate, which only the single-argument constructor lets
    // through. Such a command does nothing when executed.
    if (_doWork != null)
        _doWork(parameter);
}
#endregion
}
}
