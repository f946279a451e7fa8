/*
 * Turns Markdown into the HTML fragment the reader shows and wraps it in a full page that carries
 * the theme, zoom, scroll and page id. RenderBody parses with the shared Markdig pipeline and
 * renders task-list markers as token spans. It re-parses the output with AngleSharp, collects
 * those spans, and strips it through ReadingSanitizer.Clean. It then turns the spans into
 * checkboxes, resolves links and images against DocumentHost, and wraps tables for scrolling. Any
 * YAML front matter is prepended as an encoded metadata table. ReadingSanitizer is also usable on
 * its own through Sanitize, which applies the same tag and attribute allow-list.
 */
using System.Globalization;
using System.Net;
using System.Text;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Yaml;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace VelroRo.Markdone.App.Services;

/// <summary>Renders Markdown documents into the sanitised fragment shown by the reader.</summary>
public sealed class ReadingRenderer
{
    public const string AssetHost = "markdone.example";
    public const string DocumentHost = "doc.markdone.example";
    /// <summary>
    /// The page's meta tag carries this policy, so images can load only from DocumentHost or data:
    /// URIs and scripts only from reading.js; RenderBody's image handling follows the same split.
    /// </summary>
    public const string ContentSecurityPolicy = "default-src 'none'; script-src https://markdone.example/reading.js; style-src https://markdone.example 'unsafe-inline'; img-src https://doc.markdone.example data:; font-src 'none'; connect-src 'none'; frame-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'";
    /// <summary>
    /// One pipeline is built once and shared by RenderBody and FrontMatterTable, so both see the
    /// same front-matter block boundaries.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables(new() { UseGfmRules = true })
        .UseTaskLists().UseEmphasisExtras(EmphasisExtraOptions.Strikethrough).UseAutoLinks().UseFootnotes()
        .UseAlertBlocks().UseDefinitionLists().UseEmojiAndSmiley(false).UseYamlFrontMatter().UseAutoIdentifiers(AutoIdentifierOptions.GitHub).Build();

    public string RenderBody(string markdown)
    {
        // The Markdown is parsed here and again in FrontMatterTable, and both parses use the same
        // pipeline.
        var document = Markdown.Parse(markdown, Pipeline);
        using var writer = new StringWriter(CultureInfo.InvariantCulture);
        var renderer = new HtmlRenderer(writer);
        Pipeline.Setup(renderer);
        var tasks = new TaskRenderer();
        // Swaps Markdig's checkbox output for TaskRenderer, which records each task's source
        // offset and checked state under a token and emits only a placeholder span.
        renderer.ObjectRenderers.ReplaceOrAdd<HtmlTaskListRenderer>(tasks);
        renderer.Render(document);
        writer.Flush();
        using var parsed = ReadingSanitizer.Parse(writer.ToString());
        var body = parsed.Body!;
        // The spans are collected before Clean, because Clean drops the data-task-token attribute.
        // The Items filter keeps only spans whose token TaskRenderer issued in this render.
        var taskSpans = body.QuerySelectorAll("span[data-task-token]").Select(e => (e, e.GetAttribute("data-task-token")!)).Where(e => tasks.Items.ContainsKey(e.Item2)).ToArray();
        ReadingSanitizer.Clean(body);
        foreach (var (span, token) in taskSpans)
        {
            // data-offset lets the page map a toggled checkbox back to its position in the
            // Markdown source.
            var (offset, checkedState) = tasks.Items[token];
            var input = parsed.CreateElement("input");
            input.SetAttribute("type", "checkbox");
            input.SetAttribute("data-offset", offset.ToString(CultureInfo.InvariantCulture));
            input.SetAttribute("aria-label", "Toggle task");
            // A task anywhere inside a footnotes container gets a disabled checkbox. The walk
            // checks every ancestor up to the root.
            for (var parent = span.ParentElement; parent != null; parent = parent.ParentElement)
            {
                if (parent.ClassList.Contains("footnotes"))
                    input.SetAttribute("disabled", "");
            }
            if (checkedState) input.SetAttribute("checked", "");
            span.Replace(input);
        }
        foreach (var anchor in body.QuerySelectorAll("a[href]"))
        {
            var href = anchor.GetAttribute("href")!;
            // Fragment links such as "#intro" are left relative and only get rel. Links that
            // cannot be resolved lose their href and also get no rel.
            if (!href.StartsWith('#'))
            {
                var safe = Resolve(href);
                if (safe is not null) anchor.SetAttribute("href", safe);
                else { anchor.RemoveAttribute("href"); continue; }
            }
            anchor.SetAttribute("rel", "noreferrer noopener");
        }
        foreach (var image in body.QuerySelectorAll("img"))
        {
            var src = image.GetAttribute("src");
            // Images with no src, or a src that cannot be resolved, are removed entirely.
            if (src is null) { image.Remove(); continue; }
            var resolved = Resolve(src);
            if (resolved is null) { image.Remove(); continue; }
            if (!Uri.TryCreate(resolved, UriKind.Absolute, out var imageUri) ||
                imageUri.Scheme is not ("http" or "https") || imageUri.Host == DocumentHost)
            {
                image.SetAttribute("src", resolved);
                image.SetAttribute("loading", "lazy");
                image.SetAttribute("decoding", "async");
                continue;
            }
            var link = parsed.CreateElement("a");
            link.SetAttribute("href", resolved);
            link.ClassName = "remote-image";
            // The link text falls back to "open in browser" only when the img has no alt attribute
            // at all; an empty alt gives "Remote image: ".
            link.TextContent = "Remote image: " + (image.GetAttribute("alt") ?? "open in browser");
            image.Replace(link);
        }
        foreach (var table in body.QuerySelectorAll("table").ToArray())
        {
            var wrapper = parsed.CreateElement("div");
            wrapper.ClassName = "table-scroll";
            wrapper.SetAttribute("tabindex", "0");
            wrapper.SetAttribute("role", "region");
            wrapper.SetAttribute("aria-label", "Scrollable table");
            // Replace first puts the wrapper where the table was; appending the now-detached table
            // then nests it inside.
            table.Replace(wrapper);
            wrapper.AppendChild(table);
        }
        return FrontMatterTable(markdown) + body.InnerHtml;
    }

