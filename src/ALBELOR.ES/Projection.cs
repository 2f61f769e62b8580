/*
 * Holds one static Instance per closed type T, settable only within this assembly, plus an empty
 * OnInit hook.
 */
namespace ALBELOR.ES;

public class Projection<T>
{
    public static T Instance { get; internal set; } = default!;
    protected virtual void OnInit() { }
}
