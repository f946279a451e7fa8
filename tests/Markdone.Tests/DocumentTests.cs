/*
 * Drives checklist documents through the app's view model, document store and single-instance
 * guard, and mostly checks results by rereading the file on disk. OpenPlan writes a file into a
 * test folder and opens it through a MainWindowViewModel whose settings live in that same folder.
 * The store tests build a DocumentStore with a ManualClock and FakeWatchers instead, so a reload
 * happens only when a test touches a path and advances the clock, or when a tick finds the file
 * changed. The single-instance tests run the later launch on its own thread through OnOwnThread,
 * and they restore the static timeout they shorten.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using VelroRo.Markdone.App.Services;
using VelroRo.Markdone.App.ViewModels;

namespace VelroRo.Markdone.Tests;

public class DocumentTests
{
    /// <summary>
    /// Two of the three bullets carry a box and one of those is ticked. The plain bullet still
    /// counts, so a fresh open reads 1 done of 3.
    /// </summary>
    private const string Plan = "# Plan\n\n- [ ] One\n- [x] Two\n- Plain\n";

    /// <summary>
    /// Returns the folder and path along with the view model, so a test can reread the file after
    /// each tick.
    /// </summary>
    private static (MainWindowViewModel Vm, string Folder, string Path) OpenPlan(string text = Plan)
    {
        var folder = TestFiles.Folder();
        var path = TestFiles.Write(folder, "plan.md", text);
        var vm = new MainWindowViewModel(new SettingsStore(folder));
        vm.Open(path);
        return (vm, folder, path);
    }

    [AvaloniaFact]
    public void TickingWritesTheBoxInTheFileAndProgressFollows()
    {
        var (vm, _, path) = OpenPlan();
        Assert.Equal((1, 3), (vm.DoneCount, vm.TotalCount));

        // No save is called. Setting IsChecked alone must change the file, because the next
        // assertion reads it straight from disk.
        vm.Checklist!.Items[0].IsChecked = true;

        Assert.Equal("# Plan\n\n- [x] One\n- [x] Two\n- Plain\n", File.ReadAllText(path));
        Assert.Equal((2, 3), (vm.DoneCount, vm.TotalCount));
        // The tab shows the same counts as done/total text.
        Assert.Equal("2/3", vm.Tabs.Single().Progress);

        vm.Checklist!.Items[1].IsChecked = false;
        Assert.Equal("# Plan\n\n- [x] One\n- [ ] Two\n- Plain\n", File.ReadAllText(path));
    }

    [AvaloniaFact]
    public void TickingAPlainBulletInsertsABoxAndLaterOffsetsFollow()
    {
        // Turning "- Plain" into "- [x] Plain" adds four characters before the Task line. The
        // later tick at Items[1] therefore only lands on Task if its position moved with that
        // insert.
        var (vm, _, path) = OpenPlan("- Plain\n- [ ] Task\n");
        var window = new Window { Content = vm.Checklist };
        window.Show();

        // The checklist page draws a box for the plain bullet too, and a click on it ticks it.
        var boxes = window.GetVisualDescendants().OfType<CheckBox>().ToList();
        // Both bullets, plain or not, show a visible check box, and no bullet glyph is drawn in
        // its place.
        Assert.Equal([true, true], boxes.Select(b => b.IsVisible));
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "•" && t.IsVisible);
        // The click is aimed at the box's centre, translated into window coordinates, because the
        // headless MouseDown and MouseUp take points on the window.
        var centre = boxes[0].TranslatePoint(new Point(boxes[0].Bounds.Width / 2, boxes[0].Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Assert.Equal("- [x] Plain\n- [ ] Task\n", File.ReadAllText(path));
        window.Close();

        vm.Checklist!.Items[1].IsChecked = true;

        Assert.Equal("- [x] Plain\n- [x] Task\n", File.ReadAllText(path));
        Assert.Equal((2, 2), (vm.DoneCount, vm.TotalCount));
    }

    [AvaloniaFact]
    public void UntickingAPlainBulletWritesNothing()
    {
        // The document is built from text alone, with no file behind it. Unticking a bullet that
        // has no box has nothing to remove, so the document is neither marked modified nor
        // changed.
        var document = ChecklistDocument.FromText("- Plain\n");
        document.SetChecked(document.Checklist.Items[0], false);
        Assert.False(document.IsModified);
        Assert.Equal("- Plain\n", document.Markdown);
    }

    [AvaloniaFact]
    public void AStaleTickLandsWhereItsLineNowStandsOrNowhere()
    {
        var folder = TestFiles.Folder();
        var path = TestFiles.Write(folder, "plan.md", Plan);
        // With a manual clock and fake watchers nothing reloads on its own. Here the reloads come
        // from TrySetChecked finding that the file differs.
        using var store = new DocumentStore(Path.Combine(folder, "inbox"), new ManualClock(), new FakeWatchers());
        var document = store.Open(path);
        var reloads = 0;
        document.Reloaded += (_, _) => reloads++;

        // Another program ticked Two and added a line: One still stands where it stood.
        var one = document.Checklist.Items[0];
        File.WriteAllText(path, "# Plan\n\n- [ ] One\n- [ ] Two\n- Plain\n- [ ] Added\n");
        // The text on disk no longer matches, so the call first reloads, giving one Reloaded
        // event. One is still on the third line, so the call ticks it there and reports Changed.
        Assert.Equal(TickStatus.Changed, document.TrySetChecked(one, true));
        Assert.Equal("# Plan\n\n- [x] One\n- [ ] Two\n- Plain\n- [ ] Added\n", File.ReadAllText(path));
        Assert.Equal(1, reloads);

        // The item held from before the reload belongs to a checklist that is gone.
        Assert.Equal(TickStatus.Refused, document.TrySetChecked(one, false));

        // A line put above moves One away from where it stood: the tick lands nowhere.
        var two = document.Checklist.Items[1];
        var moved = "# Plan\n\n- [ ] New\n- [x] One\n- [ ] Two\n";
        File.WriteAllText(path, moved);
        Assert.Equal(TickStatus.Missing, document.TrySetChecked(two, true));
        Assert.Equal(moved, File.ReadAllText(path));
        Assert.Equal(3, document.Checklist.Items.Count);
    }

    [AvaloniaFact]
    public void FileEventsSettleIntoOneReload()
    {
        var (path, clock, watchers) = (TestFiles.Write(TestFiles.Folder(), "plan.md", Plan), new ManualClock(), new FakeWatchers());
        using var store = new DocumentStore(Path.Combine(Path.GetDirectoryName(path)!, "inbox"), clock, watchers);
        var document = store.Open(path);
        var changes = new List<DocumentChangeKind>();
        store.Changed += (_, change) => changes.Add(change.Kind);

        File.WriteAllText(path, "- [x] Edited elsewhere\n");
        // Two file events 100 ms apart raise nothing within 200 ms. One further Debounce then
        // yields a single Reloaded change, not one change per event.
        watchers.Touch(path);
        clock.Advance(TimeSpan.FromMilliseconds(100));
        watchers.Touch(path);
        clock.Advance(TimeSpan.FromMilliseconds(100));
        Assert.Empty(changes);

        clock.Advance(DocumentStore.Debounce);
        Assert.Equal([DocumentChangeKind.Reloaded], changes);
        // The new text holds one ticked item, so progress is 1 of 1.
        Assert.Equal((1, 1), document.Progress);
    }

    [AvaloniaFact]
    public void AReloadThatCannotReadTriesAgainThenGivesUp()
    {
        var (path, clock, watchers) = (TestFiles.Write(TestFiles.Folder(), "plan.md", Plan), new ManualClock(), new FakeWatchers());
        using var store = new DocumentStore(Path.Combine(Path.GetDirectoryName(path)!, "inbox"), clock, watchers);
        var document = store.Open(path);

        // Gone for one attempt, back for the next.
        File.Delete(path);
        watchers.Touch(path);
        clock.Advance(DocumentStore.Debounce);
        // The failed read leaves exactly one retry waiting on the clock. The file is back before
        // that retry fires, so it succeeds.
        Assert.Equal(1, clock.Pending);
        File.WriteAllText(path, "- [x] Back\n");
        clock.Advance(DocumentStore.Debounce);
        Assert.Equal((1, 1), document.Progress);

        // Gone for good: three attempts, then nothing more is scheduled.
        File.Delete(path);
        watchers.Touch(path);
        // Before each of three advances one attempt is pending, and each read fails. After the
        // third failure nothing is scheduled, so a lasting failure stops after three reads.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            Assert.Equal(1, clock.Pending);
            clock.Advance(DocumentStore.Debounce);
        }
        Assert.Equal(0, clock.Pending);

        // A closed document schedules no reload.
        File.WriteAllText(path, Plan);
        // Once the document is closed, a later touch of its path queues nothing.
        store.Close(path);
        watchers.Touch(path);
        Assert.Equal(0, clock.Pending);
    }

    [AvaloniaFact]
    public void ReloadAndUncheckEverythingFollowTheFile()
    {
        var (vm, _, path) = OpenPlan();
        File.WriteAllText(path, "- [x] One\n- [x] Two\n- [ ] Three\n");

        // Reload picks up the outside edit, which has two of three items ticked.
        vm.ReloadCommand.Execute(null);
        Assert.Equal((2, 3), (vm.DoneCount, vm.TotalCount));

        // Reset unticks every box in the file itself, not only in the view, and reports this in
        // the status line.
        vm.ResetCommand.Execute(null);
        Assert.Equal("- [ ] One\n- [ ] Two\n- [ ] Three\n", File.ReadAllText(path));
        Assert.Equal(0, vm.DoneCount);
        Assert.Equal("All items unchecked", vm.Status);
    }

    [AvaloniaFact]
    public void OpenDocumentsAndThemeComeBackAfterARestart()
    {
        var folder = TestFiles.Folder();
        var first = TestFiles.Write(folder, "first.md", Plan);
        var second = TestFiles.Write(folder, "second.md", Plan);
        var vm = new MainWindowViewModel(new SettingsStore(folder));
        // The first view model starts a session, opens two files and cycles the theme once, and
        // Dispose ends it. A second view model over the same settings folder then gets back both
        // tabs in order, with the last opened one active and the theme Light.
        vm.StartSession();
        vm.Open(first);
        vm.Open(second);
        vm.CycleThemeCommand.Execute(null);
        vm.Dispose();

        var restarted = new MainWindowViewModel(new SettingsStore(folder));
        restarted.StartSession();

        Assert.Equal([first, second], restarted.Tabs.Select(t => t.Document.FilePath));
        Assert.Equal(second, restarted.ActiveDocument?.FilePath);
        Assert.Equal("Light", restarted.ThemeMode);
        restarted.Dispose();
    }

    [AvaloniaFact]
    public void ThemesCycleSystemLightDark()
    {
        // Next treats null as System and ignores case. Normalize turns any unknown name into
        // System.
        Assert.Equal("Light", ThemeModes.Next(null));
        Assert.Equal("Dark", ThemeModes.Next("light"));
        Assert.Equal("System", ThemeModes.Next("Dark"));
        Assert.Equal("System", ThemeModes.Normalize("Sepia"));
    }

    [AvaloniaFact]
    public void FileArgumentsKeepExistingFilesAndReportMissingOnes()
    {
        var folder = TestFiles.Folder();
        var path = TestFiles.Write(folder, "plan.md", Plan);
        var missing = Path.Combine(folder, "missing.md");
        var errors = new StringWriter();

        // Only existing files are kept, so the --headless option and the missing path are both
        // dropped. The missing path is named on the error writer.
        var files = SingleInstance.FileArguments(["--headless", path, missing], errors);

        Assert.Equal([path], files);
        Assert.Contains(missing, errors.ToString());
    }

    [AvaloniaFact]
    public async Task ASecondLaunchHandsItsFilesToTheFirst()
    {
        var key = SingleInstance.KeyFor(TestFiles.Folder());
        // The first launch, not marked as updated, takes the guard and registers a handler for
        // files that later launches send.
        using var first = SingleInstance.Start(key, false, []);
        Assert.NotNull(first);
        var received = new TaskCompletionSource<IReadOnlyList<string>>();
        first.OnRequest(files => received.TrySetResult(files));

        // The second launch, on its own thread, gets null, and its one file reaches the first
        // launch. The ten-second wait turns a lost hand-off into a failure rather than a hang.
        Assert.Null(OnOwnThread(() => SingleInstance.Start(key, false, ["/tmp/a.md"])));
        Assert.Equal(["/tmp/a.md"], await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [AvaloniaFact]
    public void ALaunchAfterAnUpdateWaitsForTheOldProcessAndTimesOut()
    {
        var key = SingleInstance.KeyFor(TestFiles.Folder());
        using var first = SingleInstance.Start(key, false, []);
        // UpdatedTimeout is static, so it is cut to 200 ms for this test and put back in finally
        // for the tests that follow.
        var wait = SingleInstance.UpdatedTimeout;
        SingleInstance.UpdatedTimeout = TimeSpan.FromMilliseconds(200);
        try
        {
            // A launch marked as updated waits for the first one to go. The first still holds the
            // guard, so the launch times out with the message checked below.
            var error = Assert.Throws<TimeoutException>(() => OnOwnThread(() => SingleInstance.Start(key, true, [])));
            Assert.Contains("previous version is still running", error.Message);
        }
        finally
        {
            SingleInstance.UpdatedTimeout = wait;
        }
    }

    /// <summary>A later launch, on a thread of its own: the guard belongs to the thread that took it.</summary>
    private static SingleInstance? OnOwnThread(Func<SingleInstance?> start)
    {
        SingleInstance? result = null;
        Exception? error = null;
        // An exception on the worker thread is kept and rethrown on the caller after Join, so
        // Assert.Throws sees it.
        var thread = new Thread(() =>
        {
            try { result = start(); }
            catch (Exception ex) { error = ex; }
        });
        thread.Start();
        thread.Join();
        return error is null ? result : throw error;
    }
}
