/*
 * Minimal MVVM plumbing: a base class that raises PropertyChanged only on a real change, plus two
 * ICommand implementations. RelayCommand runs a synchronous action, and bound controls only
 * re-query CanExecute when Refresh is called. AsyncCommand awaits a task and disables itself for
 * the duration. It ignores cancellations and routes any other exception to an optional callback.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace AlriMex.Launcher;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses default equality, so assigning an equal value raises nothing and returns false. The
    /// calling member's name becomes the property name.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// <summary>
    /// Raises for an explicit name without comparing values, for example for a derived property.
    /// </summary>
    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> run;
    private readonly Func<object?, bool>? canRun;
    public event EventHandler? CanExecuteChanged;

    public RelayCommand(Action<object?> run, Func<object?, bool>? canRun = null)
    {
        this.run = run;
        this.canRun = canRun;
    }

    /// <summary>
    /// With no predicate, the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => canRun?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => run(parameter);
    /// <summary>
    /// WPF re-queries CanExecute only when this event fires, so call this after any state the
    /// predicate reads has changed.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// Runs an async handler; CanExecute is false while a run is in flight.
/// Exceptions are reported to the handler instead of crashing the window.
/// </summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<object?, Task> run;
    private readonly Func<object?, bool>? canRun;
    private readonly Action<Exception>? onError;
    /// <summary>
    /// Stays true for the whole await, so a second click during a run is refused by CanExecute.
    /// </summary>
    private bool running;

    public event EventHandler? CanExecuteChanged;

    public AsyncCommand(Func<object?, Task> run, Func<object?, bool>? canRun = null, Action<Exception>? onError = null)
    {
        this.run = run;
        this.canRun = canRun;
        this.onError = onError;
    }

    public bool CanExecute(object? parameter) => !running && (canRun?.Invoke(parameter) ?? true);
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// async void because ICommand.Execute returns void. The finally block clears running and
    /// re-raises CanExecuteChanged even when the task faults. Without onError, exceptions are
    /// dropped.
    /// </summary>
    public async void Execute(object? parameter)
    {
        running = true;
        // Raised before awaiting so bound controls disable immediately.
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try { await run(parameter); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { onError?.Invoke(ex); }
        finally
        {
            running = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
