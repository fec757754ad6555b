/*
 * Groups Expander controls by a string key so that expanding one collapses the rest of its group,
 * and collapsing the only expanded one re-expands it. Setting the Group attached property adds the
 * expander to a static registry of weak references and hooks its Expanded event, while a class
 * handler watches IsExpanded on every Expander. Detaching from the visual tree drops the expander
 * from its group until it is attached again. Null or empty group names mean no group.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace EvriTro.Views.Behaviors;

public static class ExpanderGroupBehavior
{
    public static readonly AttachedProperty<string> GroupProperty =
        AvaloniaProperty.RegisterAttached<Expander, string>("Group", typeof(ExpanderGroupBehavior));

    /// <summary>
    /// Shared by all windows, with ordinal keys, so "Main" and "main" are separate groups. The weak
    /// references keep the registry from holding expanders alive.
    /// </summary>
    private static readonly Dictionary<string, List<WeakReference<Expander>>> GroupExpanders =
        new(StringComparer.Ordinal);

    static ExpanderGroupBehavior()
    {
        GroupProperty.Changed.AddClassHandler<Expander>(OnGroupChanged);
        Expander.IsExpandedProperty.Changed.AddClassHandler<Expander>(OnIsExpandedChanged);
    }

    public static void SetGroup(AvaloniaObject element, string value)
    {
        element.SetValue(GroupProperty, value);
    }

    public static string? GetGroup(AvaloniaObject element)
    {
        return element.GetValue(GroupProperty);
    }

    private static void OnGroupChanged(Expander sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Leaving the old group first keeps a move between groups from listing the expander under
        // both.
        if (e.OldValue is string oldGroup && !string.IsNullOrEmpty(oldGroup))
        {
            sender.RemoveHandler(Expander.ExpandedEvent, ExpandedHandler);
            UnregisterExpander(sender, oldGroup);
        }

        if (e.NewValue is string newGroup && !string.IsNullOrEmpty(newGroup))
        {
            sender.AddHandler(Expander.ExpandedEvent, ExpandedHandler,
                RoutingStrategies.Bubble);
            RegisterExpander(sender, newGroup);
        }
    }

    /// <summary>
    /// Collapses every other live member of the source's group. Each collapse runs
    /// OnIsExpandedChanged, which leaves that member collapsed as long as the source reads as
    /// expanded.
    /// </summary>
    private static void ExpandedHandler(object? sender, RoutedEventArgs e)
    {
        if (sender is not Expander source) return;

        var group = source.GetValue(GroupProperty);
        if (string.IsNullOrEmpty(group)) return;

        foreach (var expander in EnumerateGroupExpanders(group))
        {
            if (expander == source) continue;
            expander.IsExpanded = false;
        }
    }

    /// <summary>
    /// Acts only on collapses of grouped expanders. Example: A is the only expanded member of a
    /// group with B and C. Collapsing A finds neither B nor C expanded, so A is set back to true
    /// and the group never ends with all closed.
    /// </summary>
    private static void OnIsExpandedChanged(Expander expander, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.NewValue is not bool isExpanded || isExpanded)
            return;

        var group = expander.GetValue(GroupProperty);
        if (string.IsNullOrEmpty(group)) return;

        foreach (var other in EnumerateGroupExpanders(group))
        {
            if (other == expander) continue;
            if (other.IsExpanded) return;
        }

        expander.IsExpanded = true;
    }

    private static void RegisterExpander(Expander expander, string group)
    {
        if (!GroupExpanders.TryGetValue(group, out var list))
        {
            list = new List<WeakReference<Expander>>();
            GroupExpanders[group] = list;
        }

        // Prunes collected targets before the duplicate check so dead entries do not accumulate.
        list.RemoveAll(wr => !wr.TryGetTarget(out _));

        if (!list.Exists(wr => wr.TryGetTarget(out var e) && e == expander))
        {
            list.Add(new WeakReference<Expander>(expander));
        }

        // Removing before adding keeps exactly one detach subscription when an expander is
        // registered again.
        expander.DetachedFromVisualTree -= ExpanderOnDetached;
        expander.DetachedFromVisualTree += ExpanderOnDetached;
    }

    private static void UnregisterExpander(Expander expander, string group)
    {
        if (GroupExpanders.TryGetValue(group, out var list))
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (!list[i].TryGetTarget(out var e) || e == expander)
                    list.RemoveAt(i);
            }
            if (list.Count == 0)
                GroupExpanders.Remove(group);
        }
        expander.DetachedFromVisualTree -= ExpanderOnDetached;
    }

    private static IEnumerable<Expander> EnumerateGroupExpanders(string group)
    {
        if (!GroupExpanders.TryGetValue(group, out var list))
            yield break;

        // Walks backwards so RemoveAt of a dead entry does not shift the indices still to be
        // visited.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            if (list[i].TryGetTarget(out var expander))
                yield return expander;
            else
                list.RemoveAt(i);
        }
    }

    private static void ExpanderOnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not Expander expander) return;

        var group = expander.GetValue(GroupProperty);
        if (string.IsNullOrEmpty(group)) return;

        UnregisterExpander(expander, group);
        // Attached again later (a tab switched back, a container reused), it rejoins its group.
        expander.AttachedToVisualTree += ExpanderOnAttached;
    }

    private static void ExpanderOnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not Expander expander) return;
        // One-shot: the handler removes itself, and RegisterExpander restores the detach
        // subscription.
        expander.AttachedToVisualTree -= ExpanderOnAttached;

        var group = expander.GetValue(GroupProperty);
        if (!string.IsNullOrEmpty(group))
            RegisterExpander(expander, group);
    }
}
