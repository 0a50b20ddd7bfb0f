/*
 * Sets up global crash handling for the WPF application. Exceptions escaping the UI dispatcher are
 * logged, shown to the user once, and end the app with exit code 1. Exceptions reaching the
 * AppDomain are only logged.
 */
using System;
using System.Threading;
using System.Windows;
using GalmeLia.Services;

namespace GalmeLia
{
    public partial class App : Application
    {
        // Zabezpieczenie przed rekurencyjnym pokazywaniem komunikatu krytycznego.
        private static int _isHandlingDispatcherException;

        public App()
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // This event offers no way to mark the exception handled, so it only writes to the
            // log.
            AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
                AppDiagnostics.Write($"FATAL AppDomain: {eventArgs.ExceptionObject}");
        }

        private static void OnDispatcherUnhandledException(
            object sender,
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Logujemy zawsze, a komunikat dla użytkownika pokazujemy tylko raz.
            AppDiagnostics.Write($"FATAL Dispatcher: {e.Exception}");
            // Marking it handled stops WPF from ending the process before the dialog and the
            // orderly shutdown below can run.
            e.Handled = true;

            // Exchange returns the old value, so only the first failure sees 0. The flag is never
            // reset, so every later failure skips the dialog.
            if (Interlocked.Exchange(ref _isHandlingDispatcherException, 1) != 0)
            {
                Current?.Shutdown(1);
                return;
            }

            try
            {
                MessageBox.Show(
                    "PS Master Soft napotkał nieoczekiwany błąd i zostanie bezpiecznie zamknięty.\n\n" +
                    "Szczegóły techniczne zapisano w:\n" +
                    AppDiagnostics.LogPath,
                    "PS Master Soft — błąd aplikacji",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
                // Jeżeli nawet MessageBox rzuci błędem — po prostu zamykamy, bo nasze
                // Dispatcher już jest w stanie niestabilnym.
            }
            finally
            {
                // Runs whether the dialog succeeded or threw, so the first failure always exits
                // with code 1.
                Current?.Shutdown(1);
            }
        }
    }
}
