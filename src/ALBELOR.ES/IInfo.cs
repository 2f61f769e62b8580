namespace ALBELOR.ES;

/// <summary>
/// Defines an object that exposes additional metadata about the context (typically aggregate) of the object
/// </summary>
public interface IInfo : ITransferObject
{
    /// <summary>
    /// Takes the typed id, so a check can see the aggregate type as well as its Guid.
    /// </summary>
    void AssertValidInfo<T>(AggregateID<T> id);
}
