/*
 * Base records for messages about aggregates, with value semantics written out by hand. The
 * non-generic record carries the issuer, the message, causation and correlation ids, and a
 * creation time. The generic record adds the target AggregateID. At each level, EqualityContract,
 * PrintMembers, GetHashCode and Equals extend the level above: derived records call base first and
 * then add their own member. Because equality also compares the contract type, instances reporting
 * different contracts never compare equal.
 */
using System.Runtime.CompilerServices;

namespace ALBELOR.ES;

/// <summary> Message that is targeted at a particular aggregate root. </summary>
public abstract record AggregateMessage : IAggregateMessage
{
    protected AggregateMessage(Guid IssuedBy, Guid MessageID, Guid CausationID, Guid CorrelationID)
    {
        this.IssuedBy = IssuedBy;
        this.MessageID = MessageID;
        this.CausationID = CausationID;
        this.CorrelationID = CorrelationID;

        // Taken in UTC at construction and included in equality and hashing, so two messages with
        // identical ids built at different instants differ.
        Timestamp = DateTimeOffset.UtcNow;
    }
    /// <summary>
    /// All four ids default to Guid.Empty; the generic constructor below chains here, so subclasses
    /// assign ids afterwards through init setters.
    /// </summary>
    public AggregateMessage() : this(default, default, default, default)
    {
    }

    /// <summary>
    /// Compared in Equals; each derived level overrides it with its own type.
    /// </summary>
    protected virtual Type EqualityContract => typeof(AggregateMessage);

    /// <summary> Unique identifier of the system that issued this message. </summary>
    public Guid IssuedBy { get; init; }
    public Guid MessageID { get; init; }
    public Guid CausationID { get; init; }
    public Guid CorrelationID { get; init; }
    public DateTimeOffset Timestamp { get; init; }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder(nameof(AggregateMessage) + " { ");
        if (PrintMembers(builder)) builder.Append(' ');
        return builder.Append('}').ToString();
    }
    protected virtual bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException rather than overflowing the stack if printing
        // recurses too deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(nameof(IssuedBy));
        builder.Append(" = ");
        builder.Append(IssuedBy);
        builder.Append(", ");

        builder.Append(nameof(MessageID));
        builder.Append(" = ");
        builder.Append(MessageID);
        builder.Append(", ");

        builder.Append(nameof(CausationID));
        builder.Append(" = ");
        builder.Append(CausationID);
        builder.Append(", ");

        builder.Append(nameof(CorrelationID));
        builder.Append(" = ");
        builder.Append(CorrelationID);
        builder.Append(", ");

        builder.Append(nameof(Timestamp));
        builder.Append(" = ");
        builder.Append(Timestamp);
        // Returning true tells ToString to add a space before the brace and tells the generic
        // level to add a separator.
        return true;
    }

    /// <summary>
    /// Starts from the contract type's hash, then for each field multiplies by -1521134295 and adds
    /// that field's hash; overflow wraps in an unchecked context.
    /// </summary>
    public override int GetHashCode() => 
        (((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 
        + EqualityComparer<Guid>.Default.GetHashCode(IssuedBy)) * -1521134295 
        + EqualityComparer<Guid>.Default.GetHashCode(MessageID)) * -1521134295 
        + EqualityComparer<Guid>.Default.GetHashCode(CausationID)) * -1521134295
        + EqualityComparer<Guid>.Default.GetHashCode(CorrelationID)) * -1521134295 
        + EqualityComparer<DateTimeOffset>.Default.GetHashCode(Timestamp));

    /// <summary> Check for value equality among two <see cref="AggregateMessage"/> instances. </summary>
    /// <param name="other"> The <see cref="AggregateMessage"/> to be compared to <c>this</c>. </param>
    /// <returns> <i>True</i> if <c>this</c> and <paramref name="other"/> represent the same aggregate message. </returns>
    public virtual bool Equals(AggregateMessage? other)
    {
        // && binds tighter than ||, so this means same reference, or else non-null with the same
        // contract and all five fields equal.
        return ReferenceEquals(this, other) || other is not null && 
            EqualityContract == other.EqualityContract && 
            EqualityComparer<Guid>.Default.Equals(IssuedBy, other.IssuedBy) && 
            EqualityComparer<Guid>.Default.Equals(MessageID, other.MessageID) && 
            EqualityComparer<Guid>.Default.Equals(CausationID, other.CausationID) && 
            EqualityComparer<Guid>.Default.Equals(CorrelationID, other.CorrelationID) && 
            EqualityComparer<DateTimeOffset>.Default.Equals(Timestamp, other.Timestamp);
    }

    /// <summary>
    /// Yields the four ids only; Timestamp is not deconstructed.
    /// </summary>
    public void Deconstruct(out Guid IssuedBy, out Guid MessageID, out Guid CausationID, out Guid CorrelationID)
    {
        IssuedBy = this.IssuedBy;
        MessageID = this.MessageID;
        CausationID = this.CausationID;
        CorrelationID = this.CorrelationID;
    }
}

/// <summary> Message that is targeted at a particular aggregate root. </summary>
public abstract record AggregateMessage<T> : AggregateMessage, IAggregateMessage<T>
{
    /// <summary>
    /// The parameterless base constructor runs first, so ids are empty and Timestamp is set before
    /// ID is stored.
    /// </summary>
    protected AggregateMessage(AggregateID<T> ID) => this.ID = ID;

    protected override Type EqualityContract => typeof(AggregateMessage<T>);

    public AggregateID<T> ID { get; init; }


    public override string ToString()
    {
        var builder = new System.Text.StringBuilder(nameof(AggregateMessage) + " { ");
        if (PrintMembers(builder)) builder.Append(' ');
        return builder.Append('}').ToString();
    }
    /// <summary>
    /// Appends ", ID = " followed by AggregateID's text: the aggregate type name, '#', then the
    /// Guid.
    /// </summary>
    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append(nameof(ID));
        builder.Append(" = ");
        builder.Append(ID.ToString());
        return true;
    }

    /// <summary>
    /// Adds one more multiply-and-add step for ID on top of the base hash.
    /// </summary>
    public override int GetHashCode() => base.GetHashCode() * -1521134295 + EqualityComparer<AggregateID<T>>.Default.GetHashCode(ID);

    /// <summary>
    /// base.Equals already rejects null and a different contract, so other is non-null whenever ID
    /// is compared.
    /// </summary>
    public virtual bool Equals(AggregateMessage<T>? other) =>
        ReferenceEquals(this, other) || base.Equals(other) && EqualityComparer<AggregateID<T>>.Default.Equals(ID, other.ID);

    public void Deconstruct(out AggregateID<T> ID) => ID = this.ID;
}
