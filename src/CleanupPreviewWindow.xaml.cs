/*
 * Shows the leftover candidates of one installed app as a dialog the user confirms or cancels.
 * Each candidate's PropertyChanged is subscribed, so any change to IsSelected refreshes the
 * selected count, confirm text and confirm button. The bulk select buttons and other sources of
 * IsSelected changes reach the summary only this way. Protected candidates are never counted. The
 * caller reads DialogResult and then the candidates' selection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using SELVEZO.CleanUninstaller.Models;

namespace SELVEZO.CleanUninstaller;

public partial class CleanupPreviewWindow
{
    public ObservableCollection<LeftoverCandidate> Candidates { get; }

    public CleanupPreviewWindow(InstalledApp app, IEnumerable<LeftoverCandidate> candidates, string modeTitle = "Quét phần dư")
    {
        InitializeComponent();

        // Only the candidates present here are subscribed; the found and protected counts below
        // are computed once and not refreshed.
        Candidates = new ObservableCollection<LeftoverCandidate>(candidates);
        foreach (var candidate in Candidates)
        {
            candidate.PropertyChanged += Candidate_PropertyChanged;
        }

        DataContext = this;
        Title = "Xem trước phần dư – " + app.DisplayName;
        ModeText.Text = "Xem trước phần dư · " + modeTitle;
        TitleText.Text = app.DisplayName;
        FoundCount.Text = Candidates.Count.ToString();
        ProtectedCount.Text = Candidates.Count(c => c.IsProtected).ToString();

        UpdateSummary();

        // Detach PropertyChanged handlers when the window closes so the
        // candidates don't keep the closed window alive.
        Closed += (_, _) =>
        {
            foreach (var candidate in Candidates)
            {
                candidate.PropertyChanged -= Candidate_PropertyChanged;
            }
        };
    }

    private void Candidate_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LeftoverCandidate.IsSelected))
        {
            UpdateSummary();
        }
    }

    private void UpdateSummary()
    {
        // Example: with 5 candidates, 3 selected and 1 of those protected, selected is 2, so the
        // button reads as deleting 2 items and is enabled.
        var selected = Candidates.Count(c => c.IsSelected && !c.IsProtected);
        SelectedCount.Text = selected.ToString();

        ConfirmText.Text = selected == 0
            ? "Chưa chọn mục nào"
            : $"Xóa {selected} mục đã chọn";

        // With nothing countable selected the button is disabled, so Confirm cannot return true
        // for an empty selection.
        ConfirmButton.IsEnabled = selected > 0;
    }

    private void SelectHigh_Click(object sender, RoutedEventArgs e)
    {
        foreach (var candidate in Candidates)
        {
            // This replaces the selection rather than adding to it: High candidates become
            // selected and every other one is deselected.
            candidate.IsSelected = candidate.Confidence == MatchConfidence.High;
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var candidate in Candidates)
        {
            // Protected candidates are selected too, but UpdateSummary leaves them out of the
            // count.
            candidate.IsSelected = true;
        }
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (var candidate in Candidates)
        {
            candidate.IsSelected = false;
        }
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window shown with ShowDialog and returns this value to the
        // caller.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
