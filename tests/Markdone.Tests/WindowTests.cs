/*
 * Drives MainWindowViewModel headlessly, mostly without a window. The cases cover the command
 * palette, stepping between and closing tabs, and switching among the checklist, reading, logs and
 * settings pages. They also cover settings validation and saving, running without an updater, and
 * the font size and zoom limits. Each case starts from the Open helper, which gives it a fresh
 * settings folder and freshly written files. The settings case sets the log level back afterwards
 * because AppLog is static.
 */
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using VelroRo.AutoUpdate.Avalonia;
using VelroRo.Markdone.App.Services;
using VelroRo.Markdone.App.ViewModels;
using VelroRo.Markdone.App.Views;

namespace VelroRo.Markdone.Tests;

public class WindowTests
{
    private static MainWindowViewModel Open(out string folder, params string[] names)
    {
        folder = TestFiles.Folder();
        // Reading mode is off, so documents open on the checklist page. Each file gets a heading
        // from its name, one open task and one done task, and the last file opened is the active
        // one.
        var vm = new MainWindowViewModel(new SettingsStore(folder)) { ReadingMode = false };
        foreach (var name in names)
            vm.Open(TestFiles.Write(folder, name, $"# {Path.GetFileNameWithoutExtension(name)}\n\n- [ ] Water the plants\n- [x] Uncheck me\n"));
        return vm;
    }

    [AvaloniaFact]
    public void ThePaletteFiltersTasksDocumentsAndCommandsAndRunsTheChosenRow()
    {
        var vm = Open(out var folder, "plan.md");
        vm.Palette.Open();
        Assert.True(vm.Palette.IsOpen);
        // With one document, its two tasks come first, then the Open document row, then app
        // commands; no row about updates appears here.
        Assert.Equal(["Checklist", "Checklist", "Open", "App"], vm.Palette.Items.Take(4).Select(i => i.Group));
        Assert.DoesNotContain(vm.Palette.Items, i => i.Title.Contains("updates"));

        vm.Palette.Query = "water";
        Assert.Equal("Water the plants", vm.Palette.SelectedItem?.Title);
        // Running a task row toggles that task in the file and closes the palette.
        vm.Palette.RunSelected();
        Assert.False(vm.Palette.IsOpen);
        Assert.Contains("- [x] Water the plants", File.ReadAllText(Path.Combine(folder, "plan.md")));

        // A title match beats a hint match, and a subsequence still finds its row.
        vm.Palette.Open();
        vm.Palette.Query = "plan";
        Assert.Equal("plan.md", vm.Palette.SelectedItem?.Title);
        // "uchk" finds Uncheck me only as a subsequence, with u, c, h and k in order.
        vm.Palette.Query = "uchk";
        Assert.Equal("Uncheck me", vm.Palette.SelectedItem?.Title);
        // MoveSelection clamps at the ends rather than wrapping.
        vm.Palette.MoveSelection(99);
        Assert.Equal(vm.Palette.Items[^1], vm.Palette.SelectedItem);
        vm.Palette.MoveSelection(-99);
        Assert.Equal("Uncheck me", vm.Palette.SelectedItem?.Title);

        vm.Palette.Query = "zzzz";
        Assert.Empty(vm.Palette.Items);
        // With nothing listed, running does nothing and the palette stays open.
        vm.Palette.RunSelected();
        Assert.True(vm.Palette.IsOpen);
    }

    [AvaloniaFact]
    public void TabsStepAroundAndCloseToTheirNeighbour()
    {
        var vm = Open(out _, "a.md", "b.md", "c.md");
        Assert.Equal("c", vm.ActiveDocument?.Title);

        // From the last tab, +1 wraps to the first, and -1 wraps back.
        vm.NextTabCommand.Execute("1");
        Assert.Equal("a", vm.ActiveDocument?.Title);
        vm.NextTabCommand.Execute("-1");
        Assert.Equal("c", vm.ActiveDocument?.Title);
        vm.Tabs[1].FocusCommand.Execute(null);
        Assert.Equal("b", vm.ActiveDocument?.Title);
        Assert.Equal([false, true, false], vm.Tabs.Select(t => t.IsActive));

        // Closing the middle tab b makes its right neighbour c active.
        vm.CloseTabCommand.Execute(null);
        Assert.Equal(["a", "c"], vm.Tabs.Select(t => t.Title));
        Assert.Equal("c", vm.ActiveDocument?.Title);

        // With settings open, the first close only leaves settings.
        vm.OpenSettingsCommand.Execute(null);
        vm.CloseTabCommand.Execute(null);
        Assert.Equal(2, vm.Tabs.Count);
        Assert.False(vm.ShowSettings);

        // Closing a through its own button leaves c active, so the next command closes c and the
        // window falls back to the empty state.
        vm.Tabs[0].CloseCommand.Execute(null);
        vm.CloseTabCommand.Execute(null);
        Assert.Empty(vm.Tabs);
        Assert.True(vm.ShowEmptyState);
    }

