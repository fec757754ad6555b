/*
 * Turns keyboard input into named command events, filtered by the window that produced the key and
 * by whether focus is in a text-entry control. OnKeyDown finds the source's top-level window and
 * maps it to an input context. It drops keys that the context or a focused text field does not
 * allow, then matches the key and its modifiers to at most one event. OnKeyUp watches only for a
 * double Shift tap. Each raise helper creates fresh args and returns the subscriber's Handled
 * flag, and that flag alone decides whether the key event is marked handled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using EvriTro.Views;
using System;

namespace EvriTro
{
    public class CommandManager
    {
        /// <summary>
        /// Overwritten on every key down, but key up only fills it when it is still null. Key up
        /// therefore judges context by the window of the latest key down.
        /// </summary>
        private TopLevel? _activeTopLevel;
        /// <summary>
        /// Subscribers signal that they acted by setting Handled on the args. With no subscriber,
        /// or one that leaves Handled false, the key keeps routing to the focused control.
        /// </summary>
        public event EventHandler<CommandEventArgs> OnHelp;
        public event EventHandler<CommandEventArgs> OnTogglePrompt;
        public event EventHandler<CommandEventArgs> OnPrevious;
        public event EventHandler<CommandEventArgs> OnNext;
        public event EventHandler<CommandEventArgs> OnFocusSearch;
        public event EventHandler<CommandEventArgs> OnSelectNone;

        // --- Tab switching ---
        public event EventHandler<CommandEventArgs> OnTabBible;
        public event EventHandler<CommandEventArgs> OnTabMemo;
        public event EventHandler<CommandEventArgs> OnTabHymn;
        public event EventHandler<CommandEventArgs> OnTabNewSong;
        public event EventHandler<CommandEventArgs> OnTabGospelSong;
        public event EventHandler<CommandEventArgs> OnTabNext;
        public event EventHandler<CommandEventArgs> OnTabPrev;
        public event EventHandler<CommandEventArgs> OnPageUp;
        public event EventHandler<CommandEventArgs> OnPageDown;
        /// <summary>
        /// Carries the raw Key (D0 to D9 or OemTilde), which is raised only when no modifier is
        /// held.
        /// </summary>
        public event EventHandler<NumberKeyEventArgs> OnNumberKey;
        public event EventHandler<CommandEventArgs> OnProfilePrev;
        public event EventHandler<CommandEventArgs> OnProfileNext;
        /// <summary>
        /// Carries a zero-based profile index taken from the digit, so Alt+1 gives 0 and Alt+9
        /// gives 8.
        /// </summary>
        public event EventHandler<ProfileSwitchEventArgs> OnProfileSwitch;


        /// <summary>
        /// Keys that another handler already marked handled are skipped. Any key or modifier
        /// combination not listed below returns early and leaves Handled untouched.
        /// </summary>
        public void OnKeyDown(KeyEventArgs e)
        {
            if (e.Handled) return;

            bool consumed = false;

            var source = e.Source as IInputElement;
            _activeTopLevel = GetTopLevel(source);

            var context = GetContext(_activeTopLevel);
            // The context and text-focus checks run before any key matching. In a main-window
            // TextBox, for example, plain digits and arrows are blocked so they still reach the
            // text, and only F1, F5, F10 and Ctrl+1 to Ctrl+5 get through.
            if (!IsAllowedInContext(context, e, IsTextInputElement(source))) return;

            switch (e.Key)
            {
                case Key.Up:
                    consumed = Raise(OnPrevious);
                    break;
                case Key.Down:
                    consumed = Raise(OnNext);
                    break;
                case Key.F:
                    // This only tests that Control is among the modifiers, so Ctrl+Shift+F also
                    // focuses search.
                    if ((e.KeyModifiers & KeyModifiers.Control) != KeyModifiers.Control)
                        return;
                    consumed = Raise(OnFocusSearch);
                    break;
                // For each digit row, no modifier raises the number key, Control picks a tab and
                // Alt picks a profile. Exact-match cases mean combinations such as Ctrl+Alt+1 or
                // Shift+1 fall to default and stay unhandled.
                case Key.D1:
                    switch (e.KeyModifiers)
                    {
                        case KeyModifiers.None:
                            consumed = RaiseNumberKey(e.Key);
                            break;
                        case KeyModifiers.Control:
                            consumed = Raise(OnTabBible);
                            break;
                        case KeyModifiers.Alt:
                            consumed = RaiseProfileSwitch(0);
                            break;
                        default:
                            return;
                    }
                    break;
                case Key.D2:
                    switch (e.KeyModifiers)
                    {
                        case KeyModifiers.None:
                            consumed = RaiseNumberKey(e.Key);
                            break;
                        case KeyModifiers.Control:
                            consumed = Raise(OnTabHymn);
                            break;
                        case KeyModifiers.Alt:
                            consumed = RaiseProfileSwitch(1);
                            break;
                        default:
                            return;
                    }
                    break;
                case Key.D3:
                    switch (e.KeyModifiers)
                    {
                        case KeyModifiers.None:
                            consumed = RaiseNumberKey(e.Key);
                            break;
                        case KeyModifiers.Control:
                            consumed = Raise(OnTabNewSong);
                            break;
                        case KeyModifiers.Alt:
                            consumed = RaiseProfileSwitch(2);
                            break;
                        default:
                            return;
                    }
                    break;
                case Key.D4:
                    switch (e.KeyModifiers)
                    {
                        case KeyModifiers.None:
                            consumed = RaiseNumberKey(e.Key);
                            break;
                        case KeyModifiers.Control:
                            consumed = Raise(OnTabGospelSong);
                            break;
                        case KeyModifiers.Alt:
                            consumed = RaiseProfileSwitch(3);
                            break;
                        default:
                            return;
                    }
                    break;
                case Key.D5:
                    switch (e.KeyModifiers)
                    {
                        case KeyModifiers.None:
                            consumed = RaiseNumberKey(e.Key);
                            break;
                        case KeyModifiers.Control:
                            consumed = Raise(OnTabMemo);
                            break;
                        case KeyModifiers.Alt:
                            consumed = RaiseProfileSwitch(4);
                            break;
                        default:
                            return;
                    }
                    break;
                // Digits 6 to 9 have no Control tab binding, so Ctrl+6 returns unhandled.
                case Key.D6:
                    switch (e.KeyModifiers)
                    {
                        case KeyModifiers.None:
                            consumed = RaiseNumberKey(e.Key);
                            break;
                        case KeyModifiers.Alt:
                            consumed = RaiseProfileSwitch(5);
                            break;
                        default:
                            return;
                    }
                    break;
                case Key.D7:
                    switch (e.KeyModifiers)
                    {
                        case KeyModifiers.None:
                            consumed = RaiseNumberKey(e.Key);
                            break;
                        case KeyModifiers.Alt:
                            consumed = RaiseProfileSwitch(6);
                            break;
                        default:
                            return;
                    }
                    break;
                case Key.D8:
                    switch (e.KeyModifiers)
                    {
                        case KeyModifiers.None:
                            consumed = RaiseNumberKey(e.Key);
                            break;
                        case KeyModifiers.Alt:
                            consumed = RaiseProfileSwitch(7);
                            break;
                        default:
                            return;
                    }
                    break;
                case Key.D9:
                    switch (e.KeyModifiers)
                    {
                        case KeyModifiers.None:
                            consumed = RaiseNumberKey(e.Key);
                            break;
                        case KeyModifiers.Alt:
                            consumed = RaiseProfileSwitch(8);
                            break;
                        default:
                            return;
                    }
                    break;
                // These two keys have no tab or profile binding and count only when pressed with
                // no modifier.
                case Key.D0:
                case Key.OemTilde:
                    if (e.KeyModifiers != KeyModifiers.None)
                        return;
                    consumed = RaiseNumberKey(e.Key);
                    break;
                case Key.Tab:
                    // Ctrl+Shift+Tab moves back and Ctrl+Tab moves forward. Other modifiers are
                    // not checked, so Ctrl+Alt+Tab also moves forward.
                    if ((e.KeyModifiers & KeyModifiers.Control) != KeyModifiers.Control)
                        return;
                    consumed = (e.KeyModifiers & KeyModifiers.Shift) == KeyModifiers.Shift
                        ? Raise(OnTabPrev)
                        : Raise(OnTabNext);
                    break;
                // The paging, arrow, F10, F5 and F1 cases ignore modifiers, so Shift+PageUp raises
                // OnPageUp just as PageUp does.
                case Key.PageUp:
                    consumed = Raise(OnPageUp);
                    break;
                case Key.PageDown:
                    consumed = Raise(OnPageDown);
                    break;
                case Key.F10:
                    consumed = Raise(OnHelp);
                    break;
                case Key.F5:
                    consumed = Raise(OnTogglePrompt);
                    break;
                case Key.F1:
                    consumed = Raise(OnSelectNone);
                    break;
                // F3 and F4 step through profiles only when pressed with no modifier held.
                case Key.F3:
                    if (e.KeyModifiers != KeyModifiers.None)
                        return;
                    consumed = Raise(OnProfilePrev);
                    break;
                case Key.F4:
                    if (e.KeyModifiers != KeyModifiers.None)
                        return;
                    consumed = Raise(OnProfileNext);
                    break;
                default:
                    return;
            }

            // Handled is set only when a subscriber claimed the command, so keys no subscriber
            // claimed continue to the control that has focus.
            if (consumed)
                e.Handled = true;
        }


        /// <summary>
        /// Only Shift releases are handled here, and they drive the double-tap detection below.
        /// </summary>
        public void OnKeyUp(KeyEventArgs e)
        {
            if (e.Handled) return;

            bool consumed = false;

            var source = e.Source as IInputElement;
            // The ??= keeps the window recorded by key down and looks it up from the source only
            // when no key down has run yet.
            _activeTopLevel ??= GetTopLevel(source);

            var context = GetContext(_activeTopLevel);
            if (!IsAllowedInContext(context, e, IsTextInputElement(source))) return;

            switch (e.Key)
            {
                case Key.LeftShift:
                case Key.RightShift:
                    // A double tap means the same Shift key is released twice within 500 ms, so
                    // Left then Right does not count. For example, a LeftShift release at 0 ms and
                    // another at 300 ms focus search. The break skips recording, so a third
                    // release at 400 ms is still compared with 0 ms and fires again.
                    if (_lastShiftRelease.Key == e.Key)
                    {
                        if ((DateTime.Now - _lastShiftRelease.Time).TotalMilliseconds < 500)
                        {
                            Serilog.Log.Debug("Double Shift {Key}", e.Key);
                            consumed = Raise(OnFocusSearch);
                            break;
                        }
                    }

                    // This records the release for the next comparison and runs on a first tap, on
                    // a different Shift key, or when the gap is 500 ms or more.
                    _lastShiftRelease.Key = e.Key;
                    _lastShiftRelease.Time = DateTime.Now;
                    break;
                default:
                    return;
            }

            if (consumed)
                e.Handled = true;
        }

        // ========== 헬퍼 ==========

        private bool Raise(EventHandler<CommandEventArgs> handler)
        {
            // A null delegate means nobody subscribed, which counts as not consumed. New args are
            // created on each call so a Handled flag from an earlier key cannot carry over.
            if (handler == null) return false;
            var args = new CommandEventArgs();
            handler(this, args);
            return args.Handled;
        }

        private bool RaiseNumberKey(Key key)
        {
            if (OnNumberKey == null) return false;

            var args = new NumberKeyEventArgs(key);
            OnNumberKey(this, args);
            return args.Handled;
        }


        /// <summary>
        /// The index passes through unchecked, so the subscriber decides what happens when no
        /// profile exists at that position.
        /// </summary>
        private bool RaiseProfileSwitch(int index)
        {
            if (OnProfileSwitch == null) return false;

            var args = new ProfileSwitchEventArgs(index);
            OnProfileSwitch(this, args);
            return args.Handled;
        }

        private static bool IsNavigationKey(Key key) =>
            key == Key.PageUp || key == Key.PageDown || key == Key.Up || key == Key.Down;


        /// <summary>
        /// A null source, or one that is not a Visual, yields a null top level, which GetContext
        /// turns into Unknown and so blocks every command.
        /// </summary>
        private static TopLevel? GetTopLevel(IInputElement? element)
        {
            return element is not Visual visual ? null : TopLevel.GetTopLevel(visual);
        }

        private static InputContext GetContext(TopLevel? top)
        {
            // The arms are tried in order, so the specific window types must come before `not
            // null`. Otherwise Prompt and SearchWindow would be classed as Main.
            return top switch
            {
                Prompt => InputContext.Prompt,
                SearchWindow => InputContext.Search,
                GuideWindow or Setting => InputContext.Modal,
                not null => InputContext.Main,
                _ => InputContext.Unknown,
            };
        }

        private static bool IsAllowedInContext(InputContext context, KeyEventArgs e, bool isTextInput)
        {
            // Search, modal and unknown contexts block every command. Main and Prompt accept all
            // of them, apart from the limits on text-input focus.
            if (context is InputContext.Search or InputContext.Modal or InputContext.Unknown)
                return false;

            return !isTextInput || IsAllowedInTextInput(e);
        }

        /// <summary>
        /// Only the event source's own type is tested, so text controls not listed here get no
        /// text-input filtering.
        /// </summary>
        private static bool IsTextInputElement(IInputElement? element)
        {
            return element is TextBox or AutoCompleteBox or ComboBox or DatePicker or TimePicker;
        }

        private static bool IsAllowedInTextInput(KeyEventArgs e)
        {
            // Because && binds tighter than ||, F1, F5 and F10 pass with any modifiers, and D1 to
            // D5 pass when Control is included. For example, Ctrl+Shift+2 passes this check but is
            // then rejected by the exact-match switch in OnKeyDown.
            return e.Key is Key.F1 or Key.F5 or Key.F10 ||
                   (e.KeyModifiers & KeyModifiers.Control) == KeyModifiers.Control && e.Key is Key.D1 or Key.D2 or Key.D3 or Key.D4 or Key.D5;
        }

        /// <summary>
        /// The defaults are Key.None and DateTime.MinValue, so the first Shift release can never
        /// match the stored key.
        /// </summary>
        private class KeyEventLog
        {
            public Key Key { get; set; }
            public DateTime Time { get; set; }
        }

        KeyEventLog _lastShiftRelease = new KeyEventLog();

        /// <summary>
        /// Prompt behaves like Main for key filtering, and Search, Modal and Unknown all block
        /// commands.
        /// </summary>
        private enum InputContext
        {
            Main,
            Prompt,
            Search,
            Modal,
            Unknown
        }
    }
}
