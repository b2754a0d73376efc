/*
 * Gives the window's code typed access to its named controls. InitializeComponent hands
 * construction to PopulateWindow, and each property then looks up the control registered under its
 * own name through Avalonia's name-scope Get. These lookups can only find controls once
 * InitializeComponent has registered them, so no property should be read before it runs.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;

namespace ZalraNex;

/// <summary>A janela é montada em código (<see cref="PopulateWindow"/>); cada nome chega ao controle registrado com ele.</summary>
public partial class MainWindow
{
    /// <summary>
    /// The first argument is null, and the null-forgiving operator silences the nullable warning;
    /// the window itself goes in as the second argument.
    /// </summary>
    void InitializeComponent() => PopulateWindow(null!, this);

    /// <summary>
    /// The control is looked up again on every read, never cached. Because nameof keeps the
    /// looked-up string equal to the property name, renaming a property also changes the registered
    /// name it must match.
    /// </summary>
    Border EncoderChip => this.Get<Border>(nameof(EncoderChip));
    Ellipse EncoderDot => this.Get<Ellipse>(nameof(EncoderDot));
    TextBlock EncoderText => this.Get<TextBlock>(nameof(EncoderText));
    Button ThemeButton => this.Get<Button>(nameof(ThemeButton));
    PathIcon ThemeIcon => this.Get<PathIcon>(nameof(ThemeIcon));
    Border CountChip => this.Get<Border>(nameof(CountChip));
    TextBlock CountText => this.Get<TextBlock>(nameof(CountText));
    Button ClearButton => this.Get<Button>(nameof(ClearButton));
    Button AddButton => this.Get<Button>(nameof(AddButton));
    Panel DropZone => this.Get<Panel>(nameof(DropZone));
    Panel EmptyHint => this.Get<Panel>(nameof(EmptyHint));
    ListBox VideoList => this.Get<ListBox>(nameof(VideoList));
    UniformGrid BitrateGrid => this.Get<UniformGrid>(nameof(BitrateGrid));
    TextBlock BitrateInfo => this.Get<TextBlock>(nameof(BitrateInfo));
    UniformGrid ResGrid => this.Get<UniformGrid>(nameof(ResGrid));
    Border ResSuggest => this.Get<Border>(nameof(ResSuggest));
    TextBlock ResSuggestText => this.Get<TextBlock>(nameof(ResSuggestText));
    Button ResSuggestButton => this.Get<Button>(nameof(ResSuggestButton));
    ToggleSwitch WmSwitch => this.Get<ToggleSwitch>(nameof(WmSwitch));
    Grid WmPanel => this.Get<Grid>(nameof(WmPanel));
    Grid PreviewCanvas => this.Get<Grid>(nameof(PreviewCanvas));
    Image PreviewFrame => this.Get<Image>(nameof(PreviewFrame));
    TextBlock PreviewHint => this.Get<TextBlock>(nameof(PreviewHint));
    Image PreviewWm => this.Get<Image>(nameof(PreviewWm));
    ToggleButton CornerTL => this.Get<ToggleButton>(nameof(CornerTL));
    ToggleButton CornerTR => this.Get<ToggleButton>(nameof(CornerTR));
    ToggleButton CornerBL => this.Get<ToggleButton>(nameof(CornerBL));
    ToggleButton CornerBR => this.Get<ToggleButton>(nameof(CornerBR));
    TextBlock WmFileText => this.Get<TextBlock>(nameof(WmFileText));
    Button WmPickButton => this.Get<Button>(nameof(WmPickButton));
    Slider WmSize => this.Get<Slider>(nameof(WmSize));
    TextBlock WmSizeText => this.Get<TextBlock>(nameof(WmSizeText));
    /// <summary>
    /// Each lookup asks for the declared type, so if the control is built under this name with
    /// another type, the type here must change too.
    /// </summary>
    ProgressBar TotalProgress => this.Get<ProgressBar>(nameof(TotalProgress));
    Button OutputPickButton => this.Get<Button>(nameof(OutputPickButton));
    TextBlock OutputText => this.Get<TextBlock>(nameof(OutputText));
    Button OutputOpenButton => this.Get<Button>(nameof(OutputOpenButton));
    TextBlock StatusText => this.Get<TextBlock>(nameof(StatusText));
    Button CancelButton => this.Get<Button>(nameof(CancelButton));
    Button ConvertButton => this.Get<Button>(nameof(ConvertButton));
}
