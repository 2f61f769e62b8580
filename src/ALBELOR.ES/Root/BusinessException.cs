using ALBELOR.Sys;
using System.Runtime.Serialization;

namespace ALBELOR.ES;

/// <summary> Business exception that reflects an error recognized by the business logic. </summary>
/// <remarks> This exception can be handled for generated a business message that explains the problem to the user. </remarks>
/// <typeparam name="T"> The underlying aggregate root type. <see cref="AggregateRoot{T}"/> </typeparam>
[Serializable]
public class BCException<T> : Exception
{
    readonly InternationalString InternationalString;

    public readonly AggregateID<T> AggregateID;

    /// <summary>
    /// Text from InternationalString takes precedence; base.Message, which supplies a default text
    /// when built with null, is the fallback.
    /// </summary>
    public override string Message => InternationalString?.ToString() ?? base.Message;



    /// <summary>
    /// Leaves AggregateID at its default, and Message falls back to the base text.
    /// </summary>
    public BCException() { }

    public BCException(InternationalString message, AggregateID<T> aggregateID)
        : base(null) { InternationalString = message; this.AggregateID = aggregateID; }

    public BCException(InternationalString message, AggregateID<T> aggregateID, Exception inner)
        : base(null, inner) { InternationalString = message; this.AggregateID = aggregateID; }

    public BCException(string message, AggregateID<T> aggregateID)
        : base(message) { this.AggregateID = aggregateID; }

    public BCException(string message, AggregateID<T> aggregateID, Exception inner)
        : base(message, inner) { this.AggregateID = aggregateID; }

    protected BCException(SerializationInfo info, StreamingContext context) : base(info, context) { }
}
