using System;
using System.IO;
using System.Text.Json;
using Serilog;

namespace EvriTro.Services.Auth;

/// <summary>
/// Keeps the <see cref="PersistedAuth"/> (uid and refresh token only) as JSON in the app-data
/// folder, readable by the current user only where the OS allows it.
/// </summary>
public sealed class TokenStore
{
    internal const string FileName = "Auth.json";

    private readonly string? _directory;

    /// <param name="directory">Folder for the file; null means <see cref="Utility.GetApplicationDataPath"/>.</param>
    public TokenStore(string? directory = null)
    {
        _directory = directory;
    }

    // The app-data path is resolved on each use, like Utility does.
    private string FilePath => Path.Combine(_directory ?? Utility.GetApplicationDataPath(), FileName);

    /// <summary>The stored session, or null when there is none or it cannot be read.</summary>
    public PersistedAuth? Load()
    {
        try
        {
            var path = FilePath;
            if (!File.Exists(path)) return null;

            var persisted = JsonSerializer.Deserialize(File.ReadAllText(path), AuthJsonContext.Default.PersistedAuth);
            if (persisted is null || string.IsNullOrEmpty(persisted.RefreshToken))
            {
                Log.Warning("Stored auth file holds no refresh token; ignoring it");
                return null;
            }
            return persisted;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not read the stored auth file");
            return null;
        }
    }

    /// <summary>Writes the session (atomically, via a temporary file); false when it could not be written.</summary>
    public bool Save(PersistedAuth auth)
    {
        ArgumentNullException.ThrowIfNull(auth);
        try
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(auth, AuthJsonContext.Default.PersistedAuth));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(tempPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(tempPath, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not save the auth file");
            return false;
        }
    }

    /// <summary>Removes the stored session; true when none is left afterwards.</summary>
    public bool Clear()
    {
        try
        {
            var path = FilePath;
            if (File.Exists(path)) File.Delete(path);
            return !File.Exists(path);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not remove the auth file");
            return false;
        }
    }
}
