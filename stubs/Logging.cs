// Stand-in for the maker's ALBELOR.Logging library (not served by any registry): writes log lines to the console.
namespace ALBELOR.Logging;

/// <summary> Console log used by the library. </summary>
public static class Log
{
    public static void Info(string message) => Console.WriteLine($"[info] {message}");

    public static void Error(Exception exception, string message) => Console.Error.WriteLine($"[error] {message}: {exception}");
}
