/*
 * Record that groups several commands into one and carries a flag stating whether handling should
 * go on after an intermediate command fails. Its positional parameters initialise explicitly
 * declared properties. Printing, hashing and equality are written out by hand over those two
 * members plus the EqualityContract type.
 */
using ALBELOR.MQ;
using System.Runtime.CompilerServices;

namespace ALBELOR.ES;

/// <summary> Command that consists of multiple <see cref="ICommand"/> instances. </summary>
public record BatchCommand(bool ContinueOnException, params ICommand[] Commands) : ICommand
{
    /// <summary>
    /// Lets callers pass only commands; ContinueOnException then defaults to false.
    /// </summary>
    public BatchCommand(params ICommand[] Commands) : this(false, Commands) { }

    protected virtual Type EqualityContract => typeof(BatchCommand);

    /// <summary> If set, fulfillment of the command will continue when errors are encountered in intermediary commands. </summary>
    public bool ContinueOnException { get; init; } = ContinueOnException;

    /// <summary> The set of commands that will be handled. </summary>
    public ICommand[] Commands { get; init; } = Commands;



    public override string ToString()
    {
        var builder = new System.Text.StringBuilder(nameof(BatchCommand) + " { ");
        if (PrintMembers(builder)) builder.Append(' ');
        return builder.Append('}').ToString();
    }

    /// <summary>
    /// Prints the flag, then the array through StringBuilder.Append(object).
    /// </summary>
    protected virtual bool PrintMembers(System.Text.StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(nameof(ContinueOnException));
        builder.Append(" = ");
        builder.Append(ContinueOnException);
        builder.Append(", ");

        builder.Append(nameof(Commands));
        builder.Append(" = ");
        builder.Append(Commands);
        return true;
    }

    /// <summary>
    /// Commands is hashed through the default comparer for arrays, which uses the array reference
    /// rather than its elements.
    /// </summary>
    public override int GetHashCode() =>
        ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295
        + EqualityComparer<bool>.Default.GetHashCode(ContinueOnException)) * -1521134295
        + EqualityComparer<ICommand[]>.Default.GetHashCode(Commands));
    /// <summary>
    /// Two batches are equal only when they share one Commands array instance, not when separate
    /// arrays hold equal commands.
    /// </summary>
    public virtual bool Equals(BatchCommand? other) =>
        ReferenceEquals(this, other) || 
        other is not null && 
        EqualityContract == other.EqualityContract && 
        EqualityComparer<bool>.Default.Equals(ContinueOnException, other.ContinueOnException) && 
        EqualityComparer<ICommand[]>.Default.Equals(Commands, other.Commands);
}
