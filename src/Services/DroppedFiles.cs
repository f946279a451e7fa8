using System.IO;
using System.Linq;

namespace VelroRo.Markdone.App.Services;

/// <summary>
/// What the document browser does with operating-system file drops (TS-1-2).
/// </summary>
public static class DroppedFiles
{
	/// <summary>
	/// The drop's Markdown paths (<c>.md</c> or <c>.markdown</c>) that exist as
	/// files, in the order dropped; anything else a drop may carry - folders,
	/// other file types - is ignored.
	/// </summary>
	/// <param name="paths">Every path the drop carried.</param>
	public static IReadOnlyList<string> Markdown(IEnumerable<string> paths) {
		List<string> ret = new List<string>();
		// Kept in drop order with duplicates; the extension match ignores case, so Notes.MD
		// passes, and File.Exists rejects a folder named like x.md.
		ret.AddRange(paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p).Where(p => Path.GetExtension(p).Equals(".md", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(p).Equals(".markdown", StringComparison.OrdinalIgnoreCase)).Where(File.Exists));
		return ret;
	} 
}
