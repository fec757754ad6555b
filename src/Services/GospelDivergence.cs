/*
 * Names five divergence cases: none, local only, server only, both, or unknown.
 */
namespace EvriTro.Services;

public enum GospelDivergence
{
    None,
    LocalOnly,
    ServerOnly,
    Both,
    Unknown,
}
