// Handlers of another version of this window, kept as they were. Nothing subscribes them and the
// types they use are not part of this program, so this file is excluded from the build (EvriTro.csproj).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Data;
using Avalonia.Data.Converters;
using EvriTro.Services;
using EvriTro.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using Avalonia.Input;
using Avalonia.Input.Platform;
using EvriTro.Models;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using EvriTro.ViewModels.DialogViewModels;
using EvriTro.Construction;
using EvriTro.Controls;
using EvriTro.Converters;
using EvriTro.Helpers;
using EvriTro.ViewModels.PopupViewModels;
using EvriTro.Views.PopupViews;

namespace EvriTro.Views;

public partial class MainWindow : GlobalKeyHandlerWindow
{
    // Events
    private async void EditPrompt_OnClick(object? sender, RoutedEventArgs e)
    {
        // The button's Tag carries the prompt item; any other sender or tag ends the handler
        // without action.
        if (sender is not Button button || button.Tag is not PromptItemViewModel vm)
            return;

        try
        {
            // The dialog is shown over the top-level window that holds this control.
            var window = TopLevel.GetTopLevel(this) as Window;
            // Anything that is not a memo is passed to the dialog with the type "hymn".
            var dialogViewModel = new EditPromptDialogViewModel(
                itemId: vm.Id,
                itemType: vm.IsMemo
                    ? "memo"
                    : "hymn",
                title: vm.Title,
                content: vm.Content);

            var result = await EditPromptDialog.ShowDialog(window!, dialogViewModel);

            // Title and Content are copied back only when the dialog returns true; cancelling
            // leaves the item unchanged.
            if (result)
            {
                vm.Title = dialogViewModel.Title;
                vm.Content = dialogViewModel.Content;
            }
        }
        catch (Exception ex)
        {           
            // Errors from building or showing the dialog are reported through ShowError instead of
            // being propagated.
            ShowError(ex, "프롬프트 수정", "프롬프트 수정에서 예기치 않은 오류가 발생했습니다.");
        }
    }
    private async void DeletePrompt_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            button.Tag is not PromptItemViewModel vm ||
            PromptList.ItemsSource is not System.Collections.IEnumerable en)
        {
            return;
        }

        // The owning section is found by scanning the prompt list's sections for one whose Items
        // hold this item. Then the document whose PromptVersesVM contains that section is found.
        var viewModels = en.OfType<PromptSectionViewModel>().ToList();
        var sectionVm = viewModels.FirstOrDefault(s => s.Items.Contains(vm));

        if (sectionVm == null)
        {
            return;
        }

        // Find document containing this prompt item
        var doc = Documents.Items.FirstOrDefault(d => d.PromptVersesVM.Any(p => p == sectionVm));
        if (doc == null)
        {
            return;
        }

        // The item leaves the visible section before the document is changed, and it stays removed
        // even if the later steps fail.
        sectionVm.Items.Remove(vm);

        try
        {
            // Remove from in-memory doc immediately
            RemoveItemFromDoc(doc, vm.Id, vm.IsMemo);
            // The removal is saved without awaiting, so the handler does not wait for the save to
            // finish.
            _ = DataPersistenceService.RemovePromptAsync(doc);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            ShowError(ex, "프롬프트 삭제", "프롬프트 삭제 중 오류가 발생했습니다.");
        }
    }
    private void AddPromptData_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || 
            button.Tag is not BibleVerse bibleVerse || 
            DataContext is not MainWindowViewModel vm)
        {
            return;
        }
        // Passes the verse's Bible row id and verse number as a tuple to the view model's command.
        vm.AddPromptDataCommand.Execute((bibleVerse.BibleRowId, bibleVerse.VerseNumber));
    }
    private async void ContentPanel_OnRemoved(object? sender, RoutedEventArgs e)
    {
        var tabContent = ContentPanel.TabContentControl.Content as PageHostControl;
        var document = ContentPanel.SelectedItem;

        if (tabContent is null || document is null)
        {
            return;
        }

        // A document with card content asks for confirmation first. Declining, or closing the
        // dialog with a null result, keeps the document open.
        if (document.HasCardContent)
        {
            var window = TopLevel.GetTopLevel(this) as Window;
            var result = await ConfirmationDialog.ShowDialog<bool?>(window!,
                "문서 닫기 확인",
                "PDF 보기 상태가 닫히며 현재 문서도 닫습니다. 계속하시겠습니까?");

            if (result is not true)
                return;

            if (document.CardViewModel is { } card)
            {
                // The card is archived first, and then the selected reader's tab is removed by its
                // index in TabViewModels.
                await DocumentCardStore.ArchiveCardAsync(document, card);

                if (card.SelectedReader is { } reader)
                {
                    var index = document.CardViewModel.TabViewModels.IndexOf(reader);
                    document.CardViewModel.RemoveViewModel(index);
                }
            }
        }
        
        // The page host is closed, the tab is dropped from the container, the document deletion is
        // started without awaiting, and then the data is saved.
        tabContent.Close();
        // Ensure the document is removed from the tab container
        ContentPanel.CloseSelectedItem();
        _ = Documents.DeleteDocumentAsync(document);
        await SaveData();
    }
    private void ContentPanel_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Passes true when nothing is selected or the selected document has no card content, and
        // false only when it has card content.
        _ = HideOrShowBibleAreaAsync(ContentPanel.SelectedItem?.HasCardContent != true);
    }
}
