/*
 * Builds the detail-list rows of the file list in code. Each realized container gets a fresh row
 * from CreateFileRow, bound to its FileItemViewModel: thumbnail and name with search path and
 * metadata, folder label, format badge, size, modified and created dates. A recycled container
 * runs the detach action stored on its row, so it never reacts to the previous item's changes.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ZenneDor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    #region File Row Layout

    private void MainList_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // When a container is recycled, the detach action stored on the old row's Tag unhooks that
        // row from its item, so a reused container never reacts to the previous item's changes.
        if (args.InRecycleQueue)
        {
            if (args.ItemContainer.Content is Grid oldRow && oldRow.Tag is Action detach)
                detach();
            return;
        }

        if (args.Item is FileItemViewModel item)
        {
            // Each realization builds a fresh row. Setting Handled keeps the list from applying
            // its default content for the item.
            args.ItemContainer.Content = CreateFileRow(item);
            args.Handled = true;
        }
    }

    /// <summary>
    /// Build the detail row for one file: thumbnail and name with search path and metadata,
    /// folder label, format badge, size, modified and created dates.
    /// Column widths, thumbnail, size, entry and tag color follow the item's changes.
    /// </summary>
    private static Grid CreateFileRow(FileItemViewModel item)
    {
        // The six columns follow the header's order, so they line up with ApplyGridLengths: name,
        // label, format, size, modified, created. Their widths come from the item's Columns
        // object, not from config.
        var nameColumn = new ColumnDefinition();
        var labelColumn = new ColumnDefinition();
        var formatColumn = new ColumnDefinition();
        var sizeColumn = new ColumnDefinition();
        var dateColumn = new ColumnDefinition();
        var createdColumn = new ColumnDefinition();

        var row = new Grid();
        row.ColumnDefinitions.Add(nameColumn);
        row.ColumnDefinitions.Add(labelColumn);
        row.ColumnDefinitions.Add(formatColumn);
        row.ColumnDefinitions.Add(sizeColumn);
        row.ColumnDefinitions.Add(dateColumn);
        row.ColumnDefinitions.Add(createdColumn);

        var thumbnail = new Image();
        var folderLabelText = new TextBlock();
        var badgeText = new TextBlock();
        var sizeText = new TextBlock();
        var createdText = new TextBlock();
        var modifiedText = new TextBlock();
        // The name is the label an inline rename finds and covers with its editor.
        var nameText = new TextBlock { Name = "FileNameLabel" };
        var searchPathText = new TextBlock();
        var metadataText = new TextBlock();

        var nameLine = new StackPanel { Orientation = Orientation.Horizontal };
        nameLine.Children.Add(thumbnail);
        nameLine.Children.Add(nameText);

        var namePanel = new StackPanel();
        namePanel.Children.Add(nameLine);
        namePanel.Children.Add(searchPathText);
        namePanel.Children.Add(metadataText);

        // Column 0 holds a vertical stack: the thumbnail and name on one line, then the search
        // path, then the metadata.
        Grid.SetColumn(namePanel, 0);
        Grid.SetColumn(folderLabelText, 1);
        Grid.SetColumn(badgeText, 2);
        Grid.SetColumn(sizeText, 3);
        Grid.SetColumn(modifiedText, 4);
        Grid.SetColumn(createdText, 5);

        row.Children.Add(namePanel);
        row.Children.Add(folderLabelText);
        row.Children.Add(badgeText);
        row.Children.Add(sizeText);
        row.Children.Add(modifiedText);
        row.Children.Add(createdText);

        // Values set once
        folderLabelText.Text = item.FolderLabel;
        // The label, badge, search path and metadata are written once. Later changes to those
        // properties do not update the row.
        ToolTipService.SetToolTip(folderLabelText, item.FolderLabel);
        badgeText.Text = item.Badge;
        // The name tooltip shows the full path and is set only when Entry exists when the row is
        // built.
        if (item.Entry != null)
            ToolTipService.SetToolTip(nameText, item.Entry.FullName);
        // Visibility is set only for a non-null SearchPath. A null one leaves the TextBlock at its
        // default visibility with no text.
        if (item.SearchPath != null)
            searchPathText.Visibility = Converters.NonEmptyToVisible(item.SearchPath);
        searchPathText.Text = item.SearchPath;
        ToolTipService.SetToolTip(searchPathText, item.SearchPath);
        if (item.MetadataLabel != null)
            metadataText.Visibility = Converters.NonEmptyToVisible(item.MetadataLabel);
        metadataText.Text = item.MetadataLabel;

        // Values that follow the item
        void ApplyColumns(ListColumnWidths columns)
        {
            // A null Columns object leaves the current widths untouched.
            if (columns == null) return;
            nameColumn.Width = columns.Name;
            labelColumn.Width = columns.Label;
            formatColumn.Width = columns.Format;
            sizeColumn.Width = columns.Size;
            dateColumn.Width = columns.Date;
            createdColumn.Width = columns.Created;
        }

        void ApplyEntry(FileEntry entry)
        {
            // A null entry keeps the previous dates and name.
            if (entry == null) return;
            createdText.Text = Converters.LocalDate(entry.CreatedUtc);
            modifiedText.Text = Converters.LocalDate(entry.ModifiedUtc);
            nameText.Text = entry.Name;
        }

        void ApplyTagColor(string tagColor)
        {
            // A null tag colour keeps the current name foreground.
            if (tagColor != null)
                nameText.Foreground = Converters.LabelBrush(tagColor);
        }

        // Per-row state captured by the local functions: the Columns instance this row is
        // currently subscribed to.
        ListColumnWidths trackedColumns = null;

        void OnColumnsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change on the tracked Columns object reapplies all six widths,
            // whichever width actually changed.
            ApplyColumns(trackedColumns);
        }

        void TrackColumns(ListColumnWidths columns)
        {
            // Passing the instance already tracked is a no-op, which prevents duplicate handlers.
            // Example: if Columns is replaced A to B, the row unhooks A and hooks B, so later
            // edits to A no longer touch this row. Passing null only unhooks.
            if (ReferenceEquals(columns, trackedColumns)) return;
            if (trackedColumns != null)
                ((System.ComponentModel.INotifyPropertyChanged)trackedColumns).PropertyChanged -= OnColumnsChanged;
            trackedColumns = columns;
            if (columns != null)
                ((System.ComponentModel.INotifyPropertyChanged)columns).PropertyChanged += OnColumnsChanged;
        }

        void ApplyAll()
        {
            // Tracking runs before the widths are applied, so a Columns object replaced since the
            // last update is subscribed before its widths are copied.
            TrackColumns(item.Columns);
            ApplyColumns(item.Columns);
            thumbnail.Source = item.Thumbnail;
            sizeText.Text = item.SizeText;
            sizeText.Visibility = item.SizeVisibility;
            ApplyEntry(item.Entry);
            ApplyTagColor(item.TagColor);
        }

        void OnItemChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name means every property may have changed, so everything
            // that follows the item is reapplied. Names not listed are ignored.
            switch (e.PropertyName)
            {
                case null:
                case "":
                    ApplyAll();
                    break;
                case "Columns":
                    TrackColumns(item.Columns);
                    ApplyColumns(item.Columns);
                    break;
                case "Thumbnail":
                    thumbnail.Source = item.Thumbnail;
                    break;
                case "SizeText":
                    sizeText.Text = item.SizeText;
                    break;
                case "SizeVisibility":
                    sizeText.Visibility = item.SizeVisibility;
                    break;
                case "Entry":
                    ApplyEntry(item.Entry);
                    break;
                case "TagColor":
                    ApplyTagColor(item.TagColor);
                    break;
            }
        }

        // Values are applied before subscribing, so the row is fully filled even if the item never
        // raises a change.
        ApplyAll();
        ((System.ComponentModel.INotifyPropertyChanged)item).PropertyChanged += OnItemChanged;

        // The detach action removes both subscriptions. Until it runs, the item's event keeps a
        // reference to this row's elements and keeps updating them.
        row.Tag = new Action(() =>
        {
            ((System.ComponentModel.INotifyPropertyChanged)item).PropertyChanged -= OnItemChanged;
            TrackColumns(null);
        });

        return row;
    }

    #endregion
}
