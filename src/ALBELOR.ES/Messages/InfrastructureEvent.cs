/*
 * Base record for events about one aggregate, between AggregateMessage<T> and AggregateEvent<T>.
 * It adds no members: it supplies its own EqualityContract and ToString label and forwards
 * printing, hashing and equality to the base.
 */
namespace ALBELOR.ES;

/// <summary> A message that note that tells that something happened in the system. </summary>
public abstract record InfrastructureEvent<T> : AggregateMessage<T>, IInfrastructureEvent<T>
{
    protected InfrastructureEvent(AggregateID<T> ID) : base(ID)
    {
    }

    protected override Type EqualityContract => typeof(InfrastructureEvent<T>);

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder(nameof(InfrastructureEvent<T>) + " { ");
        if (PrintMembers(builder)) builder.Append(' ');
        return builder.Append('}').ToString();
    }



    protected override bool PrintMembers(System.Text.StringBuilder builder) => base.PrintMembers(builder);

    public override int GetHashCode() => base.GetHashCode();

    public virtual bool Equals(InfrastructureEvent<T>? other) =>
        ReferenceEquals(this, other) || base.Equals(other);

    /// <summary>
    /// Hides the inherited Deconstruct of the same shape, still yielding only the aggregate ID.
    /// </summary>
    public new void Deconstruct(out AggregateID<T> ID) => ID = this.ID;
}
