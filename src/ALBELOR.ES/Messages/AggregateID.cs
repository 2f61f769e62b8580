namespace ALBELOR.ES;

/// <summary> Combination of the aggregate root type and the (unique) id of a particular instance of that type. </summary>
/// <remarks> This wrapper ensures that events raised by aggregates of different types sharing the same id 
/// will be interpreted as events applicable to different state streams. </remarks>
/// <typeparam name="T"> Type of associated aggregate root. </typeparam>
public readonly struct AggregateID<T>
{
    /// <summary>
    /// Equality and hashing use only this Guid; the type separation comes from AggregateID&lt;A&gt;
    /// and AggregateID&lt;B&gt; being distinct types.
    /// </summary>
    public readonly Guid ID;


    public AggregateID(Guid id) => ID = id;
    public static AggregateID<T> Create() => new(Guid.NewGuid());



    /// <summary>
    /// For a type named Order this prints "Order#" followed by the Guid.
    /// </summary>
    public override string ToString() => typeof(T).Name + "#" + ID.ToString();

    public override bool Equals(object? obj) { if (obj is AggregateID<T> other) return Equals(other); else return false; }
    public bool Equals(AggregateID<T> other) => ID.Equals(other.ID);

    public override int GetHashCode() => ID.GetHashCode();
    public static bool operator ==(AggregateID<T> lhs, AggregateID<T> rhs) => lhs.Equals(rhs);
    public static bool operator !=(AggregateID<T> lhs, AggregateID<T> rhs) => !lhs.Equals(rhs);
}
