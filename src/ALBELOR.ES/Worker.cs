using ALBELOR.Logging;
using ALBELOR.MQ;
using System.Runtime.CompilerServices;

namespace ALBELOR.ES;

public abstract class Worker
{
    public abstract TimerContext GetTimerContext();

    protected abstract void DoWork(object? state);

    /// <summary>
    /// SendCommand dereferences this with '!', so it must be assigned before any command is sent.
    /// </summary>
    internal IMessageBus? Bus { get; set; }

    /// <summary>
    /// Every exception from DoWork is caught and only logged, so a failing run never escapes to the
    /// timer callback.
    /// </summary>
    internal void DoWorkSafely(object? state)
    {
        try
        {
            DoWork(state);
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"unhandled exception in {nameof(DoWork)} of {GetType().FullName}");
        }
    }

    /// <summary>
    /// Send a Command via the MessageBus
    /// </summary>
    protected void SendCommand(IAggregateCommand command)
        => Bus!.Send(command);

    /// <param name="Delay">Due time for timer</param>
    /// <param name="Interval">Interval for timer. Use TimeSpan.Zero to run once.</param>
    /// <param name="State">An object containing info for the timer handler. This object is passed to the DoWork method</param>
    public record TimerContext(TimeSpan Delay, TimeSpan Interval, object? State = null);
}
