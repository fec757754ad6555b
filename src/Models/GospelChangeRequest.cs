using System;

namespace EvriTro.Models;

/// <summary>
/// Wire values for <see cref="GospelChangeRequestType"/>.
/// </summary>
public static class GospelChangeRequestTypes
{
    public const string Create = "create";
    public const string Update = "update";

    public static string ToWire(this GospelChangeRequestType type) =>
        type == GospelChangeRequestType.Update ? Update : Create;

    /// <summary>
    /// Reads a stored wire value back. Anything unrecognised is Create.
    /// </summary>
    public static GospelChangeRequestType Parse(string? wire) =>
        string.Equals(wire, Update, StringComparison.Ordinal)
            ? GospelChangeRequestType.Update
            : GospelChangeRequestType.Create;
}

public enum GospelChangeRequestType
{
    Create = 0,
    Update = 1,
}