    /// <summary>
    /// Both absolute and relative URLs go through this: an absolute url replaces the base, and a
    /// relative one such as "../x" is joined to the root of DocumentHost.
    /// </summary>
    private static string? Resolve(string url) =>
        Uri.TryCreate(new($"https://{DocumentHost}/"), url, out var uri) ? uri.AbsoluteUri : null;

    /// <summary>
    /// title, pageId and version are HTML-encoded, but the body is inserted as built by RenderBody.
    /// zoom and scroll use invariant culture, so 1.25 is written as "1.25" rather than "1,25".
    /// </summary>
    public string RenderPage(string markdown, string title, bool dark, double zoom, double scroll, string pageId, string version = "")
    {
        var culture = CultureInfo.InvariantCulture;
        return $$"""
<!doctype html>
<html lang="en" data-theme="{{(dark ? "dark" : "light")}}" style="--reading-zoom:{{zoom.ToString(culture)}}">
<head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
<meta http-equiv="Content-Security-Policy" content="{{ContentSecurityPolicy}}">
<title>{{WebUtility.HtmlEncode(title)}}</title>
<link rel="stylesheet" href="https://{{AssetHost}}/reading.css">
<script defer src="https://{{AssetHost}}/reading.js"></script></head>
<body data-page="{{WebUtility.HtmlEncode(pageId)}}" data-version="{{WebUtility.HtmlEncode(version)}}" data-scroll="{{scroll.ToString(culture)}}">
<main class="reading" aria-label="Document">{{RenderBody(markdown)}}</main></body></html>
""";
    }

    /// <summary>
    /// This expects html to contain an "&lt;html " tag, as RenderPage's output does. It rewrites
    /// everything from "&lt;html " up to the first following '&gt;', so any other attributes on
    /// that tag are replaced by the fixed lang, theme and zoom.
    /// </summary>
    public static string UpdatePageAppearance(string html, bool dark, double zoom)
    {
        var start = html.IndexOf("<html ", StringComparison.Ordinal);
        var end = html.IndexOf('>', start);
        var prefix = html[..start];
        return prefix + $"<html lang=\"en\" data-theme=\"{(dark ? "dark" : "light")}\" style=\"--reading-zoom:{zoom.ToString(CultureInfo.InvariantCulture)}\"" + html[end..];
    }

    private sealed class TaskRenderer : HtmlObjectRenderer<TaskList>
    {
        /// <summary>
        /// The random per-instance prefix keeps tokens from being reproduced by spans written into
        /// the Markdown source. The counter suffix makes each token distinct within a render.
        /// </summary>
        private readonly string _nonce = Guid.NewGuid().ToString("N");
        public Dictionary<string, (int Offset, bool Checked)> Items { get; } = [];

        protected override void Write(HtmlRenderer renderer, TaskList task)
        {
            var token = _nonce + Items.Count.ToString(CultureInfo.InvariantCulture);
            // Stores one past the start of the task marker's span together with its checked flag;
            // RenderBody copies the offset into data-offset.
            Items.Add(token, (task.Span.Start + 1, task.Checked));
            renderer.Write("<span data-task-token=\"").Write(token).Write("\"></span>");
        }
    }

    private static string FrontMatterTable(string markdown)
    {
        var front = Markdown.Parse(markdown, Pipeline).OfType<YamlFrontMatterBlock>().FirstOrDefault();
        if (front is null) return "";
        var yaml = new YamlStream();
        try
        {
            // Takes the block's source text with line endings normalised to "\n", then drops its
            // first and last lines, which are the fence lines. For example, "---\ntitle: A\n---"
            // leaves "title: A".
            var lines = markdown[front.Span.Start..(front.Span.End + 1)].Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            yaml.Load(new StringReader(string.Join('\n', lines.Skip(1).Take(lines.Length - 2))));
            // Front matter whose root is a scalar or a sequence, or that is empty, produces no
            // table.
            if (yaml.Documents.FirstOrDefault()?.RootNode is not YamlMappingNode root) return "";
            var html = new StringBuilder("<div class=\"table-scroll metadata\"><table aria-label=\"Document metadata\"><tbody>");
            foreach (var entry in root.Children)
                html.Append("<tr><th scope=\"row\">").Append(WebUtility.HtmlEncode(YamlText(entry.Key, 0))).Append("</th><td>")
                    .Append(WebUtility.HtmlEncode(YamlText(entry.Value, 0))).Append("</td></tr>");
            return html.Append("</tbody></table></div>").ToString();
        }
        catch (YamlException) { return "<p class=\"metadata\">Document metadata could not be read.</p>"; }
    }

