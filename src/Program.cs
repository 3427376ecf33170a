/*
 * Starts the Avalonia app under the classic desktop lifetime, with platform detection and trace
 * logging.
 */
using Avalonia;
using System;

namespace telmerel.PantographManager;

static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
