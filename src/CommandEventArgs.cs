using System;
using Avalonia.Input;

namespace EvriTro;

/// <summary>
/// Args of a command raised by <see cref="CommandManager"/>. A subscriber sets Handled to claim the key.
/// </summary>
public class CommandEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

/// <summary>
/// A plain digit (or tilde) key press; Key is the raw key (D0..D9, OemTilde).
/// </summary>
public class NumberKeyEventArgs : EventArgs
{
    public NumberKeyEventArgs(Key key)
    {
        Key = key;
    }

    public Key Key { get; }
    public bool Handled { get; set; }
}

/// <summary>
/// Alt+1..9: jump to the profile at the zero-based Index.
/// </summary>
public class ProfileSwitchEventArgs : EventArgs
{
    public ProfileSwitchEventArgs(int index)
    {
        Index = index;
    }

    public int Index { get; }
    public bool Handled { get; set; }
}
