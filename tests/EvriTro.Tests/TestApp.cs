/*
 * Registers a headless Avalonia application built on EvriTro.App, so UI tests run without a
 * display.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(EvriTro.Tests.TestAppBuilder))]

namespace EvriTro.Tests;

public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<EvriTro.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
