/*
 * Sends diagnostic lines to the optional Sink and to standard error, but only when
 * TEAMACCESS_ENVIRONMENT equals Development, ignoring case. The variable is read on every call.
 */
namespace TeamAccess.Core.Networking;

public static class DevelopmentDiagnostics
{
    public static Action<string>? Sink { get; set; }

    /// <summary>
    /// Calls with two arguments bind to this overload with a null exception. Only the exception's
    /// type name is recorded, for example "controller:session-failure exception=IOException".
    /// </summary>
    public static void Write(string component, string stage, Exception? exception = null)
    {
        if (!string.Equals(Environment.GetEnvironmentVariable("TEAMACCESS_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string suffix = exception is null ? "" : " exception=" + exception.GetType().Name;
        Sink?.Invoke(component + ":" + stage + suffix);
        Console.Error.WriteLine($"TeamAccess.Development {component}:{stage}{suffix}");
    }

    public static void Write(string component, string stage, string detail)
    {
        if (!string.Equals(Environment.GetEnvironmentVariable("TEAMACCESS_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        string line = $"{component}:{stage} {detail}";
        Sink?.Invoke(line);
        Console.Error.WriteLine("TeamAccess.Development " + line);
    }
}
