/*
 * Keeps the grid's rows in step with its children by rebuilding them on attach and on each child
 * change, giving every control its own row with a height bound one way to the child's
 * DataContext.RowHeight.
 */
using Avalonia.Controls;
using Avalonia.Data;
using System.Collections.Specialized;
using System.Linq;

namespace EvriTro.Views;

/// <summary>
/// Panel that places each child control in its own row and binds that row's height
/// to the child's DataContext.RowHeight.
/// </summary>
public class PromptSectionItemsPanel : Grid
{
    public PromptSectionItemsPanel()
    {
        Children.CollectionChanged += OnChildrenChanged;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        UpdateRows();
    }

    private void OnChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateRows();
    }

    private void UpdateRows()
    {
        // Rebuilding from scratch leaves no stale rows after removals; three controls get rows 0,
        // 1 and 2 in child order.
        RowDefinitions.Clear();
        int row = 0;
        foreach (var child in Children.OfType<Control>())
        {
            SetRow(child, row++);
            var rowDef = new RowDefinition();
            // Using the child itself as source lets the height follow a replaced DataContext as
            // well as RowHeight updates.
            rowDef.Bind(RowDefinition.HeightProperty, new ReflectionBinding("DataContext.RowHeight")
            {
                Source = child,
                Mode = BindingMode.OneWay
            });
            RowDefinitions.Add(rowDef);
        }
    }
}
