using EvriTro.Models;

namespace EvriTro.Services;

/// <summary>
/// One row a gospel-file import is about to ask whether to replace:
/// a song the user is already carrying and the same song as the
/// incoming file spells it, and whether both have the same content.
/// </summary>
public sealed record GospelDuplicateCandidate(
	GospelSong? Local,
	GospelSong? Server,
	bool ContentIdentical );
