/*
 * Builds the main window's whole visual tree in code: window chrome settings, then a three-row
 * root grid holding the title bar, a two-column body and a footer. The left body column is the
 * video list over a drop area, and the right column is a settings card with bitrate, resolution
 * and watermark controls and a scaled preview. Controls that other code must reach are created
 * through the local Named helper, which records each one in a single NameScope that is attached to
 * the window and completed only at the very end. Theme-dependent colours go through BindResource
 * so they follow resource changes, while StaticResource reads a resource once at build time. No
 * event handlers are attached here; only structure, layout values and initial text are set.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Metadata;

namespace ZalraNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fills the given window with every control it shows. It must finish before anything looks
    /// controls up by name, because the name scope is attached only on its last lines.
    /// </summary>
    private static void PopulateWindow(IServiceProvider serviceProvider, MainWindow window)
    {
        // Collects every control passed to Named. Each name registered here must be unique within
        // this one scope.
        var nameScope = new NameScope();

        // Sets the control's Name, registers it in the shared scope and returns the same instance
        // so it can be configured inline. For example, Named(new Border(), "EncoderChip") yields
        // that border, and the scope can later find it under "EncoderChip".
        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        // Binds the property to an observable of the resource key, resolved from the target's own
        // position in the resource tree. The value therefore updates whenever the resource behind
        // the key changes, such as a theme swap replacing "BgBrush".
        static void BindResource(StyledElement target, AvaloniaProperty property, string key)
            => target.Bind(property, target.GetResourceObservable(key));

        // One-time lookup through the window's resources. The `as T` cast yields null when the key
        // is missing or holds another type. A value set this way does not follow later resource
        // changes, unlike BindResource.
        static T? StaticResource<T>(MainWindow owner, string key) where T : class
            => owner.FindResource(key) as T;

        // Opens an embedded asset by its avares URI and decodes the stream into a Bitmap at build
        // time.
        static Bitmap LoadBitmap(string uri) => new Bitmap(AssetLoader.Open(new Uri(uri)));

        window.Title = "NordaVik Conversor de Vídeos";
        window.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ZalraNex/Assets/icon.ico")));
        window.Width = 1180;
        window.Height = 760;
        window.MinWidth = 820;
        window.MinHeight = 560;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Extending the client area into the decorations lets the first root row sit where the
        // system title bar would be. The 56 title bar height hint matches the 56 pixel first row
        // of the root grid below.
        window.ExtendClientAreaToDecorationsHint = true;
        window.ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.PreferSystemChrome;
        window.ExtendClientAreaTitleBarHeightHint = 56;
        // Bound rather than assigned so the window background follows the theme's "BgBrush" when
        // resources change.
        BindResource(window, TemplatedControl.BackgroundProperty, "BgBrush");

        // Rows are the 56 pixel title bar, the body taking all remaining height, and the footer
        // sized to its content.
        var root = new Grid { RowDefinitions = new RowDefinitions("56,*,Auto") };
        window.Content = root;

        // Title bar
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(20, 0, 150, 0)
        };
        // The header's right margin of 150 keeps its content away from the right edge, where the
        // system chrome draws its caption buttons in the extended client area.
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // Hit testing is off for the branding, so pointer input passes through it to whatever lies
        // behind.
        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        header.Children.Add(brand);

        var logo = new Image
        {
            Source = LoadBitmap("avares://ZalraNex/Assets/icon.png"),
            Width = 34,
            Height = 34
        };
        // The logo bitmap is drawn at 34 by 34 whatever its pixel size, so high-quality
        // interpolation is used for the rescale.
        RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);
        brand.Children.Add(logo);

        var wordmark = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 19,
            FontWeight = FontWeight.ExtraBold,
            LetterSpacing = -0.3
        };
        brand.Children.Add(wordmark);
        // The wordmark is two runs in one TextBlock. The first run's colour is bound and follows
        // theme changes. The second run gets "CoralBrush" once through StaticResource.
        var firstWord = new Run { Text = "Nova" };
        BindResource(firstWord, TextElement.ForegroundProperty, "WordSamBrush");
        wordmark.Inlines!.Add(firstWord);
        var secondWord = new Run { Text = "Stream" };
        secondWord.Foreground = StaticResource<IBrush>(window, "CoralBrush");
        wordmark.Inlines.Add(secondWord);

        // A 1 by 18 border acts as a thin vertical divider between the wordmark and the subtitle.
        // Its colour comes from "LineBrush".
        var separator = new Border { Width = 1, Height = 18 };
        brand.Children.Add(separator);
        BindResource(separator, Border.BackgroundProperty, "LineBrush");
        separator.Margin = new Thickness(4, 0, 4, 0);

        var subtitle = new TextBlock
        {
            Text = "Conversor de vídeos",
            VerticalAlignment = VerticalAlignment.Center
        };
        brand.Children.Add(subtitle);
        BindResource(subtitle, TextBlock.ForegroundProperty, "MutedBrush");
        subtitle.FontSize = 14;

        var headerActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Column 2 of the header is Auto-sized and the star column 1 sits between, which pushes
        // these actions to the right end of the title bar.
        Grid.SetColumn(headerActions, 2);
        header.Children.Add(headerActions);

        // The encoder chip starts in a neutral placeholder state: a dot with a fixed ARGB fill and
        // a detecting message. Its parts are named so they can be reached through the scope.
        var encoderChip = Named(new Border(), "EncoderChip");
        headerActions.Children.Add(encoderChip);
        BindResource(encoderChip, Border.BackgroundProperty, "Surface2Brush");
        encoderChip.CornerRadius = new CornerRadius(14);
        encoderChip.Padding = new Thickness(12, 6, 12, 6);
        var encoderContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        encoderChip.Child = encoderContent;
        var encoderDot = Named(new Ellipse(), "EncoderDot");
        encoderContent.Children.Add(encoderDot);
        encoderDot.Width = 8;
        encoderDot.Height = 8;
        encoderDot.Fill = new SolidColorBrush(Color.FromUInt32(0xFF808080));
        encoderDot.VerticalAlignment = VerticalAlignment.Center;
        var encoderText = Named(new TextBlock(), "EncoderText");
        encoderContent.Children.Add(encoderText);
        encoderText.Text = "Detectando GPU...";
        encoderText.FontSize = 12;
        encoderText.VerticalAlignment = VerticalAlignment.Center;

        var themeButton = Named(new Button(), "ThemeButton");
        headerActions.Children.Add(themeButton);
        themeButton.Classes.Add("icon");
        ToolTip.SetTip(themeButton, "Tema claro/escuro");
        // The icon's geometry is read once from "IconSun". Switching the shown icon means
        // assigning a new Data value, because nothing here binds it.
        var themeIcon = Named(new PathIcon(), "ThemeIcon");
        themeButton.Content = themeIcon;
        themeIcon.Data = StaticResource<Geometry>(window, "IconSun");

        // Body
        var body = new Grid();
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        // The list column takes 1 star with a 360 minimum. The settings column takes 0.55 star
        // within 340 to 480. At a 1180 body width the split is about 761 and 419. At 1600 the
        // settings column would get 568 and is capped at 480, so the list gets 1120. At the 820
        // window minimum the settings column would get 529 and 291; it is raised to 340, leaving
        // 480 for the list.
        body.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 360
        });
        body.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(0.55, GridUnitType.Star),
            MinWidth = 340,
            MaxWidth = 480
        });

        // Video list side
        var listSide = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(24, 8, 24, 20)
        };
        // No column is set, so the list side stays in body column 0.
        body.Children.Add(listSide);

        // Columns are title, count chip, a star spacer, the clear button and the add button. The
        // spacer pushes both buttons to the right edge.
        var listToolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 14)
        };
        listSide.Children.Add(listToolbar);

        var listTitle = new TextBlock
        {
            Classes = { "h1" },
            Text = "Vídeos",
            VerticalAlignment = VerticalAlignment.Center
        };
        listToolbar.Children.Add(listTitle);

        var countChip = Named(new Border(), "CountChip");
        Grid.SetColumn(countChip, 1);
        listToolbar.Children.Add(countChip);
        BindResource(countChip, Border.BackgroundProperty, "Surface2Brush");
        countChip.CornerRadius = new CornerRadius(10);
        countChip.Padding = new Thickness(8, 2, 8, 2);
        countChip.Margin = new Thickness(10, 0, 0, 0);
        countChip.VerticalAlignment = VerticalAlignment.Center;
        // The count chip starts hidden and CountText starts empty.
        countChip.IsVisible = false;
        var countText = Named(new TextBlock(), "CountText");
        countChip.Child = countText;
        countText.FontSize = 12;
        countText.FontWeight = FontWeight.SemiBold;

        var clearButton = Named(new Button(), "ClearButton");
        Grid.SetColumn(clearButton, 3);
        listToolbar.Children.Add(clearButton);
        clearButton.Classes.Add("ghost");
        clearButton.Content = "Limpar";
        clearButton.Margin = new Thickness(0, 0, 6, 0);
        BindResource(clearButton, TemplatedControl.ForegroundProperty, "MutedBrush");

        // The add button's content is a small icon and a label in a horizontal stack. The icon
        // geometry comes from "IconPlus" and is read once.
        var addButton = Named(new Button(), "AddButton");
        Grid.SetColumn(addButton, 4);
        listToolbar.Children.Add(addButton);
        addButton.Classes.Add("soft");
        var addContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        addButton.Content = addContent;
        var addIcon = new PathIcon();
        addContent.Children.Add(addIcon);
        addIcon.Data = StaticResource<Geometry>(window, "IconPlus");
        addIcon.Width = 12;
        addIcon.Height = 12;
        addContent.Children.Add(new TextBlock { Text = "Adicionar" });

        // One Panel stacks the empty hint and the video list in the same cell, and the list is
        // added second so it draws on top. The transparent background, unlike a null one, makes
        // the whole area hit-testable, so drops land on empty space too.
        var dropZone = Named(new Panel(), "DropZone");
        Grid.SetRow(dropZone, 1);
        listSide.Children.Add(dropZone);
        DragDrop.SetAllowDrop(dropZone, true);
        dropZone.Background = Brushes.Transparent;

        var emptyHint = Named(new Panel(), "EmptyHint");
        dropZone.Children.Add(emptyHint);

        var dashedFrame = new Rectangle { RadiusX = 14, RadiusY = 14 };
        emptyHint.Children.Add(dashedFrame);
        BindResource(dashedFrame, Shape.StrokeProperty, "LineBrush");
        dashedFrame.StrokeThickness = 2;
        // Dash lengths scale with the stroke thickness. With thickness 2, the pattern 4, 3 gives 8
        // pixel dashes and 6 pixel gaps around the rounded frame.
        dashedFrame.StrokeDashArray = new AvaloniaList<double> { 4, 3 };
        BindResource(dashedFrame, Shape.FillProperty, "SurfaceBrush");

        var hintContent = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 10
        };
        emptyHint.Children.Add(hintContent);

        // A 56 pixel square with a 28 corner radius, half its side, renders as a circle behind the
        // upload icon.
        var uploadBadge = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28)
        };
        hintContent.Children.Add(uploadBadge);
        BindResource(uploadBadge, Border.BackgroundProperty, "Surface2Brush");
        uploadBadge.HorizontalAlignment = HorizontalAlignment.Center;
        var uploadIcon = new PathIcon();
        uploadBadge.Child = uploadIcon;
        uploadIcon.Data = StaticResource<Geometry>(window, "IconUpload");
        uploadIcon.Width = 22;
        uploadIcon.Height = 22;
        uploadIcon.Foreground = StaticResource<IBrush>(window, "CoralBrush");

        hintContent.Children.Add(new TextBlock
        {
            Text = "Arraste vídeos ou pastas aqui",
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold
        });
        hintContent.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            Text = "MP4, MOV, MKV, AVI, WMV e outros",
            HorizontalAlignment = HorizontalAlignment.Center
        });

        // The list keeps a transparent background so the dashed empty hint behind it stays
        // visible. Multiple selection is allowed. Disabling horizontal scrolling makes rows take
        // the list's width instead of growing past it.
        var videoList = Named(new ListBox(), "VideoList");
        dropZone.Children.Add(videoList);
        videoList.Background = Brushes.Transparent;
        videoList.SelectionMode = SelectionMode.Multiple;
        ScrollViewer.SetHorizontalScrollBarVisibility(videoList, ScrollBarVisibility.Disabled);
        // The template applies only to VideoItem data and ignores both lambda parameters. It asks
        // the window for a fresh row from BuildVideoRow for each realised item.
        videoList.ItemTemplate = new FuncDataTemplate<VideoItem>((_, _) => window.BuildVideoRow());

        // Settings side
        var settingsCard = new Border();
        // The settings card fills body column 1. Only its top-left corner is rounded and only its
        // left and top edges are drawn, since the card's right and bottom sides meet the body's
        // edges.
        Grid.SetColumn(settingsCard, 1);
        body.Children.Add(settingsCard);
        BindResource(settingsCard, Border.BackgroundProperty, "SurfaceBrush");
        settingsCard.CornerRadius = new CornerRadius(16, 0, 0, 0);
        BindResource(settingsCard, Border.BorderBrushProperty, "LineBrush");
        settingsCard.BorderThickness = new Thickness(1, 1, 0, 0);

        // The bitrate and resolution rows size to content. The watermark row gets all remaining
        // height, which the preview then fills.
        var settingsGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Margin = new Thickness(22, 18, 22, 16)
        };
        settingsCard.Child = settingsGrid;

        // Bitrate
        var bitrateSection = new StackPanel { Spacing = 8 };
        settingsGrid.Children.Add(bitrateSection);
        bitrateSection.Children.Add(new TextBlock { Classes = { "label" }, Text = "BITRATE MÁXIMO (KBPS)" });

        var bitrateFrame = new Border();
        bitrateSection.Children.Add(bitrateFrame);
        BindResource(bitrateFrame, Border.BackgroundProperty, "Surface2Brush");
        bitrateFrame.CornerRadius = new CornerRadius(10);
        bitrateFrame.Padding = new Thickness(4);
        // Four equal columns, one per preset. Each ToggleButton's Tag holds the same string as its
        // Content, for example "3500". Each button toggles on its own; nothing here groups them so
        // that only one can be checked.
        var bitrateGrid = new UniformGrid { Columns = 4 };
        Named(bitrateGrid, "BitrateGrid");
        bitrateFrame.Child = bitrateGrid;
        foreach (var bitrate in new[] { "2500", "3500", "4500", "5500" })
        {
            bitrateGrid.Children.Add(new ToggleButton
            {
                Classes = { "seg" },
                Content = bitrate,
                Tag = bitrate
            });
        }

        // Starts with no text and wraps long messages within the card width.
        var bitrateInfo = Named(new TextBlock(), "BitrateInfo");
        bitrateSection.Children.Add(bitrateInfo);
        bitrateInfo.Classes.Add("muted");
        bitrateInfo.TextWrapping = TextWrapping.Wrap;

        // Resolution
        var resolutionSection = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 18, 0, 0)
        };
        Grid.SetRow(resolutionSection, 1);
        settingsGrid.Children.Add(resolutionSection);

        var resolutionHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        resolutionSection.Children.Add(resolutionHeader);
        resolutionHeader.Children.Add(new TextBlock
        {
            Classes = { "label" },
            Text = "RESOLUÇÃO",
            VerticalAlignment = VerticalAlignment.Center
        });

        // A 14 pixel square with a 7 corner radius draws as a small outlined circle holding the
        // "i" mark.
        var infoBadge = new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1)
        };
        resolutionHeader.Children.Add(infoBadge);
        BindResource(infoBadge, Border.BorderBrushProperty, "MutedBrush");
        // A transparent background makes the whole circle, not only its outline, respond to hover,
        // so the resolution tooltip appears anywhere over the badge.
        infoBadge.Background = Brushes.Transparent;
        infoBadge.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(infoBadge, "Todos os vídeos saem neste tamanho, ampliados ou reduzidos, sem esticar: se a proporção for diferente, entram tarjas pretas.");
        var infoMark = new TextBlock
        {
            Text = "i",
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        infoBadge.Child = infoMark;
        BindResource(infoMark, TextBlock.ForegroundProperty, "MutedBrush");

        var resolutionFrame = new Border();
        resolutionSection.Children.Add(resolutionFrame);
        BindResource(resolutionFrame, Border.BackgroundProperty, "Surface2Brush");
        resolutionFrame.CornerRadius = new CornerRadius(10);
        resolutionFrame.Padding = new Thickness(4);
        var resolutionGrid = new UniformGrid { Columns = 2 };
        Named(resolutionGrid, "ResGrid");
        resolutionFrame.Child = resolutionGrid;
        // Each tuple gives the Tag stored on the button ("720" or "1080"), the main label and a
        // smaller dimmed detail text shown beside it.
        foreach (var (tag, label, detail) in new[] { ("720", "720p", "HD"), ("1080", "1080p", "Full HD") })
        {
            var option = new ToggleButton { Classes = { "seg" }, Tag = tag };
            resolutionGrid.Children.Add(option);
            var optionContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            option.Content = optionContent;
            optionContent.Children.Add(new TextBlock { Text = label });
            optionContent.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 11,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        var resolutionSuggest = Named(new Border(), "ResSuggest");
        resolutionSection.Children.Add(resolutionSuggest);
        // Both colours share their lower three bytes and differ only in the leading alpha byte.
        // The background is therefore a fainter tint of the same colour as the border.
        resolutionSuggest.Background = new SolidColorBrush(Color.FromUInt32(0x1AFF6E4D));
        resolutionSuggest.BorderBrush = new SolidColorBrush(Color.FromUInt32(0x55FF6E4D));
        resolutionSuggest.BorderThickness = new Thickness(1);
        resolutionSuggest.CornerRadius = new CornerRadius(8);
        resolutionSuggest.Padding = new Thickness(12, 6, 12, 6);
        // The text takes the star column and wraps. The button sits in an Auto column to its
        // right. The button's negative margins let it extend into the border's padding, so it does
        // not make the strip taller.
        var suggestContent = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        resolutionSuggest.Child = suggestContent;
        var suggestText = Named(new TextBlock(), "ResSuggestText");
        suggestContent.Children.Add(suggestText);
        suggestText.FontSize = 12;
        suggestText.TextWrapping = TextWrapping.Wrap;
        suggestText.VerticalAlignment = VerticalAlignment.Center;
        var suggestButton = Named(new Button(), "ResSuggestButton");
        Grid.SetColumn(suggestButton, 1);
        suggestContent.Children.Add(suggestButton);
        suggestButton.Classes.Add("ghost");
        suggestButton.FontSize = 12;
        suggestButton.Margin = new Thickness(8, -4, -6, -4);
        suggestButton.Foreground = StaticResource<IBrush>(window, "CoralBrush");
        suggestButton.FontWeight = FontWeight.SemiBold;

        // Watermark
        var watermarkSection = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        Grid.SetRow(watermarkSection, 2);
        settingsGrid.Children.Add(watermarkSection);

        var watermarkHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(watermarkHeader, Dock.Top);
        watermarkSection.Children.Add(watermarkHeader);
        watermarkHeader.Children.Add(new TextBlock
        {
            Classes = { "label" },
            Text = "MARCA D'ÁGUA",
            VerticalAlignment = VerticalAlignment.Center
        });
        var watermarkSwitch = Named(new ToggleSwitch(), "WmSwitch");
        Grid.SetColumn(watermarkSwitch, 1);
        watermarkHeader.Children.Add(watermarkSwitch);
        // Clearing both contents removes the on and off labels, so the header shows only the
        // switch itself. The negative margins keep the switch from enlarging the row.
        watermarkSwitch.OnContent = null;
        watermarkSwitch.OffContent = null;
        watermarkSwitch.Margin = new Thickness(0, -8, -10, -8);

        var watermarkPanel = Named(new Grid(), "WmPanel");
        watermarkSection.Children.Add(watermarkPanel);
        // Rows are the file picker row, the size slider row and the preview, which takes the
        // remaining height.
        watermarkPanel.RowDefinitions = new RowDefinitions("Auto,Auto,*");

        // Scales the fixed 336 by 189 card, a 16:9 shape (21 × 16 by 21 × 9), to fit the space
        // left in the panel. Both shrinking and enlarging are allowed, so the preview grows in a
        // tall panel and shrinks in a short one.
        var previewBox = new Viewbox
        {
            Margin = new Thickness(0, 10, 0, 0),
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetRow(previewBox, 2);
        watermarkPanel.Children.Add(previewBox);

        var previewCard = new Border
        {
            Width = 336,
            Height = 189,
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true
        };
        previewBox.Child = previewCard;
        BindResource(previewCard, Border.BackgroundProperty, "PreviewBgBrush");

        var previewLayers = new Grid();
        previewCard.Child = previewLayers;

        // Scales the 1280 by 720 canvas into the 336 by 189 card by a factor of 336 / 1280 =
        // 0.2625, which gives exactly 189 in height. Sizes inside the canvas are therefore in 1280
        // by 720 frame units. For example, the hint's font size of 44 appears at about 11.5 at the
        // card's natural size.
        var canvasBox = new Viewbox { Stretch = Stretch.Uniform };
        previewLayers.Children.Add(canvasBox);
        var previewCanvas = Named(new Grid(), "PreviewCanvas");
        canvasBox.Child = previewCanvas;
        previewCanvas.Width = 1280;
        previewCanvas.Height = 720;
        previewCanvas.Background = new SolidColorBrush(Color.FromUInt32(0xFF000000));

        // The frame image keeps its aspect ratio inside the canvas. Any mismatch shows the
        // canvas's black background as bars.
        var previewFrame = Named(new Image(), "PreviewFrame");
        previewCanvas.Children.Add(previewFrame);
        previewFrame.Stretch = Stretch.Uniform;
        RenderOptions.SetBitmapInterpolationMode(previewFrame, BitmapInterpolationMode.HighQuality);

        var previewHint = Named(new TextBlock(), "PreviewHint");
        previewCanvas.Children.Add(previewHint);
        previewHint.Text = "Selecione um vídeo para pré-visualizar";
        previewHint.Foreground = new SolidColorBrush(Color.FromUInt32(0xFF7A859E));
        previewHint.FontSize = 44;
        previewHint.HorizontalAlignment = HorizontalAlignment.Center;
        previewHint.VerticalAlignment = VerticalAlignment.Center;

        // The watermark image is added after the frame and the hint, so it draws above both within
        // the same canvas.
        var previewWatermark = Named(new Image(), "PreviewWm");
        previewCanvas.Children.Add(previewWatermark);
        previewWatermark.Stretch = Stretch.Uniform;
        RenderOptions.SetBitmapInterpolationMode(previewWatermark, BitmapInterpolationMode.HighQuality);

        // Each tuple gives a control name, its alignment pair and a tooltip. The corner toggles go
        // into previewLayers, not the canvas, so the inner 0.2625 scaling does not shrink them;
        // only the outer preview Viewbox resizes them. Each one sits in a corner of the card above
        // the scaled canvas.
        foreach (var (name, horizontal, vertical, tip) in new[]
        {
            ("CornerTL", HorizontalAlignment.Left, VerticalAlignment.Top, "Superior esquerdo"),
            ("CornerTR", HorizontalAlignment.Right, VerticalAlignment.Top, "Superior direito"),
            ("CornerBL", HorizontalAlignment.Left, VerticalAlignment.Bottom, "Inferior esquerdo"),
            ("CornerBR", HorizontalAlignment.Right, VerticalAlignment.Bottom, "Inferior direito")
        })
        {
            var corner = Named(new ToggleButton(), name);
            previewLayers.Children.Add(corner);
            corner.Classes.Add("corner");
            corner.HorizontalAlignment = horizontal;
            corner.VerticalAlignment = vertical;
            ToolTip.SetTip(corner, tip);
        }

        var watermarkFileRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetRow(watermarkFileRow, 0);
        watermarkPanel.Children.Add(watermarkFileRow);
        var watermarkFileText = Named(new TextBlock(), "WmFileText");
        watermarkFileRow.Children.Add(watermarkFileText);
        watermarkFileText.Classes.Add("muted");
        watermarkFileText.VerticalAlignment = VerticalAlignment.Center;
        // The file name is trimmed with a trailing ellipsis so long names never push the pick
        // button out of its Auto column.
        watermarkFileText.TextTrimming = TextTrimming.CharacterEllipsis;
        watermarkFileText.Text = "Nenhuma imagem";
        ToolTip.SetTip(watermarkFileText, "Clique num dos cantos da pré-visualização para posicionar.");
        var watermarkPickButton = Named(new Button(), "WmPickButton");
        Grid.SetColumn(watermarkPickButton, 1);
        watermarkFileRow.Children.Add(watermarkPickButton);
        watermarkPickButton.Classes.Add("soft");
        watermarkPickButton.Content = "Escolher PNG";
        watermarkPickButton.Margin = new Thickness(10, 0, 0, 0);
        watermarkPickButton.Padding = new Thickness(12, 6, 12, 6);

        var watermarkSizeRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 6, 0, 0)
        };
        Grid.SetRow(watermarkSizeRow, 1);
        watermarkPanel.Children.Add(watermarkSizeRow);
        watermarkSizeRow.Children.Add(new TextBlock
        {
            Text = "Tamanho",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            FontSize = 13
        });
        var watermarkSize = Named(new Slider(), "WmSize");
        Grid.SetColumn(watermarkSize, 1);
        watermarkSizeRow.Children.Add(watermarkSize);
        // The slider is limited to 5 through 40 and snaps to every whole tick, so its value is
        // always an integer in that range.
        watermarkSize.Minimum = 5;
        watermarkSize.Maximum = 40;
        watermarkSize.TickFrequency = 1;
        watermarkSize.IsSnapToTickEnabled = true;
        watermarkSize.Margin = new Thickness(0, -6, 0, -6);
        var watermarkSizeText = Named(new TextBlock(), "WmSizeText");
        Grid.SetColumn(watermarkSizeText, 2);
        watermarkSizeRow.Children.Add(watermarkSizeText);
        // A fixed 38 pixel width for the value text keeps the slider's length steady as the number
        // changes width.
        watermarkSizeText.Width = 38;
        watermarkSizeText.TextAlignment = TextAlignment.Right;
        watermarkSizeText.VerticalAlignment = VerticalAlignment.Center;
        watermarkSizeText.FontWeight = FontWeight.SemiBold;
        watermarkSizeText.FontSize = 13;

        // Footer
        var footer = new Border();
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        BindResource(footer, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(footer, Border.BorderBrushProperty, "LineBrush");
        footer.BorderThickness = new Thickness(0, 1, 0, 0);

        // The thin progress bar takes the top Auto row and the control bar sits below it.
        var footerContent = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        footer.Child = footerContent;

        var totalProgress = Named(new ProgressBar(), "TotalProgress");
        footerContent.Children.Add(totalProgress);
        // With Maximum set to 1, the progress value is a fraction. For example, 0.25 fills a
        // quarter of the bar. The bar is 3 pixels high with square ends on a transparent track.
        totalProgress.Maximum = 1;
        totalProgress.Height = 3;
        totalProgress.MinHeight = 3;
        totalProgress.CornerRadius = new CornerRadius(0);
        totalProgress.Background = Brushes.Transparent;
        totalProgress.VerticalAlignment = VerticalAlignment.Top;

        // Columns are the output folder controls, the star status text, then the cancel and
        // convert buttons on the right.
        var footerBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(20, 12, 20, 12)
        };
        Grid.SetRow(footerBar, 1);
        footerContent.Children.Add(footerBar);

        var outputPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        footerBar.Children.Add(outputPanel);
        outputPanel.Children.Add(new TextBlock
        {
            Text = "Salvar em",
            Classes = { "muted" },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        });

        var outputPickButton = Named(new Button(), "OutputPickButton");
        outputPanel.Children.Add(outputPickButton);
        outputPickButton.Classes.Add("soft");
        outputPickButton.Padding = new Thickness(10, 7, 10, 7);
        // The button's width stays between 120 and 300. Trimming from the leading end keeps the
        // tail of a long folder path, its last folders, visible inside that width.
        outputPickButton.MaxWidth = 300;
        outputPickButton.MinWidth = 120;
        ToolTip.SetTip(outputPickButton, "Alterar a pasta onde os vídeos convertidos são salvos");
        var outputText = Named(new TextBlock(), "OutputText");
        outputPickButton.Content = outputText;
        outputText.FontSize = 12;
        outputText.TextTrimming = TextTrimming.LeadingCharacterEllipsis;

        var outputOpenButton = Named(new Button(), "OutputOpenButton");
        outputPanel.Children.Add(outputOpenButton);
        outputOpenButton.Classes.Add("icon");
        ToolTip.SetTip(outputOpenButton, "Abrir pasta");
        var folderIcon = new PathIcon();
        outputOpenButton.Content = folderIcon;
        folderIcon.Data = StaticResource<Geometry>(window, "IconFolder");
        folderIcon.Width = 15;
        folderIcon.Height = 15;

        // The status text takes the star column and is trimmed with an ellipsis, so long messages
        // never push the action buttons off the bar.
        var statusText = Named(new TextBlock(), "StatusText");
        Grid.SetColumn(statusText, 1);
        footerBar.Children.Add(statusText);
        statusText.Text = "Pronto.";
        statusText.FontSize = 13;
        statusText.VerticalAlignment = VerticalAlignment.Center;
        statusText.TextTrimming = TextTrimming.CharacterEllipsis;
        statusText.Margin = new Thickness(20, 0, 16, 0);

        var cancelButton = Named(new Button(), "CancelButton");
        Grid.SetColumn(cancelButton, 2);
        footerBar.Children.Add(cancelButton);
        cancelButton.Classes.Add("ghost");
        cancelButton.Content = "Cancelar";
        // Cancel starts disabled. It shares the 44 height of the convert button so the two line
        // up.
        cancelButton.IsEnabled = false;
        cancelButton.Height = 44;
        cancelButton.Padding = new Thickness(18, 0, 18, 0);
        cancelButton.VerticalContentAlignment = VerticalAlignment.Center;
        cancelButton.Margin = new Thickness(0, 0, 8, 0);

        // The convert button has a fixed 160 by 44 size, so its width does not change with its
        // label.
        var convertButton = Named(new Button(), "ConvertButton");
        Grid.SetColumn(convertButton, 3);
        footerBar.Children.Add(convertButton);
        convertButton.Classes.Add("primary");
        convertButton.Content = "Converter";
        convertButton.Height = 44;
        convertButton.Width = 160;
        convertButton.FontSize = 15;
        convertButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        convertButton.VerticalContentAlignment = VerticalAlignment.Center;

        // Attaches the scope so name lookups from the window find the registered controls.
        // Complete then marks registration as finished, so every Named call has to run before this
        // point.
        NameScope.SetNameScope(window, nameScope);
        nameScope.Complete();
    }
}
