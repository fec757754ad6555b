using Avalonia.Controls;
using Avalonia.Interactivity;
using EvriTro.ViewModels;

namespace EvriTro.Views;

/// <summary>
/// 복음성가 서버 등록 요청 동의 창.
/// ShowDialog&lt;bool&gt;()로 호출하며, true 반환 시 저작권 동의 완료.
/// </summary>
public partial class GospelCopyrightConsentWindow : Window
{
    public GospelCopyrightConsentWindow() => InitializeComponent();

    private void AgreeButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Without the expected view model there is nothing to check, so the dialog returns false.
        if (DataContext is not GospelCopyrightConsentViewModel vm)
        {
            Close(false);
            return;
        }

        // A failed check keeps the dialog open.
        if (!vm.Validate())
            return;

        Close(true);
    }

    private void CancelButton_OnClick(object? sender, RoutedEventArgs e)
        => Close(false);
}
