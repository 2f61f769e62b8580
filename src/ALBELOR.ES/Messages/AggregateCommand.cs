/*
 * Base record for commands aimed at one aggregate; it prints under its own name and leaves hashing
 * and equality to the inherited fields.
 */
namespace ALBELOR.ES;

/// <summary> Command targeted at a specific aggregate root. </summary>
public abstract record AggregateCommand<T> : AggregateMessage<T>, IAggregateCommand<T>
{
    /// <summary>
    /// A new command starts its own chain: the chained assignment gives MessageID, CausationID and
    /// CorrelationID the same fresh Guid.
    /// </summary>
    public AggregateCommand(AggregateID<T> id) : base(id) => MessageID = CausationID = CorrelationID = Guid.NewGuid();

    protected override Type EqualityContract => typeof(AggregateCommand<T>);

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder(nameof(AggregateCommand<T>) + " { ");
        if (PrintMembers(builder)) builder.Append(' ');
        return builder.Append('}').ToString();
    }



    protected override bool PrintMembers(System.Text.StringBuilder builder) => base.PrintMembers(builder);

    public override int GetHashCode() => base.GetHashCode();

    public virtual bool Equals(AggregateCommand<T>? other) =>
        ReferenceEquals(this, other) || base.Equals(other);
}
