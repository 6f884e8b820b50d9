/*
 * Entry point that configures Avalonia for the current platform and runs the desktop lifetime.
 */
using System;
using Avalonia;

namespace BelveRa;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .StartWithClassicDesktopLifetime(args);
    }
}
