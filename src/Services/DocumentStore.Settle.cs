namespace VelroRo.Markdone.App.Services;

public sealed partial class DocumentStore
{
	/// <summary>
	/// Reloads a document once its file events have settled. A writer that still holds the file
	/// makes the read fail; it is tried again after <see cref="Debounce"/>, up to
	/// <see cref="MaxReloadAttempts"/> times.
	/// </summary>
	private void Settle(Entry entry, int attempt)
	{
		lock (_gate)
		{
			if (entry.Released)
			{
				return;
			}
		}

		try
		{
			entry.Document.Reload();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			lock (_gate)
			{
				if (entry.Released)
				{
					return;
				}
				if (attempt < MaxReloadAttempts)
				{
					entry.Pending?.Dispose();
					entry.Pending = _clock.Schedule(Debounce, () => Settle(entry, attempt + 1));
					return;
				}
			}
			Log.Warning(ex, "Could not reload {File} after {Attempts} attempts", Path.GetFileName(entry.Document.FilePath), attempt);
		}
	}
}
