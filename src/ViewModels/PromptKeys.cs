using System;
using System.Collections.Generic;
using System.Linq;

namespace EvriTro.ViewModels;

/// <summary>
/// Identity of a prompt document: the same search result gives an equal key, so an existing
/// document is re-activated instead of added again.
/// </summary>
public interface IPromptKey;

public sealed record HymnKey(int Number) : IPromptKey;

public sealed record NewSongKey(int Number) : IPromptKey;

public sealed record GospelSongKey(string Uuid) : IPromptKey;

/// <summary>
/// A song with chosen verses. Equal when the number and the verse list (in order) are equal.
/// </summary>
public sealed record HymnVersesKey(int Number, List<int> Verses) : IPromptKey
{
    public bool Equals(HymnVersesKey? other)
    {
        if (ReferenceEquals(this, other)) return true;
        return other is not null && Number == other.Number && Verses.SequenceEqual(other.Verses);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Number);
        foreach (var verse in Verses)
        {
            hash.Add(verse);
        }

        return hash.ToHashCode();
    }
}

/// <summary>
/// A new song with chosen verses. Its own type, so it never equals the hymn of the same number.
/// </summary>
public sealed record NewSongVersesKey(HymnVersesKey Selection) : IPromptKey;
