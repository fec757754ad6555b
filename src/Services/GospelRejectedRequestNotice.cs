/*
 * Formats the notice text shown after change requests are rejected. A single rejection becomes one
 * sentence with the song title, the request kind, an optional trimmed review reason and the long
 * description of the song's current revert state. Several rejections become a header with the
 * count, followed by one line per request that uses the short state description. The request kind
 * depends only on whether PendingRequestType is Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvriTro.Models;

namespace EvriTro.Services;

// Pure formatting of the notice body shown when one or more change requests
// were rejected.
public static class GospelRejectedRequestNotice
{
    public const string Title = "요청이 거부됨";

    public static string BuildBody(IReadOnlyList<GospelRejectedRequest> items)
    {
        // An empty list also takes the multi-item path and returns only the header, with a count
        // of 0.
        if (items.Count == 1)
        {
            var (song, review, state) = items[0];
            var kind = song.PendingRequestType == GospelChangeRequestType.Update ? "수정" : "등록";
            // A whitespace-only or null review is left out entirely. Otherwise it is trimmed and
            // gets a leading space so it joins the sentence before it.
            var reviewPart = string.IsNullOrWhiteSpace(review) ? "" : $" 사유: {review.Trim()}";
            return $"'{song.Record.Title}' {kind} 요청이 관리자에 의해 거부되었습니다.{reviewPart} 현재 {DescribeState(state)}";
        }

        var sb = new StringBuilder();
        sb.Append(items.Count).Append("곡의 등록/수정 요청이 관리자에 의해 거부되었습니다. 거부 사유와 각 곡의 현재 상태는 다음과 같습니다.");
        foreach (var (song, review, state) in items)
        {
            var kind = song.PendingRequestType == GospelChangeRequestType.Update ? "수정" : "등록";
            // Each item line starts with a newline, so the body never ends with a trailing line
            // break.
            sb.Append('\n').Append("- '").Append(song.Record.Title).Append("' ").Append(kind);
            if (!string.IsNullOrWhiteSpace(review)) sb.Append(" (사유: ").Append(review.Trim()).Append(')');
            sb.Append(": ").Append(DescribeStateShort(state));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The default arm covers MergedUnknown and any other value not listed. It says the server list
    /// has not been checked yet.
    /// </summary>
    static string DescribeState(GospelRejectedRevertState state) => state switch
    {
        GospelRejectedRevertState.Local => "곡은 로컬 항목 상태이며 편집 후 다시 등록 요청을 보낼 수 있습니다.",
        GospelRejectedRevertState.MergedDiverged => "로컬 사본은 '반영됨(서버와 다름)' 상태이며 다시 수정 요청을 보낼 수 있습니다.",
        GospelRejectedRevertState.MergedIdentical => "로컬 사본은 '반영됨' 상태입니다. 서버 곡이 로컬 사본과 같아 다시 보낼 변경은 없습니다.",
        GospelRejectedRevertState.MergedRemoved => "로컬 사본은 반영 이력이 있는 상태입니다. 서버에 이 곡이 더 이상 없으므로 '반영 이력 있음(서버에서 제거됨)'으로 표시되며, 로컬 사본이 유일한 사본입니다.",
        _ => "로컬 사본은 반영 이력이 있는 상태입니다. 서버 목록을 확인하지 못해 재수정 가능 여부는 아직 알 수 없으며, 확인되면 곡의 뱃지에 반영됩니다.",
    };

    static string DescribeStateShort(GospelRejectedRevertState state) => state switch
    {
        GospelRejectedRevertState.Local => "로컬 항목, 편집 후 재등록 요청 가능",
        GospelRejectedRevertState.MergedDiverged => "'반영됨(서버와 다름)', 재수정 요청 가능",
        GospelRejectedRevertState.MergedIdentical => "'반영됨', 서버와 같아 다시 보낼 변경 없음",
        GospelRejectedRevertState.MergedRemoved => "'반영 이력 있음(서버에서 제거됨)', 로컬 사본이 유일",
        _ => "반영 이력 있음, 서버 목록 확인 전이라 재수정 가능 여부 미정",
    };
}
