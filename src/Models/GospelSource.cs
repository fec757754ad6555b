/*
 * Defines GospelSource, a two-value choice between Server and Local.
 */
namespace EvriTro.Models;

public enum GospelSource
{
    /// <summary>
    /// Value 0, so an unset GospelSource field defaults to Server.
    /// </summary>
    Server,
    Local,
}
