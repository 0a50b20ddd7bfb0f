/*
 * Connects the editor to the analysis, insight, draft and update services, and keeps a
 * newest-first history of reports. The constructor applies the saved appearance and fills the
 * pickers, and the machine's environment is probed only once the window has loaded. A run button
 * sends the editor text, with the mode stored in the button's Tag, to the analysis service. The
 * new report is added to the history, and selecting any history entry fills the report,
 * correction, runtime and verification panels. The last insight and the exact text it was built
 * from are kept together, so the safer-variant dialog can reuse them while the editor still holds
 * that text.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using GalmeLia.Models;
using GalmeLia.Services;

namespace GalmeLia;

public partial class MainWindow : Window
{
    private readonly CommandKnowledgeService _knowledge = new();
    /// <summary>
    /// Assigned in the constructor rather than here, because a field initializer cannot read the
    /// instance field _knowledge that this service is built from.
    /// </summary>
    private readonly ScriptInsightService _insights;
    private readonly SafeScriptDraftService _drafts = new();
    private readonly UpdateService _updates = new();
    private readonly CommandAnalysisService _analysis = new();
    private readonly ObservableCollection<CommandReportViewModel> _history = [];
    /// <summary>
    /// Stays null until the Loaded handler's probe finishes, or for good if the probe fails, so
    /// insights can be built without environment data.
    /// </summary>
    private EnvironmentSnapshot? _environment;
    /// <summary>
    /// Paired with _insightCode: both are set together in RunAndShowAsync, and SafeVariant_Click
    /// reuses the insight only while the editor text equals _insightCode exactly.
    /// </summary>
    private ScriptInsight? _insight;
    private string? _insightCode;

    /// <summary>
    /// Creates every service once and applies the saved appearance before the first layout, so the
    /// DynamicResource brushes exist when the window is drawn.
    /// </summary>
    public MainWindow()
    {
        AppDiagnostics.LogStartup();
        var preferences = AppearanceService.Load();
        AppearanceService.Apply(preferences.Palette, preferences.Font);
        _insights = new ScriptInsightService(_knowledge);

        InitializeComponent();
        PaletteBox.ItemsSource = new[] { "copper", "plum", "arctic", "forest", "wine", "mono" };
        FontBox.ItemsSource = new[] { "segoe", "bahnschrift", "tahoma", "verdana" };
        PaletteBox.SelectedItem = preferences.Palette;
        FontBox.SelectedItem = preferences.Font;
        HistoryList.ItemsSource = _history;
        // The async handler catches everything itself, so a failed probe only shows a message and
        // does not escape as an unhandled exception. Any run started before the probe completes is
        // analysed with a null environment.
        Loaded += async (_, _) =>
        {
            try
            {
                _environment = await _analysis.CaptureEnvironmentAsync();
                EnvironmentText.Text = _environment.Summary;
            }
            catch (Exception ex)
            {
                EnvironmentText.Text = "Nie udało się odczytać środowiska tego komputera.";
                Warn("Nie udało się odczytać środowiska", ex);
            }
        };
    }

    /// <summary>
    /// Ignores the selections made while the window is built, so only a user's change is saved.
    /// </summary>
    private void Appearance_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // During construction IsLoaded is false, and the programmatic SelectedItem assignments end
        // here without saving. Both pickers must hold a string before anything is applied.
        if (!IsLoaded || PaletteBox.SelectedItem is not string palette || FontBox.SelectedItem is not string font)
            return;

        AppearanceService.Apply(palette, font);
        AppearanceService.Save(new AppearancePreferences { Palette = palette, Font = font });
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EditorTextBox.Text))
            return;

        // Disabling the whole panel keeps a second run from starting while one is awaited, and the
        // finally block re-enables it even after a failure.
        ActionsPanel.IsEnabled = false;
        try
        {
            // The mode comes from the clicked control's Tag, so a single handler serves every run
            // button.
            await RunAndShowAsync((string)((FrameworkElement)sender).Tag);
        }
        catch (Exception ex)
        {
            Warn("Nie udało się sprawdzić komendy", ex);
        }
        finally
        {
            ActionsPanel.IsEnabled = true;
        }
    }

    /// <summary>
    /// Adds the report to the top of the history, selects it, and plans the same text.
    /// </summary>
    private async Task RunAndShowAsync(string mode)
    {
        // The text is read once, so the report and the insight describe the same input even if the
        // editor changes during the await.
        var code = EditorTextBox.Text;
        var report = await _analysis.RunAsync(code, mode);
        var view = new CommandReportViewModel(report);
        // Inserting at index 0 keeps the newest report on top. Selecting it raises
        // History_SelectionChanged, which fills the report panels.
        _history.Insert(0, view);
        HistoryList.SelectedItem = view;

        _insight = _insights.Analyze(code, report, _environment);
        _insightCode = code;
        Show(InsightPanel, _insight);
    }

    /// <summary>
    /// A selection that is cleared, or that is not a report view, leaves the panels as they were.
    /// </summary>
    private void History_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (HistoryList.SelectedItem is not CommandReportViewModel view)
            return;

        var report = view.Report;
        Show(ReportPanel, view);
        ProblemText.Text = view.BuildProblemText();
        WhyText.Text = view.BuildWhyText();
        FixText.Text = view.BuildFixText();
        FriendlyDetailsText.Text = view.BuildFriendlyDetails();

        // The same knowledge entries feed the verification check and the knowledge list.
        var knowledge = _knowledge.FindInCommand(report.Command);
        // Each panel hides itself on null: the correction panel when no change is proposed, the
        // runtime panel unless there was a runtime error, and the verification panel for every
        // mode other than Execution.
        Show(CorrectionPanel, CommandCorrectionService.Create(report));
        Show(RuntimePanel, report.HasRuntimeError ? RuntimeErrorExplainer.Explain(report) : null);
        Show(VerificationPanel, report.Mode == "Execution" ? ResultVerificationService.Create(report, knowledge) : null);
        KnowledgeList.ItemsSource = knowledge;
    }

    private void UseCorrection_Click(object sender, RoutedEventArgs e)
    {
        // A hidden correction panel has a null DataContext, so the click then does nothing.
        if (CorrectionPanel.DataContext is CommandCorrection correction)
            EditorTextBox.Text = correction.Corrected;
    }

    private async void SafeVariant_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EditorTextBox.Text))
            return;

        ActionsPanel.IsEnabled = false;
        try
        {
            // The text is analysed again, in Analysis mode only, when nothing has been analysed
            // yet or the editor changed since. Afterwards RunAndShowAsync has set both fields,
            // which is why the null-forgiving operators below hold.
            if (_insight is null || _insightCode != EditorTextBox.Text)
                await RunAndShowAsync("Analysis");

            var draft = _drafts.Generate(_insightCode!, _insight!);
            // The dialog is modal, so the actions panel stays disabled until it closes.
            new SafeScriptWindow(draft) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            Warn("Nie udało się przygotować bezpieczniejszego wariantu", ex);
        }
        finally
        {
            ActionsPanel.IsEnabled = true;
        }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        try
        {
            var check = await _updates.CheckAsync();
            // When no update is available, the method returns early, and the finally block still
            // restores the button and hides the progress bar.
            if (!check.IsUpdateAvailable)
            {
                MessageBox.Show($"Masz najnowszą wersję ({check.CurrentVersion}).", "PS Master Soft", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var question = $"Dostępna jest wersja {check.Manifest.Version} (masz {check.CurrentVersion}).\n\n{check.Manifest.Notes}\n\nPobrać i zweryfikować instalator?";
            if (MessageBox.Show(question, "PS Master Soft", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            UpdateProgress.Value = 0;
            UpdateProgress.Visibility = Visibility.Visible;
            // A Progress created on the UI thread posts each reported value back to that thread,
            // so the bar can be updated directly.
            var downloaded = await _updates.DownloadAndVerifyAsync(check.Manifest, new Progress<double>(value => UpdateProgress.Value = value));
            MessageBox.Show("Zweryfikowany instalator zapisano w:\n" + downloaded.FilePath, "PS Master Soft", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Warn("Nie udało się sprawdzić aktualizacji", ex);
        }
        finally
        {
            // This runs on every path: an early return, a declined question, a finished download
            // or an exception.
            UpdateButton.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A panel shows its content through bindings and is hidden while there is none.
    /// </summary>
    private static void Show(FrameworkElement panel, object? content)
    {
        panel.DataContext = content;
        panel.Visibility = content is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void Warn(string context, Exception exception)
    {
        // The log gets the whole exception, including its stack trace, while the user sees only
        // the message.
        AppDiagnostics.Write($"UI {context}: {exception}");
        MessageBox.Show(context + ":\n" + exception.Message, "PS Master Soft", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
