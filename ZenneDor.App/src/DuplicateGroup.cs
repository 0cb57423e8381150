/*
 * A keyed list of duplicate items, bound as one group.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;

namespace ZenneDor.App;

/// <summary>"Same files" view: one group of matching items under an optional header.</summary>
public sealed class DuplicateGroup(string key) : ObservableCollection<FileItemViewModel>
{
    public string Key { get; } = key;
    /// <summary>Header text; empty hides the header.</summary>
    public string Title { get; init; } = "";
    /// <summary>
    /// An empty Title collapses the header; any other text shows it.
    /// </summary>
    public Visibility HeaderVisibility => Title.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
}
