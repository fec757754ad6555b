/*
 * Builds the main window's whole visual tree in code. It lays out a title bar, a toolbar, update
 * and restart banners, an active-document banner, and the prompt-section list beside the content
 * panel, separated by a draggable column splitter. Most controls bind by property-path strings
 * against the window's DataContext. Colors come from resource keys through BindResource, which
 * also accepts Color resources. Named controls are stored in fields and registered in a NameScope
 * at the end, so they can be looked up by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Data;
using Avalonia.Data.Converters;
using EvriTro.Services;
using EvriTro.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace EvriTro.Views;

public partial class MainWindow : GlobalKeyHandlerWindow
{
    // Named controls
    private Button LoginButton = null!;
    /// <summary>
    /// These fields are assigned only in InitializeComponent; null! defers the non-null guarantee
    /// until that method has run.
    /// </summary>
    private Button LogoutButton = null!;
    private ToggleButton AutoCopyToggle = null!;
    private Grid PromptModeGrid = null!;
    private ContentPanel ContentPanel = null!;

    // AppSettings
    public bool IsAutoCopyEnabled => AppServices.Settings.AutoCopyToClipboard;

    // Layout
    private void InitializeComponent()
    {
        var invertBoolConverter = new InvertBoolConverter();
        var hasActiveDocumentConverter = new NullToBoolConverter();
        var missingActiveDocumentConverter = new NullToBoolConverter { Invert = true };
        var fourLineConverter = new MaxLinesConverter { MaxLines = 4 };

        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://EvriTro/Assets/icon.ico")));
        Title = "";
        WindowDecorations = WindowDecorations.Full;
        ExtendClientAreaToDecorationsHint = true;

        Styles.Add(new Style(x => x.OfType<Expander>().Class("Stretched"))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(5)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Expander>().Class("Stretched").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(3)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Expander>().Class("Stretched").Descendant().OfType<ListBoxItem>().Descendant().OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)),
            }
        });

        Resources.Add("HasActiveDocumentConverter", hasActiveDocumentConverter);
        Resources.Add("MissingActiveDocumentConverter", missingActiveDocumentConverter);
        AddPromptSectionResources(Resources);

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,*"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto,3*"),
        };
        Content = root;

        // Title bar
        var titleBar = new Grid { Height = 32 };
        Grid.SetRow(titleBar, 0);
        Grid.SetColumnSpan(titleBar, 3);
        root.Children.Add(titleBar);

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 0, 140, 0),
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        titleBar.Children.Add(titlePanel);

        var titleText = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        BindTo(titleText, TextBlock.TextProperty, "TitleText");
        titlePanel.Children.Add(titleText);

        titlePanel.Children.Add(CreateTitleSeparator("SubtitleText"));

        var subtitleText = new TextBlock
        {
            Opacity = 0.85,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 240,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        BindTo(subtitleText, TextBlock.TextProperty, "SubtitleText");
        BindTo(subtitleText, Visual.IsVisibleProperty, "SubtitleText", StringConverters.IsNotNullOrEmpty);
        titlePanel.Children.Add(subtitleText);

        titlePanel.Children.Add(CreateTitleSeparator("StatusText"));

        var statusText = new TextBlock { Opacity = 0.85, VerticalAlignment = VerticalAlignment.Center };
        BindTo(statusText, TextBlock.TextProperty, "StatusText");
        BindTo(statusText, Visual.IsVisibleProperty, "StatusText", StringConverters.IsNotNullOrEmpty);
        titlePanel.Children.Add(statusText);

        // Toolbar
        var toolbar = new Grid
        {
            Margin = new Thickness(10),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        Grid.SetRow(toolbar, 1);
        Grid.SetColumn(toolbar, 0);
        Grid.SetColumnSpan(toolbar, 3);
        root.Children.Add(toolbar);

        var leftTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(leftTools, 0);
        toolbar.Children.Add(leftTools);

        var searchButton = new Button { Content = CreateIconContent(Symbol.Search, "검색") };
        searchButton.Click += SearchButton_OnClick;
        BindTo(searchButton, InputElement.IsEnabledProperty, "IsSearchEnabled");
        BindTo(searchButton, ToolTip.TipProperty, "SearchToolTip");
        ToolTip.SetShowOnDisabled(searchButton, true);
        leftTools.Children.Add(searchButton);

        var guideButton = new Button { Content = CreateIconContent(Symbol.BookQuestionMark, "가이드(F10)") };
        guideButton.Click += Guide_OnClick;
        BindTo(guideButton, ToolTip.TipProperty, "GuideToolTip");
        leftTools.Children.Add(guideButton);

        var promptButton = new Button { Content = CreateIconContent(Symbol.Presenter, "프롬프트 토글") };
        promptButton.Click += Prompt_OnClick;
        BindTo(promptButton, ToolTip.TipProperty, "PromptToggleToolTip");
        leftTools.Children.Add(promptButton);

        var settingsButton = new Button { Content = CreateIconContent(Symbol.Settings, "설정") };
        settingsButton.Click += Setting_OnClick;
        ToolTip.SetTip(settingsButton, "설정 열기");
        leftTools.Children.Add(settingsButton);

        var rightTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(rightTools, 2);
        toolbar.Children.Add(rightTools);

        var loginText = new TextBlock();
        BindTo(loginText, TextBlock.TextProperty, "LoginButtonText");
        LoginButton = new Button { Name = "LoginButton", Content = CreateIconContent(Symbol.Person, loginText) };
        LoginButton.Click += LoginButton_OnClick;
        BindTo(LoginButton, Visual.IsVisibleProperty, "IsLoggedIn", invertBoolConverter);
        ToolTip.SetTip(LoginButton, "로그인");
        rightTools.Children.Add(LoginButton);

        var userNameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.85,
            MaxWidth = 200,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        BindTo(userNameText, TextBlock.TextProperty, "UserDisplayName");
        BindTo(userNameText, Visual.IsVisibleProperty, "IsLoggedIn");
        BindTo(userNameText, ToolTip.TipProperty, "UserDisplayName");
        rightTools.Children.Add(userNameText);

        LogoutButton = new Button { Name = "LogoutButton", Content = CreateIconContent(Symbol.PersonArrowLeft, "로그아웃") };
        LogoutButton.Click += LogoutButton_OnClick;
        BindTo(LogoutButton, Visual.IsVisibleProperty, "IsLoggedIn");
        ToolTip.SetTip(LogoutButton, "로그아웃");
        rightTools.Children.Add(LogoutButton);

        AutoCopyToggle = new ToggleButton { Name = "AutoCopyToggle", Content = CreateIconContent(Symbol.Copy, "자동 복사") };
        AutoCopyToggle.IsCheckedChanged += AutoCopyToggle_OnIsCheckedChanged;
        ToolTip.SetTip(AutoCopyToggle, "성경 절 선택 시 자동으로 클립보드에 복사");
        rightTools.Children.Add(AutoCopyToggle);

        var clearDocumentsItem = new MenuItem
        {
            Header = "모든 문서 삭제",
            Icon = new SymbolIcon { Symbol = Symbol.Delete, FontSize = 16 },
        };
        clearDocumentsItem.Click += ClearDocuments_OnClick;
        BindResource(clearDocumentsItem, TemplatedControl.ForegroundProperty, "DangerForegroundBrush");
        var moreFlyout = new MenuFlyout();
        moreFlyout.Items.Add(clearDocumentsItem);

        var moreButton = new Button
        {
            Margin = new Thickness(12, 0, 0, 0),
            Flyout = moreFlyout,
            Content = CreateIconContent(Symbol.MoreHorizontal, "더 보기"),
        };
        ToolTip.SetTip(moreButton, "추가 작업");
        rightTools.Children.Add(moreButton);

        // Update banner
        var updateBanner = CreateBanner(2, "UpdateBannerBackgroundBrush");
        BindTo(updateBanner, Visual.IsVisibleProperty, "IsUpdateAvailable");
        root.Children.Add(updateBanner);

        var updateGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        updateBanner.Child = updateGrid;

        var updateTextPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(updateTextPanel, 0);
        updateGrid.Children.Add(updateTextPanel);

        var updateTitle = new TextBlock { FontWeight = FontWeight.SemiBold, Text = "데이터베이스 업데이트가 있습니다." };
        BindResource(updateTitle, TextBlock.ForegroundProperty, "UpdateBannerTitleBrush");
        BindTo(updateTitle, Visual.IsVisibleProperty, "IsDownloadingUpdate", invertBoolConverter);
        updateTextPanel.Children.Add(updateTitle);

        var updateVersion = new TextBlock { FontSize = 12 };
        BindResource(updateVersion, TextBlock.ForegroundProperty, "UpdateBannerBodyBrush");
        BindTo(updateVersion, Visual.IsVisibleProperty, "IsDownloadingUpdate", invertBoolConverter);
        BindTo(updateVersion, TextBlock.TextProperty, "LatestUpdate.LatestVersion", stringFormat: "최신 버전 v{0}");
        updateTextPanel.Children.Add(updateVersion);

        var downloadTitle = new TextBlock { FontWeight = FontWeight.SemiBold };
        BindResource(downloadTitle, TextBlock.ForegroundProperty, "UpdateBannerTitleBrush");
        BindTo(downloadTitle, Visual.IsVisibleProperty, "IsDownloadingUpdate");
        BindTo(downloadTitle, TextBlock.TextProperty, "DownloadingItemName", stringFormat: "{0} 다운로드 중...");
        updateTextPanel.Children.Add(downloadTitle);

        var downloadProgress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 6,
            Margin = new Thickness(0, 4, 0, 0),
        };
        BindTo(downloadProgress, RangeBase.ValueProperty, "DownloadProgress");
        BindTo(downloadProgress, ProgressBar.IsIndeterminateProperty, "IsDownloadProgressIndeterminate");
        BindTo(downloadProgress, Visual.IsVisibleProperty, "IsDownloadingUpdate");
        updateTextPanel.Children.Add(downloadProgress);

        var performUpdateButton = CreateBannerButton("업데이트", 1, PerformUpdate_OnClick, isAccent: true);
        BindTo(performUpdateButton, Visual.IsVisibleProperty, "IsDownloadingUpdate", invertBoolConverter);
        updateGrid.Children.Add(performUpdateButton);

        var dismissUpdateButton = CreateBannerButton("나중에", 2, DismissUpdate_OnClick, isAccent: false);
        BindTo(dismissUpdateButton, Visual.IsVisibleProperty, "IsDownloadingUpdate", invertBoolConverter);
        updateGrid.Children.Add(dismissUpdateButton);

        // Restart banner
        var restartBanner = CreateBanner(3, "UpdateBannerBackgroundBrush");
        BindTo(restartBanner, Visual.IsVisibleProperty, "IsRestartRequired");
        root.Children.Add(restartBanner);

        var restartGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        restartBanner.Child = restartGrid;

        var restartTextPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(restartTextPanel, 0);
        restartGrid.Children.Add(restartTextPanel);

        var restartTitle = new TextBlock { FontWeight = FontWeight.SemiBold, Text = "업데이트 적용 완료" };
        BindResource(restartTitle, TextBlock.ForegroundProperty, "UpdateBannerTitleBrush");
        restartTextPanel.Children.Add(restartTitle);

        var restartBody = new TextBlock { FontSize = 12, Text = "새 데이터는 다음 실행 시부터 사용됩니다." };
        BindResource(restartBody, TextBlock.ForegroundProperty, "UpdateBannerBodyBrush");
        restartTextPanel.Children.Add(restartBody);

        restartGrid.Children.Add(CreateBannerButton("지금 재시작", 1, RestartNow_OnClick, isAccent: true));
        restartGrid.Children.Add(CreateBannerButton("나중에", 2, DismissRestart_OnClick, isAccent: false));

        // Active document banner
        var activeDocumentBanner = CreateBanner(4, "ActiveDocBannerBackgroundBrush");
        root.Children.Add(activeDocumentBanner);

        var activeDocumentGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        activeDocumentBanner.Child = activeDocumentGrid;

        var activeDocumentPanel = new StackPanel();
        BindTo(activeDocumentPanel, StyledElement.DataContextProperty, "ActiveDocument");
        BindTo(activeDocumentPanel, Visual.IsVisibleProperty, "", hasActiveDocumentConverter);
        activeDocumentGrid.Children.Add(activeDocumentPanel);

        var activeDocumentHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        activeDocumentPanel.Children.Add(activeDocumentHeader);

        var activeDocumentLabel = new TextBlock { Text = "활성 문서", FontWeight = FontWeight.SemiBold };
        BindResource(activeDocumentLabel, TextBlock.ForegroundProperty, "ActiveDocBannerLabelBrush");
        activeDocumentHeader.Children.Add(activeDocumentLabel);

        var activeDocumentTitle = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        BindTo(activeDocumentTitle, TextBlock.TextProperty, "Title");
        BindResource(activeDocumentTitle, TextBlock.ForegroundProperty, "ActiveDocBannerTitleBrush");
        activeDocumentHeader.Children.Add(activeDocumentTitle);

        var activeDocumentSubtitle = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        BindTo(activeDocumentSubtitle, TextBlock.TextProperty, "Subtitle");
        BindResource(activeDocumentSubtitle, TextBlock.ForegroundProperty, "ActiveDocBannerSecondaryBrush");
        BindTo(activeDocumentSubtitle, Visual.IsVisibleProperty, "Subtitle", StringConverters.IsNotNullOrEmpty);
        activeDocumentHeader.Children.Add(activeDocumentSubtitle);

        var activeDocumentBody = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        activeDocumentPanel.Children.Add(activeDocumentBody);

        var activeDocumentPreview = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 4,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        BindTo(activeDocumentPreview, TextBlock.TextProperty, "Preview", fourLineConverter);
        BindResource(activeDocumentPreview, TextBlock.ForegroundProperty, "ActiveDocBannerBodyBrush");
        activeDocumentBody.Children.Add(activeDocumentPreview);

        var activeDocumentModified = new TextBlock { FontSize = 11, Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(activeDocumentModified, 1);
        BindTo(activeDocumentModified, TextBlock.TextProperty, "LastModifiedText");
        BindResource(activeDocumentModified, TextBlock.ForegroundProperty, "ActiveDocBannerSecondaryBrush");
        activeDocumentBody.Children.Add(activeDocumentModified);

        var noActiveDocumentText = new TextBlock
        {
            Text = "활성화된 문서가 없습니다.",
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(noActiveDocumentText, 0);
        BindResource(noActiveDocumentText, TextBlock.ForegroundProperty, "ActiveDocBannerSecondaryBrush");
        BindTo(noActiveDocumentText, Visual.IsVisibleProperty, "ActiveDocument", missingActiveDocumentConverter);
        activeDocumentGrid.Children.Add(noActiveDocumentText);

        var openPromptButton = new Button
        {
            Content = "프롬프트 열기",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        Grid.SetColumn(openPromptButton, 1);
        openPromptButton.Click += Prompt_OnClick;
        BindResource(openPromptButton, TemplatedControl.BackgroundProperty, "ActiveDocBannerButtonBackgroundBrush");
        BindResource(openPromptButton, TemplatedControl.ForegroundProperty, "ActiveDocBannerButtonForegroundBrush");
        activeDocumentGrid.Children.Add(openPromptButton);

        // Prompt sections
        PromptModeGrid = new Grid { Name = "PromptModeGrid", Margin = new Thickness(5) };
        Grid.SetRow(PromptModeGrid, 5);
        Grid.SetColumn(PromptModeGrid, 0);
        root.Children.Add(PromptModeGrid);

        var promptSections = new ItemsControl
        {
            ItemsPanel = CreatePromptSectionItemsPanel(),
            ItemTemplate = new FuncDataTemplate<PromptSectionViewModel>((_, _) => CreatePromptSectionExpander()),
        };
        BindTo(promptSections, ItemsControl.ItemsSourceProperty, "PromptSections");
        PromptModeGrid.Children.Add(promptSections);

        var splitter = new GridSplitter { Width = 5, ResizeDirection = GridResizeDirection.Columns };
        Grid.SetRow(splitter, 5);
        Grid.SetColumn(splitter, 1);
        BindResource(splitter, TemplatedControl.BackgroundProperty, "SystemChromeHighColor");
        root.Children.Add(splitter);

        ContentPanel = new ContentPanel { Name = "ContentPanel" };
        Grid.SetRow(ContentPanel, 5);
        Grid.SetColumn(ContentPanel, 2);
        root.Children.Add(ContentPanel);

        var nameScope = new NameScope();
        nameScope.Register("LoginButton", LoginButton);
        nameScope.Register("LogoutButton", LogoutButton);
        nameScope.Register("AutoCopyToggle", AutoCopyToggle);
        nameScope.Register("PromptModeGrid", PromptModeGrid);
        nameScope.Register("ContentPanel", ContentPanel);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Path strings are resolved against the target's DataContext at runtime, so a misspelled path
    /// is not caught at compile time.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path,
        IValueConverter? converter = null, string? stringFormat = null) =>
        target.Bind(property, new Binding(path) { Converter = converter, StringFormat = stringFormat });

    /// <summary>
    /// Follows the resource by key, so the property updates when the resource changes. A Color
    /// value is wrapped in an immutable brush and any other value passes through unchanged, so a
    /// key may hold either a Color or a brush.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key,
            value => value is Color color ? new ImmutableSolidColorBrush(color) : value));

    private static TextBlock CreateTitleSeparator(string visibilityPath)
    {
        var separator = new TextBlock { Text = "·", Opacity = 0.5, VerticalAlignment = VerticalAlignment.Center };
        BindTo(separator, Visual.IsVisibleProperty, visibilityPath, StringConverters.IsNotNullOrEmpty);
        return separator;
    }

    private static StackPanel CreateIconContent(Symbol symbol, string text) =>
        CreateIconContent(symbol, new TextBlock { Text = text });

    /// <summary>
    /// This overload changes the given label's alignment, so callers can pass a TextBlock that is
    /// already bound, as the login button does.
    /// </summary>
    private static StackPanel CreateIconContent(Symbol symbol, TextBlock label)
    {
        label.VerticalAlignment = VerticalAlignment.Center;
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        panel.Children.Add(new SymbolIcon { Symbol = symbol, FontSize = 16 });
        panel.Children.Add(label);
        return panel;
    }

    /// <summary>
    /// Each banner spans all three root columns in its row: row 2 is the update banner, row 3 the
    /// restart banner and row 4 the active-document banner.
    /// </summary>
    private static Border CreateBanner(int row, string backgroundKey)
    {
        var banner = new Border
        {
            Margin = new Thickness(10, 0, 10, 10),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(6),
        };
        Grid.SetRow(banner, row);
        Grid.SetColumn(banner, 0);
        Grid.SetColumnSpan(banner, 3);
        BindResource(banner, Border.BackgroundProperty, backgroundKey);
        return banner;
    }

    /// <summary>
    /// Only accent buttons get themed colors and a right margin of 6, which separates them from the
    /// next button.
    /// </summary>
    private static Button CreateBannerButton(string content, int column, EventHandler<RoutedEventArgs> onClick, bool isAccent)
    {
        var button = new Button { Content = content, Padding = new Thickness(12, 4) };
        Grid.SetColumn(button, column);
        button.Click += onClick;
        if (isAccent)
        {
            BindResource(button, TemplatedControl.BackgroundProperty, "UpdateBannerAccentBackgroundBrush");
            BindResource(button, TemplatedControl.ForegroundProperty, "UpdateBannerAccentForegroundBrush");
            button.Margin = new Thickness(0, 0, 6, 0);
        }
        return button;
    }
}
