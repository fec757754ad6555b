namespace EvriTro.Services.Auth;

/// <summary>
/// Firebase Auth REST/SDK 가 반환하는 토큰 묶음. <see cref="AuthSession"/> 로
/// 승격되기 전 중간 표현. Uid 는 응답에 포함된 경우에만 채워진다.
/// </summary>
public sealed record FirebaseTokenResult(
    string IdToken,
    string RefreshToken,
    DateTime IdTokenExpiresAtUtc,
    string? Uid = null);
