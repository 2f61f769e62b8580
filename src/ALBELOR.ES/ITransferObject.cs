namespace ALBELOR.ES;

/// <summary>
/// Marks an object that is carried inside messages and stored with them
/// </summary>
public interface ITransferObject
{
}
