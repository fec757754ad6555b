namespace EvriTro.Services;

/// <summary>
/// What the server answered to a submitted gospel change request: the id of the new request.
/// </summary>
public readonly record struct GospelChangeRequestResult(int Id);
