using System;

namespace EvriTro.Services;

/// <summary>
/// The one place that reads EVRITRO_SERVER_URL, the base address of the backend and token
/// service. Unset, every client keeps its own address.
/// </summary>
public static class ServerEndpoints
{
    public const string BaseUrlVariable = "EVRITRO_SERVER_URL";

    public static string Resolve(string defaultUrl)
    {
        var baseUrl = Environment.GetEnvironmentVariable(BaseUrlVariable);
        if (string.IsNullOrWhiteSpace(baseUrl))
            return defaultUrl;

        var original = new Uri(defaultUrl);
        return baseUrl.TrimEnd('/') + original.PathAndQuery;
    }
}
