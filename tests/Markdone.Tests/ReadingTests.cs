/*
 * Tests the reading view's pipeline. ReadingRenderer turns Markdown into HTML whose task boxes
 * carry source offsets. The view model writes a ticked box back into the file only when the page's
 * version matches the document's. ReadingSanitizer then limits what that HTML may keep. Other
 * cases check front matter tables, link and image handling, and in-place theme and zoom changes to
 * a rendered page. They also check how UpdateService picks its channel and its feed URL. One
 * renderer instance is shared by every case, so each case relies on it giving the same output for
 * the same text.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using VelroRo.AutoUpdate;
using VelroRo.Markdone.App.Services;
using VelroRo.Markdone.App.ViewModels;

namespace VelroRo.Markdone.Tests;

public class ReadingTests
{
    private static readonly ReadingRenderer Renderer = new();

    [AvaloniaFact]
    public void ATaskBoxInThePageTicksItsItemInTheFile()
    {
        var folder = TestFiles.Folder();
        var path = TestFiles.Write(folder, "plan.md", "# Plan\n\n- [ ] One\n- [ ] Two\n");
        var vm = new MainWindowViewModel(new SettingsStore(folder));
        vm.Open(path);
        // The version is taken before any change; SetReadingTask compares the version it is given
        // with the document's current one, which is why the later call with "stale" is refused.
        var version = vm.ActiveDocument!.ReadingVersion;
        // Collects every data-offset from a page rendered from the same text, in document order.
        // An offset points at the character inside the brackets, so here the second box sits at 7
        // + 1 + 10 + 3 = 21.
        var offsets = Regex.Matches(Renderer.RenderBody(File.ReadAllText(path)), "data-offset=\"(\\d+)\"")
            .Select(m => int.Parse(m.Groups[1].Value)).ToList();

        // Ticking offsets[1] rewrites only that one bracket character and leaves the first task
        // open.
        Assert.True(vm.SetReadingTask(offsets[1], true, version));
        Assert.Equal("# Plan\n\n- [ ] One\n- [x] Two\n", File.ReadAllText(path));

        // A page rendered from an older version of the file is refused.
        Assert.False(vm.SetReadingTask(offsets[0], true, "stale"));
        Assert.Equal("# Plan\n\n- [ ] One\n- [x] Two\n", File.ReadAllText(path));
    }

    [AvaloniaFact]
    public void TaskBoxesCarryTheirOffsetsAndFootnoteTasksAreDisabled()
    {
        var html = Renderer.RenderBody("- [x] Done\n- [ ] Open[^1]\n\n[^1]: - [ ] In a note\n");

        // Offset 3 is the x in "- [x]"; the second line starts after the 11 characters of "- [x]
        // Done\n", so its box is at 11 + 3 = 14.
        Assert.Contains("<input type=\"checkbox\" data-offset=\"3\" aria-label=\"Toggle task\" checked=\"\">", html);
        Assert.Contains("data-offset=\"14\" aria-label=\"Toggle task\">", html);
        // The text from the footnotes section on must hold a disabled box, and the text before it
        // none, so only a task inside a footnote is locked.
        var footnotes = html[html.IndexOf("class=\"footnotes\"", StringComparison.Ordinal)..];
        Assert.Contains("disabled=\"\"", footnotes);
        Assert.DoesNotContain("disabled", html[..html.IndexOf("class=\"footnotes\"", StringComparison.Ordinal)]);
    }

    [AvaloniaFact]
    public void LinksAndImagesAreResolvedOrDropped()
    {
        var html = Renderer.RenderBody(
            "[next](next.md) [web](https://example.com/a) [bad](javascript:alert(1)) [top](#plan)\n\n" +
            "![local](img/a.png) ![remote](https://example.com/b.png) ![inline](data:image/png;base64,AAAA)\n");

        Assert.Contains("<a href=\"https://doc.markdone.example/next.md\" rel=\"noreferrer noopener\">next</a>", html);
        Assert.Contains("<a href=\"https://example.com/a\" rel=\"noreferrer noopener\">web</a>", html);
        // The javascript link keeps its text but loses its href.
        Assert.Contains("<a>bad</a>", html);
        Assert.Contains("<a href=\"#plan\" rel=\"noreferrer noopener\">top</a>", html);
        Assert.Contains("src=\"https://doc.markdone.example/img/a.png\"", html);
        // A remote image is not loaded; it becomes a link labelled with its alt text.
        Assert.Contains("<a href=\"https://example.com/b.png\" class=\"remote-image\">Remote image: remote</a>", html);
        // A data: image stays inline as it was written.
        Assert.Contains("src=\"data:image/png;base64,AAAA\"", html);
    }

    [AvaloniaFact]
    public void TheSanitizerKeepsOnlyItsAllowList()
    {
        var html = ReadingSanitizer.Sanitize(
            "<p onclick=\"x()\" class=\"c\">a<script>b()</script><iframe src=\"x\"></iframe></p>" +
            "<table><tr><td style=\"text-align: right;\" colspan=\"2\">r</td><td style=\"color:red\" rowspan=\"500\">s</td></tr></table>" +
            "<svg><a href=\"https://x\">v</a></svg><img src=\"javascript:x\" alt=\"i\">");

        // The expected output traced: onclick is stripped and class kept; script and iframe vanish
        // with their content; the parser adds tbody; text-align survives in style, while color:red
        // and the rowspan of 500 are dropped; svg goes with the link inside it; the img keeps alt
        // but loses its javascript src.
        Assert.Equal("<p class=\"c\">a</p><table><tbody><tr><td style=\"text-align: right;\" colspan=\"2\">r</td><td>s</td></tr></tbody></table><img alt=\"i\">", html);
        // The second argument tightens the check: mailto passes when it is false but not when it
        // is true.
        Assert.True(ReadingSanitizer.SafeUrl("mailto:a@b.c", false));
        Assert.False(ReadingSanitizer.SafeUrl("mailto:a@b.c", true));
        // x:y/z reads as an unknown scheme and fails, while in a/b:c the colon comes after a
        // slash, so it is not taken as a scheme and passes.
        Assert.False(ReadingSanitizer.SafeUrl("x:y/z", false));
        Assert.True(ReadingSanitizer.SafeUrl("a/b:c", false));
    }

    [AvaloniaFact]
    public void FrontMatterBecomesATableAndBrokenFrontMatterSaysSo()
    {
        // String values are HTML-escaped, a sequence is joined with ", " and a mapping is shown as
        // key: value.
        var html = Renderer.RenderBody("---\ntitle: \"A <b>\"\ntags: [x, y]\nowner: {name: n}\n---\n\n# Body\n");
        Assert.StartsWith("<div class=\"table-scroll metadata\"><table aria-label=\"Document metadata\"><tbody>" +
            "<tr><th scope=\"row\">title</th><td>A &lt;b&gt;</td></tr><tr><th scope=\"row\">tags</th><td>x, y</td></tr>" +
            "<tr><th scope=\"row\">owner</th><td>name: n</td></tr></tbody></table></div>", html);

        // YAML that cannot be parsed, here an unclosed bracket, puts a notice where the table
        // would be.
        Assert.StartsWith("<p class=\"metadata\">Document metadata could not be read.</p>", Renderer.RenderBody("---\ntitle: [unclosed\n---\n\ntext\n"));
    }

    [AvaloniaFact]
    public void PageAppearanceIsRewrittenInTheHtmlTag()
    {
        var page = Renderer.RenderPage("# A\n", "A", dark: false, zoom: 1, scroll: 0, pageId: "p1", version: "v1");
        Assert.Contains("<html lang=\"en\" data-theme=\"light\" style=\"--reading-zoom:1\">", page);
        Assert.Contains("data-page=\"p1\" data-version=\"v1\"", page);

        // Only the html tag is rewritten. Everything from <head> on matches the original page, so
        // the page id and the version survive.
        var updated = ReadingRenderer.UpdatePageAppearance(page, dark: true, zoom: 1.25);
        Assert.Contains("<html lang=\"en\" data-theme=\"dark\" style=\"--reading-zoom:1.25\">", updated);
        Assert.Equal(page[page.IndexOf("<head>", StringComparison.Ordinal)..], updated[updated.IndexOf("<head>", StringComparison.Ordinal)..]);
    }

    [AvaloniaFact]
    public void UpdatesFollowTheSavedChannelElseTheBuildsKind()
    {
        // A known saved channel name wins. With none saved, a plain version means Stable. An
        // unknown name falls back to the version, and the prerelease suffix in 1.1.0-nightly.4
        // gives Testing.
        Assert.Equal(UpdateChannel.Testing, UpdateService.ChannelFor("Testing", "1.0.0"));
        Assert.Equal(UpdateChannel.Stable, UpdateService.ChannelFor(null, "1.0.0"));
        Assert.Equal(UpdateChannel.Testing, UpdateService.ChannelFor("Nonsense", "1.1.0-nightly.4"));
    }

    [AvaloniaFact]
    public void TheUpdateUrlComesFromTheBuildsMetadataAndABlankOneIsNone()
    {
        static Assembly Built(string url)
        {
            // Builds a throwaway in-memory assembly carrying an AssemblyMetadataAttribute under
            // UpdateService.UrlKey; the Guid keeps each assembly's name distinct.
            var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("build" + Guid.NewGuid().ToString("N")), AssemblyBuilderAccess.Run);
            assembly.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(AssemblyMetadataAttribute).GetConstructor([typeof(string), typeof(string)])!, [UpdateService.UrlKey, url]));
            return assembly;
        }

        Assert.Equal("https://example.com/feed.json", UpdateService.UrlOf(Built("https://example.com/feed.json")));
        // A whitespace-only value counts as no URL, and the service's own assembly, as built for
        // tests, carries none.
        Assert.Null(UpdateService.UrlOf(Built(" ")));
        Assert.Null(UpdateService.UrlOf(typeof(UpdateService).Assembly));
    }
}
