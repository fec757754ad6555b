using System;
using System.Threading;

namespace EvriTro.Services;

/// <summary>
/// Pure decision logic behind the app's single-instance mutex, kept free of UI
/// and I/O.
/// </summary>
public static class SingleInstanceGuard
{
    /// <summary>
    /// Private command-line flag marking a process started by the restart helper.
    /// </summary>
    public const string RestartHandoffArgument = "--restarted";

    /// <summary>
    /// How long a restarted process waits for the previous instance to release
    /// the mutex.
    /// </summary>
    public static readonly TimeSpan DefaultRestartHandoffTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Splits the one known flag out of the raw command line.
    /// </summary>
    public static StartupArgs ParseStartupArgs(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            return new StartupArgs(false, Array.Empty<string>());
        }

        bool handoff = false;
        var rest = new string[args.Length];
        int count = 0;
        foreach (string arg in args)
        {
            if (string.Equals(arg, RestartHandoffArgument, StringComparison.OrdinalIgnoreCase))
            {
                handoff = true;
                continue;
            }

            rest[count++] = arg;
        }

        Array.Resize(ref rest, count);
        return new StartupArgs(handoff, rest);
    }

    /// <summary>
    /// Tries to claim the single-instance mutex and reports whether this process
    /// holds it.
    /// </summary>
    /// <param name="isRestartHandoff">
    /// True when this process was launched by the auto-update restart helper
    /// rather than by the user.
    /// </param>
    public static bool TryAcquire(
        Mutex singleInstance,
        bool isRestartHandoff,
        TimeSpan? handoffTimeout = null,
        Action<string, Exception>? onError = null)
    {
        ArgumentNullException.ThrowIfNull(singleInstance);

        TimeSpan timeout = !isRestartHandoff
            ? TimeSpan.Zero
            : (handoffTimeout ?? DefaultRestartHandoffTimeout);

        try
        {
            return singleInstance.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner died without releasing; ownership passes to us,
            // so this is success, not failure.
            return true;
        }
        catch (Exception ex)
        {
            onError?.Invoke("Failed to acquire the single-instance mutex", ex);
            return false;
        }
    }
}
