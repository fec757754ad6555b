namespace EvriTro.Services.Auth;

/// <summary>
/// 포털 승인 응답. <c>CustomToken</c> 은 Firebase Custom Token.
/// </summary>
public sealed record DeviceAuthorization(string CustomToken, string Uid);
