/*
 * Opens a ReferenceWindow for a file and keeps it in _referenceWindows until it closes. The
 * FileEntry overload supplies a thumbnail loader at size 1200 with no cancellation instead of the
 * services.
 */
using System.Threading;
using ZenneDor.Core;

namespace ZenneDor.App;

public sealed partial class MainWindow
{
    public void OpenReference(FileItemViewModel item)
    {
        var window = new ReferenceWindow(item.Entry.FullName, _services);
        _referenceWindows.Add(window);
        window.Closed += (_, _) => _referenceWindows.Remove(window);
        window.ShowInForeground();
    }

    public void OpenReference(FileEntry entry)
    {
        var window = new ReferenceWindow(entry.FullName, () => _services.Thumbnails.GetThumbnailAsync(entry, 1200, CancellationToken.None));
        _referenceWindows.Add(window);
        window.Closed += (_, _) => _referenceWindows.Remove(window);
        window.ShowInForeground();
    }
}
