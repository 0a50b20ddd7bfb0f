/*
 * Shows a SafeScriptDraft's code and its list of changes, and lets the user copy that code to the
 * clipboard or save it as a .ps1 file. Both actions read the text box at click time, so any edits
 * made in the window are what gets copied or saved. Failures are shown in a warning message box
 * rather than thrown.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using GalmeLia.Services;

namespace GalmeLia;

public partial class SafeScriptWindow : Window
{
    /// <summary>
    /// The draft is read once here: later changes to draft.Code do not reach the text box, while
    /// ChangesList binds to the draft.Changes collection as given.
    /// </summary>
    public SafeScriptWindow(SafeScriptDraft draft)
    {
        InitializeComponent();
        CodeTextBox.Text = draft.Code;
        ChangesList.ItemsSource = draft.Changes;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard open, which is
            // why it sits inside the try and a failure only produces a warning.
            Clipboard.SetText(CodeTextBox.Text);
            MessageBox.Show("Bezpieczniejszy wariant został skopiowany.", "PS Master Soft", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Nie udało się skopiować kodu:\n" + ex.Message, "PS Master Soft", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Zapisz bezpieczniejszy wariant skryptu",
            Filter = "Skrypt PowerShell (*.ps1)|*.ps1",
            FileName = "skrypt-bezpieczniejszy.ps1",
            AddExtension = true,
            DefaultExt = ".ps1"
        };

        // ShowDialog returns a nullable bool, and anything other than true (cancel or window
        // closed) leaves without writing.
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // UTF8Encoding(true) writes a byte order mark, which Windows PowerShell needs to read
            // non-ASCII characters in a .ps1 correctly.
            System.IO.File.WriteAllText(dialog.FileName, CodeTextBox.Text, new System.Text.UTF8Encoding(true));
            MessageBox.Show("Zapisano kopię skryptu. Przetestuj ją przed użyciem produkcyjnym.", "PS Master Soft", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Nie udało się zapisać pliku:\n" + ex.Message, "PS Master Soft", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
