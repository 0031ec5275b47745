/*
 * Logs WPF startup and exit to the console; a startup exception is logged, shown in a message box,
 * and shuts the application down.
 */
using System;
using System.Windows;

namespace MalowaneJajca;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            Console.WriteLine("=== STARTUP ===");
            base.OnStartup(e);
            Console.WriteLine("✓ Startup kompletny");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Błąd StartUp: {ex.Message}");
            Console.WriteLine(ex.StackTrace);
            MessageBox.Show($"Błąd startupa: {ex.Message}\n\n{ex.StackTrace}");
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            Console.WriteLine("=== SHUTDOWN ===");
            // An exception from base exit handling is only logged, so exit continues without a
            // dialog.
            base.OnExit(e);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Błąd ShutDown: {ex.Message}");
        }
    }
}