    [AvaloniaFact]
    public void PagesSwitchBetweenChecklistReadingLogsAndSettings()
    {
        var vm = Open(out _);
        Assert.True(vm.ShowEmptyState);

        vm = Open(out _, "plan.md");
        Assert.True(vm.ShowChecklist);
        vm.ToggleReadingModeCommand.Execute(null);
        Assert.Equal((false, true), (vm.ShowChecklist, vm.ShowReading));

        vm.OpenSettingsCommand.Execute(null);
        Assert.Equal((true, false), (vm.ShowSettings, vm.ShowReading));
        // Logs replace settings. Toggling logs off returns to the reading page, not to settings.
        vm.ToggleLogsCommand.Execute(null);
        Assert.Equal((true, false), (vm.ShowLogs, vm.ShowSettings));
        Assert.Equal(AppLog.Files().Count, vm.Logs.Files.Count);
        vm.ToggleLogsCommand.Execute(null);
        Assert.True(vm.ShowReading);
    }

    [AvaloniaFact]
    public void SettingsAreCheckedAndSavedAtOnce()
    {
        var vm = Open(out var folder);
        var settings = vm.Preferences;
        var restarts = 0;
        settings.RestartMcp = () => restarts++;

        // A port below 1024 only sets the error. A valid port restarts the MCP server once, and
        // disabling it restarts it again.
        settings.Port = "80";
        Assert.Equal("Enter a whole number from 1024 to 65535.", settings.PortError);
        settings.Port = "6123";
        Assert.Equal(("", 1), (settings.PortError, restarts));
        Assert.Contains("http://127.0.0.1:6123/mcp", settings.McpCommand);
        settings.McpEnabled = false;
        Assert.Equal(2, restarts);

        settings.RetentionDays = "-1";
        Assert.Equal("Enter a whole number of days, zero or greater.", settings.RetentionError);
        settings.RetentionDays = "7";
        Assert.Equal(7, vm.Documents.RetentionDays);

        settings.FontSize = 40;
        settings.FontSize = 18;
        // The read-back shows that a ReadingZoom of 3 is not stored (1.0 is) and that Nightly and
        // Loud are not taken, so Testing and Warning are saved.
        settings.ReadingZoom = 3;
        settings.ThemeMode = "Dark";
        settings.UpdateChannel = "Nightly";
        settings.UpdateChannel = "Testing";
        settings.LogLevel = "Loud";
        settings.LogLevel = "Warning";

        var saved = new SettingsStore(folder).Load();
        Assert.Equal((6123, false, 7, 18, 1.0), (saved.McpPort, saved.McpEnabled, saved.InboxRetentionDays, saved.FontSize, saved.ReadingZoom));
        Assert.Equal(("Dark", "Testing", "Warning"), (saved.Theme, saved.UpdateChannel, saved.LogLevel));
        Assert.Equal(["Stable", "Testing"], settings.Channels);
        // The log level is global to the process, so it is set back for other cases.
        AppLog.SetLevel("Information");
    }

    [AvaloniaFact]
    public async Task WithoutAnUpdateUrlTheUpdaterIsUnavailable()
    {
        var vm = Open(out _);
        await vm.Preferences.CheckUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("Updater is unavailable.", vm.Preferences.UpdateStatus);
    }

    [AvaloniaFact]
    public void WithoutAnUpdaterTheBannerStaysHiddenAndTheWindowGoesOn()
    {
        var vm = Open(out var folder);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // With no update URL, attaching the updater leaves the banner hidden and the window keeps
        // working.
        window.AttachUpdater();

        Assert.False(window.GetVisualDescendants().OfType<UpdateBanner>().Single().IsVisible);
        vm.Open(TestFiles.Write(folder, "later.md", "- [ ] a\n"));
        Assert.True(vm.ShowChecklist);
        window.Close();
    }

    [AvaloniaFact]
    public void FontSizeAndReadingZoomStayWithinTheirBounds()
    {
        var vm = Open(out _);
        // Thirty steps are more than enough to reach either limit.
        for (var i = 0; i < 30; i++) vm.ChangeFontSizeCommand.Execute("1");
        Assert.Equal(MainWindowViewModel.MaxFontSize, vm.FontSize);
        for (var i = 0; i < 30; i++) vm.ChangeFontSizeCommand.Execute("-1");
        Assert.Equal(MainWindowViewModel.MinFontSize, vm.FontSize);

        // Each step is 0.1, so two steps go 1 → 1.1 → 1.2. Stepping down stops at 0.5, and 0
        // resets the zoom to 1.
        vm.ZoomReading(1);
        vm.ZoomReading(1);
        Assert.Equal(1.2, vm.ReadingZoom);
        for (var i = 0; i < 30; i++) vm.ZoomReading(-1);
        Assert.Equal(0.5, vm.ReadingZoom);
        vm.ZoomReading(0);
        Assert.Equal(1, vm.ReadingZoom);
    }
}
