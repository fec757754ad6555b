namespace EvriTro.Services.Auth;

/// <summary>
/// 로그인 상태 스냅샷.
/// </summary>
public sealed record AuthSession(
    string Uid,
    string IdToken,
    string RefreshToken,
    DateTime IdTokenExpiresAtUtc)
{
    /// <summary>
    /// ID 토큰이 만료 보정 시각(now + margin) 기준으로 stale 한지 판정한다.
    /// </summary>
    public bool IsIdTokenStale(DateTime nowUtc, TimeSpan margin) =>
        nowUtc >= IdTokenExpiresAtUtc - margin;
}
