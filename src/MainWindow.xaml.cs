/*
 * Runs a four-page window (tweaks, apps, uninstall, debloat) in which every page shares one item
 * list, search box, category filter and review queue. ShowPage swaps header text and button
 * visibility and calls Fill, which rebinds a filtered view and moves PropertyChanged subscriptions
 * to the new items, so UpdateCount keeps counts, the queue and button states current. The action,
 * secondary and extra buttons dispatch on the current page key to apply tweaks, launch an install
 * script, uninstall programs or remove packages. Long work runs between SetBusy(true) and
 * SetBusy(false), which disables the controls and sets _busy, and other handlers return early
 * while it is set. An update check runs once after the first render and again on request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TweakDeck.Data;
using TweakDeck.Models;
using TweakDeck.Services;

namespace TweakDeck;

public partial class MainWindow : Window
{
    /// <summary>
    /// Built once in the constructor and reused every time the tweaks page is shown, so toggles
    /// survive page switches.
    /// </summary>
    private readonly List<TweakItem> _tweaks;
    private readonly List<AppItem> _apps;
    /// <summary>
    /// Items of the current page; Fill replaces this list and moves the PropertyChanged
    /// subscriptions with it.
    /// </summary>
    private List<SelectableItem> _shown = [];
    private ListCollectionView? _view;
    /// <summary>
    /// One of "tweaks", "apps", "uninstall" or "debloat"; MatchesSearch, UpdateCount and the button
    /// handlers branch on it.
    /// </summary>
    private string _page = "tweaks";
    /// <summary>
    /// Written only by SetBusy; handlers read it to refuse new work while an operation is running.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// One-shot guards for the entrance animation and the automatic update check.
    /// </summary>
    private bool _playedEntrance, _checkedOnStartup;

    public MainWindow()
    {
        InitializeComponent();
        // A tweak is kept only if the running build is at least its MinimumWindowsBuild, e.g. a
        // tweak needing 22000 is dropped on build 19045.
        _tweaks = Tweaks.All
            .Where(t => Environment.OSVersion.Version.Build >= t.MinimumWindowsBuild)
            .Select(t => new TweakItem(t)).ToList();
        _apps = AppCatalog.All.Select(a => new AppItem(a)).ToList();
        // "All" sits at index 0, which MatchesSearch treats as no category filter; the remaining
        // entries are the distinct tweak badges.
        CategoryFilters.ItemsSource = new[] { "All" }.Concat(_tweaks.Select(t => t.Badge).Distinct());
        CategoryFilters.SelectedIndex = 0;
        // Must run after both lists exist, because Fill binds the tweaks page to _tweaks.
        ShowPage("tweaks");
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Skipped when Windows client-area animations are turned off; the flag keeps a later
        // Loaded event from replaying it.
        if (_playedEntrance || !SystemParameters.ClientAreaAnimation) return;
        _playedEntrance = true;
        var offset = new TranslateTransform();
        PageHeader.RenderTransform = offset;
        // Slides the header up 6 units over 200 ms; FillBehavior.Stop hands the property back to
        // its base value of 0 afterwards.
        offset.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(200))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
    }

    private async void Window_ContentRendered(object? sender, EventArgs e)
    {
        if (_checkedOnStartup) return;
        _checkedOnStartup = true;
        // Automatic checks stay silent unless a download actually starts.
        await CheckUpdatesAsync(manual: false);
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await CheckUpdatesAsync(manual: true);

    private async Task CheckUpdatesAsync(bool manual)
    {
        // The disabled button doubles as a guard against overlapping checks, and no check starts
        // while other work is busy.
        if (!UpdateButton.IsEnabled || _busy) return;
        UpdateButton.IsEnabled = false;
        var downloading = false;
        try
        {
            if (manual) StatusText.Text = "Checking for updates…";
            var release = await Updates.CheckAsync();
            // Re-checked after the await, since a cleanup may have started or the window closed
            // while the check was waiting.
            if (_busy || !IsLoaded) return;
            if (release is null)
            {
                if (manual) StatusText.Text = "TweakDeck is up to date.";
                return;
            }

            var installed = Updates.IsInstalled();
            var prompt = installed
                ? $"Install TweakDeck {release.Name}? TweakDeck will close and discard pending selections to run Setup."
                : $"Download TweakDeck {release.Name} as a portable ZIP?";
            if (MessageBox.Show(this, prompt, "TweakDeck update",
                    MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                if (manual) StatusText.Text = $"TweakDeck {release.Name} is available.";
                return;
            }

            // From here on, errors are shown even for automatic checks, and the finally block
            // knows this method owns the busy state.
            downloading = true;
            SetBusy(true);
            StatusText.Text = "Downloading and verifying the update…";
            await Updates.OpenDownloadAsync(release, installed);
            // An installed copy closes so Setup can run; any pending selections are lost, as the
            // prompt warns.
            if (installed) Close();
            else StatusText.Text = "Portable ZIP downloaded. Extract it to use the new version.";
        }
        catch (Exception ex)
        {
            // Failures of an automatic check before any download are ignored.
            if ((manual || downloading) && IsLoaded)
            {
                StatusText.Text = downloading ? "Could not open the verified update." : "Could not check for updates.";
                StatusText.ToolTip = ex.Message;
            }
        }
        finally
        {
            UpdateButton.IsEnabled = true;
            // Only clears busy that this method set, so it cannot unlock the UI while a cleanup
            // that started mid-check is still running.
            if (downloading) SetBusy(false);
        }
    }

    private async void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Each navigation button carries its page key in Tag.
        var page = (string)((Button)sender).Tag;
        if (_page == page || _busy) return;
        ShowPage(page);
        // Cleanup pages start empty and then load their lists asynchronously.
        if (page is "uninstall" or "debloat") await RefreshCleanupListAsync();
    }

    private void ShowPage(string page)
    {
        _page = page;
        // If the box had text, clearing it raises Search_Changed, which refreshes the old view
        // before Fill replaces it.
        SearchBox.Clear();
        ResultsScroll.ScrollToTop();
        // Gives the button matching the page the NavActive style and every other button the normal
        // style.
        foreach (var (button, key) in new[]
        {
            (NavTweaks, "tweaks"), (NavApps, "apps"), (NavUninstall, "uninstall"), (NavDebloat, "debloat")
        })
            button.Style = (Style)FindResource(key == page ? "NavActive" : "NavButton");

        var tweaks = page == "tweaks";
        SourcePanel.Visibility = page == "apps" ? Visibility.Visible : Visibility.Collapsed;
        CategoryFilters.Visibility = tweaks ? Visibility.Visible : Visibility.Collapsed;
        ExtraButton.Visibility = tweaks ? Visibility.Visible : Visibility.Collapsed;
        SecondaryButton.Visibility = page is "tweaks" or "uninstall" or "debloat"
            ? Visibility.Visible : Visibility.Collapsed;
        SecondaryButton.Content = tweaks ? "Undo tweaks" : "Refresh list";
        SelectVisibleButton.Visibility = tweaks ? Visibility.Collapsed : Visibility.Visible;
        ClearVisibleButton.Visibility = SelectVisibleButton.Visibility;
        RestartNote.Visibility = ExtraButton.Visibility;
        ClearButton.Content = tweaks ? "Discard edits" : "Clear queue";
        StatusText.Text = "";
        StatusText.ToolTip = null;

        switch (page)
        {
            case "tweaks":
                SetPage("Windows tweaks", "Change Windows settings for File Explorer, the taskbar, and more.",
                    "Pending changes", "Apply tweaks"); Fill(_tweaks); break;
            case "apps":
                SetPage("Install apps", "Pick apps to install in one batch.",
                    "Install queue", "Install selected"); Fill(_apps); break;
            case "uninstall":
                SetPage("Uninstall apps", "Run the uninstallers for programs on this PC.",
                    "Uninstall queue", "Uninstall selected"); Fill([]); break;
            case "debloat":
                SetPage("Windows apps", "Remove built-in Windows apps for all users on this PC.",
                    "Removal queue", "Remove selected"); Fill([]); break;
        }
    }

    private void SetPage(string title, string subtitle, string reviewTitle, string actionText)
    {
        PageTitle.Text = title;
        PageSubtitle.Text = subtitle;
        ReviewTitle.Text = reviewTitle;
        ActionButton.Content = actionText;
    }

    private void Fill(IEnumerable<SelectableItem> items)
    {
        // Detaching from the previous items keeps hidden-page items from calling UpdateCount and
        // prevents double subscriptions when a page is shown again.
        foreach (var item in _shown) item.PropertyChanged -= Item_Changed;
        _shown = [.. items];
        foreach (var item in _shown) item.PropertyChanged += Item_Changed;
        // A fresh view per fill; its Filter runs MatchesSearch for every item on each Refresh.
        _view = new ListCollectionView(_shown) { Filter = MatchesSearch };
        ItemList.ItemsSource = _view;
        UpdateCount();
    }

    private bool MatchesSearch(object value)
    {
        var item = (SelectableItem)value;
        // The category filter applies only on the tweaks page, and index 0 ("All") skips it.
        if (_page == "tweaks" && CategoryFilters.SelectedIndex > 0
                              && !Equals(item.Badge, CategoryFilters.SelectedItem)) return false;
        // Every space-separated word must appear in the title, description or badge, ignoring
        // case; an empty search yields no words, so All returns true. For example, "task bar"
        // matches a title "Taskbar".
        return SearchBox.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(word => item.Title.Contains(word, StringComparison.OrdinalIgnoreCase)
                         || item.Description.Contains(word, StringComparison.OrdinalIgnoreCase)
                         || item.Badge.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => RefreshFilter();

    private void Category_Changed(object sender, SelectionChangedEventArgs e) => RefreshFilter();

    private void RefreshFilter()
    {
        // Null before the first Fill; setting SelectedIndex in the constructor raises
        // Category_Changed before any view exists.
        if (_view is null) return;
        _view.Refresh();
        ResultsScroll.ScrollToTop();
        UpdateCount();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Requires exactly Ctrl, so Ctrl+Shift+F falls through.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && SearchBox.IsKeyboardFocusWithin)
        {
            SearchBox.Clear();
            e.Handled = true;
        }
    }

    private void Item_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only selection and IsCurrentOn changes affect the counts; other property changes are
        // ignored.
        if (e.PropertyName is nameof(SelectableItem.IsSelected) or nameof(TweakItem.IsCurrentOn))
            UpdateCount();
    }

    private void UpdateCount()
    {
        var visible = _view?.Count ?? 0;
        var tweaks = _page == "tweaks";
        // The queue covers the whole list, not just the filtered rows; tweaks queue by IsPending
        // and the other pages by IsSelected.
        var queued = _shown.Where(item => tweaks ? item.IsPending : item.IsSelected).ToArray();
        // Counted only on non-tweak pages, where the select-visible and clear-visible buttons are
        // shown; it assumes Fill has already created _view.
        var visibleSelected = tweaks ? 0 : _view!.OfType<SelectableItem>().Count(item => item.IsSelected);
        // Shows, for example, "12 of 40 items" while a filter hides 28 items, and just "40 items"
        // otherwise.
        CountText.Text = visible == _shown.Count ? $"{visible} items" : $"{visible} of {_shown.Count} items";
        QueueText.Text = tweaks ? $"{queued.Length} pending" : $"{queued.Length} selected";
        // A fresh array snapshot is bound on every call, so the review list always reflects the
        // current selection.
        ReviewItems.ItemsSource = queued;
        QueueEmpty.Visibility = queued.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        QueueEmpty.Text = tweaks ? "Toggle a setting to add it here."
            : "Select an app to add it here.";
        EmptyText.Visibility = visible == 0 ? Visibility.Visible : Visibility.Collapsed;
        // While busy the empty-list text reads "Working…"; otherwise it tells a genuinely empty
        // list apart from a filter with no matches.
        EmptyText.Text = _busy ? "Working…"
            : _shown.Count == 0 ? "No items to show."
            : "No matches. Try another search or filter.";
        ActionButton.IsEnabled = !_busy && queued.Length > 0;
        ClearButton.IsEnabled = !_busy && queued.Length > 0;
        ClearVisibleButton.IsEnabled = !_busy && visibleSelected > 0;
        // Enabled while at least one visible row is still unselected.
        SelectVisibleButton.IsEnabled = !_busy && visible > visibleSelected;
    }

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        StatusText.ToolTip = null;
        try
        {
            switch (_page)
            {
                case "tweaks": await ApplyTweaks(); break;
                case "apps": InstallApps(); break;
                case "uninstall": await UninstallSelected(); break;
                case "debloat": await RemoveSelectedBloat(); break;
            }
        }
        catch (Exception ex) { SetBusy(false); StatusText.Text = "Something went wrong: " + ex.Message; }
    }

    private async void Secondary_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Undo runs synchronously; on cleanup pages this button reloads the list instead.
        try { if (_page == "tweaks") UndoTweaks(); else await RefreshCleanupListAsync(); }
        catch (Exception ex) { StatusText.Text = "Could not finish: " + ex.Message; }
    }

    private async void Extra_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy) await RestartExplorerAsync();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Walks the filtered view, so only rows matching the search change.
        foreach (SelectableItem item in _view!) item.IsSelected = true;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        foreach (SelectableItem item in _view!) item.IsSelected = false;
    }

    private void ClearQueue_Click(object sender, RoutedEventArgs e)
    {
        // Walks every item on the page, including rows hidden by the filter.
        foreach (var item in _shown) RemoveFromQueue(item);
    }

    private void RemoveQueued_Click(object sender, RoutedEventArgs e)
    {
        // Each row in the review list binds its remove button to the queued item.
        if (((Button)sender).DataContext is SelectableItem item) RemoveFromQueue(item);
    }

    /// <summary>
    /// A tweak whose IsCurrentOn is true stays selected, so its toggle returns to the current
    /// state; every other item is simply deselected.
    /// </summary>
    private static void RemoveFromQueue(SelectableItem item) =>
        item.IsSelected = item is TweakItem { IsCurrentOn: true };

    // ---- Tweaks ---------------------------------------------------------

    private async Task ApplyTweaks()
    {
        var pending = _tweaks.Where(item => item.IsPending).ToArray();
        if (pending.Length == 0) return;

        var (applied, failed) = TweakEngine.Apply(pending);
        // For example, 3 applied and 1 failed gives "3 changes applied. 1 failed."
        var result = applied == 1 ? "1 change applied." : $"{applied} changes applied.";
        if (failed > 0) result += $" {failed} failed.";

        // Explorer is restarted only when something changed, and the apply result is kept as a
        // prefix on the status text.
        if (applied > 0)
        {
            await RestartExplorerAsync(result);
        }
        else
        {
            StatusText.Text = failed > 0 ? result : "Windows already matches these settings.";
        }
    }

    private async Task RestartExplorerAsync(string result = "")
    {
        var prefix = string.IsNullOrEmpty(result) ? "" : result + " ";
        SetBusy(true);
        StatusText.ToolTip = null;
        StatusText.Text = prefix + "Restarting Explorer…";
        try
        {
            // Run on a worker thread so the window stays responsive during the restart.
            await Task.Run(Win.RestartExplorer);
            StatusText.Text = prefix + "Explorer restarted.";
        }
        catch (Exception ex)
        {
            StatusText.Text = prefix + "Explorer restart failed. Try Restart Explorer again.";
            StatusText.ToolTip = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void UndoTweaks()
    {
        var (restored, failed) = TweakEngine.UndoAll(_tweaks);
        // Failures take precedence in the message; "Nothing to undo." appears only when nothing
        // was restored and nothing failed.
        StatusText.Text = failed > 0
            ? $"Restored {restored} setting(s). {failed} could not be restored and can be retried."
            : restored == 0
            ? "Nothing to undo."
            : $"Restored {restored} setting(s). Click Restart Explorer to see them.";
    }

    // ---- Install apps ---------------------------------------------------

    private void InstallApps()
    {
        var chosen = _apps.Where(a => a.IsSelected).Select(a => a.Def).ToList();
        if (chosen.Count == 0) { StatusText.Text = "Tick at least one app first."; return; }

        // An unchecked or indeterminate radio button counts as not using Chocolatey.
        var useChoco = RadioChoco.IsChecked == true;
        // The script produced by WriteScript is passed straight to Open, so install progress runs
        // outside this window.
        Installer.Open(Installer.WriteScript(chosen, useChoco));
        StatusText.Text = "The install window is open. Follow its prompts.";
    }

    // ---- Uninstall and debloat ------------------------------------------

    private async Task UninstallSelected()
    {
        // OfType keeps only program rows, which is the item type this page's list is built from.
        var chosen = _shown.OfType<ProgramItem>().Where(item => item.IsSelected).ToList();
        if (chosen.Count == 0) { StatusText.Text = "Tick at least one program first."; return; }
        if (MessageBox.Show(this, $"Uninstall {chosen.Count} program(s)? Each one opens its own uninstaller.",
                "TweakDeck", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        // RunCleanupAsync handles busy state, per-item progress and the list refresh afterwards.
        await RunCleanupAsync(chosen, "Uninstalling", item => Uninstaller.Run(item.Program));
    }

    private async Task RemoveSelectedBloat()
    {
        var chosen = _shown.OfType<PackageItem>().Where(item => item.IsSelected).ToList();
        if (chosen.Count == 0) { StatusText.Text = "Tick at least one app first."; return; }
        if (MessageBox.Show(this, $"Remove {chosen.Count} Windows app(s) for all users on this PC?",
                "TweakDeck", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        await RunCleanupAsync(chosen, "Removing", item => Debloat.Remove(item.Package));
    }

    private async Task RefreshCleanupListAsync()
    {
        SetBusy(true);
        StatusText.ToolTip = null;
        StatusText.Text = "Checking installed apps…";
        try
        {
            await LoadCleanupItemsAsync();
            StatusText.Text = "";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not read installed apps.";
            StatusText.ToolTip = ex.Message;
        }
        finally { SetBusy(false); }
    }

    private async Task LoadCleanupItemsAsync()
    {
        // The list is built on a worker thread; Fill runs back on the UI thread after the await.
        List<SelectableItem> items = _page == "uninstall"
            ? await Task.Run(() => Uninstaller.ListInstalled().Select(app => (SelectableItem)new ProgramItem(app)).ToList())
            : await Task.Run(() => Debloat.FindInstalled().Select(app => (SelectableItem)new PackageItem(app.Package, app.Name)).ToList());
        Fill(items);
    }

    private async Task RunCleanupAsync<T>(IReadOnlyList<T> items, string activity, Action<T> run)
        where T : SelectableItem
    {
        var failures = new List<string>();
        var completed = 0;
        SetBusy(true);
        try
        {
            foreach (var item in items)
            {
                // The position counts finished items, e.g. 2 completed and 1 failed out of 6 shows
                // "(4 of 6)".
                StatusText.Text = $"{activity} {item.Title} ({completed + failures.Count + 1} of {items.Count})…";
                // An item is deselected only on success, and deselecting raises Item_Changed,
                // which updates the queue count.
                try { await Task.Run(() => run(item)); item.IsSelected = false; completed++; }
                catch (Exception ex) { failures.Add($"{item.Title}: {ex.Message}"); }
            }

            var summary = $"{completed} completed · {failures.Count} failed";
            if (failures.Count > 0) summary += ". Hover here for details.";
            StatusText.Text = summary;

            // Reloading drops removed entries; a reload failure is appended to both the status
            // text and the tooltip.
            try { await LoadCleanupItemsAsync(); }
            catch (Exception ex)
            {
                StatusText.Text = summary + " Could not refresh the list.";
                failures.Add(ex.Message);
            }
            // The tooltip lists one failure per line, or is cleared when there were none.
            StatusText.ToolTip = failures.Count > 0 ? string.Join(Environment.NewLine, failures) : null;
        }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        Sidebar.IsEnabled = !busy;
        ItemList.IsEnabled = !busy;
        ReviewItems.IsEnabled = !busy;
        SearchBox.IsEnabled = !busy;
        CategoryFilters.IsEnabled = !busy;
        SourcePanel.IsEnabled = !busy;
        SecondaryButton.IsEnabled = !busy;
        ExtraButton.IsEnabled = !busy;
        UpdateCount();          // Re-enables Apply/Clear when the worker finishes.
        // A null cursor returns the window to its default pointer.
        Cursor = busy ? Cursors.Wait : null;
    }
}
