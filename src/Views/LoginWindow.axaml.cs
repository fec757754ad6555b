using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using EvriTro.ViewModels;
using Serilog;

namespace EvriTro.Views;

public partial class LoginWindow : Window
{
    // The dedicated login ViewModel — set once the window opens and the
    // DataContext holds it; kept so the teardown can unsubscribe from its events.
    private LoginViewModel? _viewModel;

    // Incremented on every copy so an in-flight hint-hide delay can tell it was
    // superseded by a newer copy.
    private int _copyHintGeneration;

    public LoginWindow()
    {
        InitializeComponent();
        Opened += OnOpened;
        Closed += OnClosed;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // Detach first so Start runs at most once for this window.
        Opened -= OnOpened;
        if (DataContext is not LoginViewModel vm) return;

        _viewModel = vm;
        vm.RequestClose += OnRequestClose;
        vm.CopyToClipboardRequested += OnCopyToClipboardRequested;
        vm.Start();
    }

    private void OnRequestClose(bool signedIn)
    {
        // RequestClose can fire from background flows; close on the UI thread.
        Dispatcher.UIThread.Post(() => Close(signedIn));
    }

    /// <summary>
    /// async void: an exception escaping here would go unobserved up the dispatcher, so every
    /// failure is caught and logged instead.
    /// </summary>
    private async void OnCopyToClipboardRequested(string text)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            // No clipboard means no copy and no hint shown.
            if (clipboard is null) return;

            await clipboard.SetTextAsync(text);
            await ShowCopiedHintAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to copy device code to clipboard");
        }
    }

    private async Task ShowCopiedHintAsync()
    {
        var generation = ++_copyHintGeneration;
        CopiedHint.IsVisible = true;
        await Task.Delay(TimeSpan.FromSeconds(1.5));
        // A newer copy bumps the generation during the 1.5 s delay, so only the latest delay hides
        // the hint and an older one cannot cut it short.
        if (generation == _copyHintGeneration)
            CopiedHint.IsVisible = false;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Closed -= OnClosed;
        if (_viewModel is null) return;

        _viewModel.RequestClose -= OnRequestClose;
        _viewModel.CopyToClipboardRequested -= OnCopyToClipboardRequested;
        // The window disposes the view model when it closes, after detaching its handlers.
        _viewModel.Dispose();
        _viewModel = null;
    }
}
