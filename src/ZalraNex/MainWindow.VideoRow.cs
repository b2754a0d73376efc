/*
 * Builds the list row shown for each video and holds small handler objects for bitrate, resolution
 * and corner choices. Each handler carries the value it applies, read from a toggle's Tag or
 * stored as a corner, along with its owning window. On click it writes that value into the
 * window's settings and then calls the window's update methods. The row's controls bind to the
 * VideoItem in their data context, so one layout serves any item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZalraNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both fields are dereferenced without checks, so they must be set before the click is raised.
    /// </summary>
    private sealed class BitrateClickHandler
    {
        public ToggleButton BitrateToggle = null!;
        public MainWindow Owner = null!;

        internal void OnBitrateClicked(object? sender, RoutedEventArgs e)
        {
            // The Tag must be an integer string, or int.Parse throws; "4000" becomes MaxKbps 4000.
            // The resolution is refreshed too, and settings are saved only after both refreshes.
            Owner.settings.MaxKbps = int.Parse((string)BitrateToggle.Tag!);
            Owner.UpdateBitrate();
            Owner.UpdateResolution();
            Owner.settings.Save();
        }
    }

    private sealed class ResolutionClickHandler
    {
        public ToggleButton ResolutionToggle = null!;
        public MainWindow Owner = null!;

        internal void OnResolutionClicked(object? sender, RoutedEventArgs e)
        {
            // Same Tag rule as the bitrate handler: a non-numeric Tag makes int.Parse throw.
            Owner.settings.Resolution = int.Parse((string)ResolutionToggle.Tag!);
            Owner.UpdateResolution();
            Owner.settings.Save();
        }
    }

    private sealed class CornerChangeHandler
    {
        /// <summary>
        /// Each instance holds one fixed corner, so every corner option needs its own handler.
        /// </summary>
        public Corner SelectedCorner;
        public MainWindow Owner = null!;

        internal void OnCornerChanged(object? sender, RoutedEventArgs e)
        {
            Owner.settings.Corner = SelectedCorner;
            Owner.UpdateWatermark();
        }
    }

    private Control BuildVideoRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        // Bindings with a path resolve against the row's inherited data context, which must be a
        // VideoItem.
        row.Bind(ToolTip.TipProperty, new Binding(nameof(VideoItem.Path)));

        var iconBox = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRowSpan(iconBox, 2);
        // A resource observable keeps the brush in step when the resource changes, unlike a
        // one-time lookup.
        iconBox.Bind(Border.BackgroundProperty, iconBox.GetResourceObservable("Surface2Brush"));
        var filmIcon = new PathIcon
        {
            Data = this.FindResource("IconFilm") as Geometry,
            Width = 14,
            Height = 14
        };
        filmIcon.Bind(PathIcon.ForegroundProperty, filmIcon.GetResourceObservable("MutedBrush"));
        iconBox.Child = filmIcon;

        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding(nameof(VideoItem.Name)));

        var status = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 2);
        status.Bind(TextBlock.TextProperty, new Binding(nameof(VideoItem.Status)));
        status.Classes.Add("muted");
        // The muted class is always present, while err and ok are added or removed as Failed and
        // Done change.
        status.BindClass("err", new Binding(nameof(VideoItem.Failed)), null!);
        status.BindClass("ok", new Binding(nameof(VideoItem.Done)), null!);

        var remove = new Button
        {
            Width = 28,
            Height = 28,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(remove, 3);
        Grid.SetRowSpan(remove, 2);
        remove.Classes.Add("icon");
        // An empty-path binding puts the whole item in Tag, so OnRemoveItem can reach the row's
        // item through the sender.
        remove.Bind(TagProperty, new Binding());
        remove.Click += OnRemoveItem;
        ToolTip.SetTip(remove, "Remover da lista");
        var closeIcon = new PathIcon
        {
            Data = this.FindResource("IconClose") as Geometry,
            Width = 10,
            Height = 10
        };
        closeIcon.Bind(PathIcon.ForegroundProperty, closeIcon.GetResourceObservable("MutedBrush"));
        remove.Content = closeIcon;

        var progress = new ProgressBar
        {
            Maximum = 1,
            Height = 3,
            MinHeight = 3,
            Margin = new Thickness(0, 8, 0, 0),
            CornerRadius = new CornerRadius(2)
        };
        // The bar sits in the second row under the name and status, while the icon and remove
        // button span both rows.
        Grid.SetRow(progress, 1);
        Grid.SetColumn(progress, 1);
        Grid.SetColumnSpan(progress, 2);
        progress.Bind(RangeBase.ValueProperty, new Binding(nameof(VideoItem.Progress)));
        progress.Bind(ProgressBar.BackgroundProperty, progress.GetResourceObservable("Surface2Brush"));

        row.Children.Add(iconBox);
        row.Children.Add(name);
        row.Children.Add(status);
        row.Children.Add(remove);
        row.Children.Add(progress);
        return row;
    }
}
