using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.VisualTree;
using EvriTro.Services;

namespace EvriTro;

/// <summary>
/// Entry point. It allows a single running instance, configures logging, then runs the desktop app.
/// </summary>
sealed class Program
{
    /// <summary>
    /// The Local\ prefix scopes the name to the current session, so each user session may run its
    /// own instance.
    /// </summary>
    private const string SingleInstanceMutexName = "Local\\EvriTro.SingleInstance";

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        var startup = SingleInstanceGuard.ParseStartupArgs(args);
        args = startup.AppArgs;
        using var singleInstance = CreateSingleInstanceMutex();
        // A second instance, or a mutex failure, exits here before any logger exists. A restarted
        // process waits for the previous instance to release the mutex instead.
        if (singleInstance == null ||
            !SingleInstanceGuard.TryAcquire(singleInstance, startup.IsRestartHandoff, onError: WriteStartupError))
            return;

        Serilog.Core.Logger? rootLogger = null;
        try
        {
            var hostname = Dns.GetHostName();

            // The file sink starts a new dated log- file each day. Each file is capped at
            // 1024*1024*1024 = 1,073,741,824 bytes, and once the cap is reached writing stops
            // until the next day's file. At most 31 files are kept, in a path relative to the
            // working directory.
            Log.Logger = rootLogger = new LoggerConfiguration()
                .Enrich.WithProperty("Hostname", hostname)
                .Enrich.WithProperty("Version", Assembly.GetExecutingAssembly().GetName().Version)
                .MinimumLevel.Debug()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(
                    "logs/log-.txt",
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31)
                .WriteTo.Seq("https://seq.logging.example", apiKey: "YOUR_SEQ_API_KEY")
                .CreateLogger();

            Log.Debug("Starting application {args}", args);

            // Runs in the background so the lookup, which can take up to 5 seconds, never delays
            // startup. Events logged before it finishes lack the ip property.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

                    var ip = (await client.GetStringAsync("https://api.ipify.org")).Trim();
                    Log.Logger = Log.Logger.ForContext("ip", ip);
                }
                catch (Exception ex)
                {
                    // Events still carry an ip property when the lookup fails or times out.
                    Log.Logger = Log.Logger.ForContext("ip", "Unknown");
                    Log.Warning(ex, "Unable to get public IP");
                }
            });

            // Blocks until the desktop lifetime shuts down.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Reached only after WaitOne has granted ownership, including in the abandoned case.
            // Release must run on this same thread, and the using disposes the mutex afterwards.
            singleInstance.ReleaseMutex();
            // Flushes buffered events, including those batched for Seq, before exit. Log.Logger may
            // by now be the ip lookup's child logger, which owns no sinks, so the root is put back.
            if (rootLogger != null) Log.Logger = rootLogger;
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Returns null on failure so Main exits rather than running without the guard.
    /// </summary>
    private static Mutex? CreateSingleInstanceMutex()
    {
        try
        {
            return new Mutex(initiallyOwned: false, name: SingleInstanceMutexName);
        }
        catch (Exception ex)
        {
            WriteStartupError("Failed to create the single-instance mutex", ex);
            return null;
        }
    }

    /// <summary>
    /// Logging is not set up yet when this runs, so errors go to stderr and to trace listeners.
    /// </summary>
    private static void WriteStartupError(string message, Exception exception)
    {
        Console.Error.WriteLine($"{message}: {exception}");
        Trace.TraceError("{0}: {1}", message, exception);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new FontManagerOptions
            {
                FontFallbacks =
                [
                    new FontFallback
                    {
                        // Hangul characters (Jamo, Compatibility Jamo, Jamo Extended-A/B and
                        // precomposed syllables) fall back to this family when the default font
                        // lacks them.
                        FontFamily = new FontFamily("Malgun Gothic"),
                        UnicodeRange = UnicodeRange.Parse(
                            "U+1100-U+11FF, U+3130-U+318F, U+A960-U+A97F, U+AC00-U+D7A3, U+D7B0-U+D7FF")
                    }
                ]
            })
            .LogToTrace()
            .UseReactiveUI(_ => { });
}
