namespace ALBELOR.ES;

/// <summary> Event raised for a specific instance of an aggregate root. </summary>
/// <typeparam name="T"> Type of the aggregate root. </typeparam>
public abstract record AggregateEvent<T> : InfrastructureEvent<T>, IAggregateEvent<T>
{
    protected AggregateEvent(AggregateID<T> ID) : base(ID)
    {
    }

    protected override Type EqualityContract => typeof(AggregateEvent<T>);

    /// <summary>
    /// Explicit implementation exposes the raw Guid to non-generic consumers such as the store's
    /// per-aggregate index, while ID stays typed.
    /// </summary>
    Guid IAggregateEvent.ID => this.ID.ID;

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder(nameof(AggregateEvent<T>) + " { ");
        if (PrintMembers(builder)) builder.Append(' ');
        return builder.Append('}').ToString();
    }



    protected override bool PrintMembers(System.Text.StringBuilder builder) => base.PrintMembers(builder);
    public override int GetHashCode() => base.GetHashCode();

    public virtual bool Equals(AggregateEvent<T>? other) => ReferenceEquals(this, other) || base.Equals(other);

    /// <summary>
    /// Hides the inherited Deconstruct of the same signature.
    /// </summary>
    public new void Deconstruct(out AggregateID<T> ID) => ID = this.ID;
}
