using System.Text.Json;
using System.Text.Json.Nodes;
using Serilog;

namespace EvriTro.Settings;

/// <summary>
/// 저장된 JSON 파일의 쓰기버전에 상관 없이,
/// 최종 쓰기버전 형식에 사용되는 버전-마이그레이터입니다.
/// </summary>
public static class JsonMigrator
{
    /// <summary>
    /// Default Version of the settings objects, so newly created files carry it.
    /// </summary>
    public const string CurrentVersion = "2.3.0";
}