    /// <summary>
    /// Flattens a node to text: sequences are joined with ", " and mappings as "k: v" pairs joined
    /// with "; ". For example, tags [a, b] gives "a, b". Beyond depth 8, nested content is shown as
    /// "…".
    /// </summary>
    private static string YamlText(YamlNode node, int depth)
    {
        if (depth > 8) return "…";
        return node switch
        {
            YamlScalarNode s => s.Value ?? "",
            YamlSequenceNode s => string.Join(", ", s.Children.Select(n => YamlText(n, depth + 1))),
            YamlMappingNode m => string.Join("; ", m.Children.Select(e => YamlText(e.Key, depth + 1) + ": " + YamlText(e.Value, depth + 1))),
            _ => ""
        };
    }
}

public static class ReadingSanitizer
{
    /// <summary>
    /// This allow-list covers every element Clean keeps; an element not named here is removed along
    /// with all of its content.
    /// </summary>
    private static readonly HashSet<string> Tags = new(StringComparer.Ordinal)
    {"a","p","br","hr","h1","h2","h3","h4","h5","h6","strong","b","em","i","s","del","ul","ol","li","blockquote","pre","code","table","thead","tbody","tfoot","tr","th","td","img","div","span","sup","sub","dl","dt","dd","details","summary","kbd","samp","mark"};

    public static string Sanitize(string html)
    {
        using var document = Parse(html);
        Clean(document.Body!);
        return document.Body!.InnerHtml;
    }

    /// <summary>Parses once so the renderer can keep trusted markers attached to generated elements.</summary>
    internal static IHtmlDocument Parse(string html) => new AngleSharp.Html.Parser.HtmlParser().ParseDocument(html);

    internal static void Clean(IElement root)
    {
        // The element list is snapshotted first because elements are removed while looping. The
        // root passed in is not itself checked.
        foreach (var node in root.QuerySelectorAll("*").ToArray())
        {
            var tag = node.LocalName;
            // Elements outside the HTML namespace, such as inline SVG or MathML, are removed even
            // when their local name is on the list.
            if (node.NamespaceUri != "http://www.w3.org/1999/xhtml" || !Tags.Contains(tag)) { node.Remove(); continue; }
            foreach (var attr in node.Attributes.ToArray())
            {
                var name = attr.Name;
                var value = attr.Value;
                // Attributes are denied by default. Span values must be 1 to 100, and style is
                // kept only as one of the exact text-align declarations that pipe tables emit for
                // column alignment.
                var allowed = name is "title" or "id" or "class"
                    || tag == "a" && name == "href" && SafeUrl(value, false)
                    || tag == "img" && name == "src" && SafeUrl(value, true)
                    || tag == "img" && name == "alt"
                    || (tag is "th" or "td" && name is "colspan" or "rowspan" && int.TryParse(value, out var span) && span is > 0 and <= 100)
                    || (tag == "ol" && name == "start" && int.TryParse(value, out _))
                    || (tag == "details" && name == "open")
                    || (tag is "th" or "td" && name == "style" && value.Trim().ToLowerInvariant() is "text-align: left;" or "text-align: right;" or "text-align: center;");
                if (!allowed) node.RemoveAttribute(name);
            }
        }
    }

    public static bool SafeUrl(string value, bool image)
    {
        // Any control character or backslash rejects the URL before parsing.
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl) || value.Contains('\\'))
            return false;
        value = value.Trim();
        // Protocol-relative "//host/x" is accepted for links only, and only when it parses as an
        // https URL; for images it is rejected.
        if (value.StartsWith("//", StringComparison.Ordinal))
            return !image && Uri.TryCreate("https:" + value, UriKind.Absolute, out _);
        if (!Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out var uri)) return false;
        // A relative URL is rejected when its first segment contains ':'. For example, "foo:bar"
        // is rejected, while "a/b:c" and "?q=x:y" are accepted.
        if (!uri.IsAbsoluteUri) return !value.Split(['/', '?', '#'])[0].Contains(':');
        if (uri.Scheme is "http" or "https") return true;
        if (!image && uri.Scheme is "mailto") return true;
        // Images may use data: URIs only for base64 PNG, JPEG, GIF or WebP. Links accept http,
        // https and mailto only.
        return image && (value.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("data:image/gif;base64,", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("data:image/webp;base64,", StringComparison.OrdinalIgnoreCase));
    }
}
