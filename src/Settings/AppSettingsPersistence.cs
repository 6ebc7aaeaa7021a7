using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PigViewAnalytics.Core.Settings;

/// <summary>
/// Handles encrypted persistence of application settings.
/// Uses Windows DPAPI for encryption tied to the current user account.
/// </summary>
public static class AppSettingsPersistence
{
    private const string SettingsFileName = "AppSettings.dat";
    private const string AppFolderName = "PigViewAnalytics";

    /// <summary>
    /// Both Save and Load use these options, so a change in naming policy would alter the property
    /// names in new files. Case-insensitive reading keeps older files loadable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Entropy added to DPAPI encryption for additional security.
    /// This is not secret but adds a layer against naive decryption attempts.
    /// </summary>
    private static readonly byte[] AdditionalEntropy = Encoding.UTF8.GetBytes("PigViewAnalytics_SecureSettings_v1");

    /// <summary>
    /// Gets the full path to the settings file.
    /// </summary>
    public static string GetSettingsFilePath()
    {
        // Calling this creates the folder as a side effect, even when only reading.
        var appFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppFolderName
        );

        // Ensure directory exists
        if (!Directory.Exists(appFolder))
        {
            Directory.CreateDirectory(appFolder);
        }

        return Path.Combine(appFolder, SettingsFileName);
    }

    /// <summary>
    /// Loads settings from the encrypted file.
    /// Returns default settings if file doesn't exist or can't be read.
    /// </summary>
    public static AppSettings Load()
    {
        // Load never throws: any I/O, decryption or JSON failure yields default settings.
        try
        {
            var filePath = GetSettingsFilePath();
            if (!File.Exists(filePath))
            {
                return new AppSettings();
            }

            var encryptedData = File.ReadAllBytes(filePath);
            var jsonBytes = Unprotect(encryptedData);
            if (jsonBytes == null)
            {
                Console.WriteLine("[APPSETTINGS] Failed to decrypt settings, using defaults");
                return new AppSettings();
            }

            var json = Encoding.UTF8.GetString(jsonBytes);
            var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
            return settings ?? new AppSettings();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[APPSETTINGS] Error loading settings: {ex.Message}");
            return new AppSettings();
        }
    }

    /// <summary>
    /// Saves settings to the encrypted file.
    /// </summary>
    public static bool Save(AppSettings settings)
    {
        try
        {
            // This is set before serialising so the stored timestamp matches this write. It also
            // changes the caller's instance.
            settings.LastModified = DateTime.UtcNow;

            var json = JsonSerializer.Serialize(settings, JsonOptions);
            var jsonBytes = Encoding.UTF8.GetBytes(json);
            var encryptedData = Protect(jsonBytes);

            if (encryptedData == null)
            {
                Console.WriteLine("[APPSETTINGS] Failed to encrypt settings");
                return false;
            }

            var filePath = GetSettingsFilePath();
            // This overwrites the whole file. A failure here returns false without affecting
            // settings in memory.
            File.WriteAllBytes(filePath, encryptedData);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[APPSETTINGS] Error saving settings: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Checks if an API key is configured.
    /// </summary>
    public static bool HasApiKey()
    {
        // Each call reads and decrypts the file again; nothing is cached.
        var settings = Load();
        return !string.IsNullOrWhiteSpace(settings.OpenAIApiKey);
    }

    /// <summary>
    /// Gets the OpenAI API key if configured, otherwise returns empty string.
    /// </summary>
    public static string GetApiKey()
    {
        return Load().OpenAIApiKey;
    }

    /// <summary>
    /// Sets the OpenAI API key and saves settings.
    /// </summary>
    public static bool SetApiKey(string apiKey)
    {
        // Loading first preserves the other settings. If the load fails, defaults are saved along
        // with the new key.
        var settings = Load();
        settings.OpenAIApiKey = apiKey;
        return Save(settings);
    }

    #region Encryption Methods

    // Fallback encryption using a simple XOR with the entropy bytes
    // This is used if DPAPI fails (shouldn't happen on Windows)

    private static byte[]? Protect(byte[] data)
    {
        try
        {
            // The same entropy and scope must be passed to Unprotect. Otherwise files written here
            // can no longer be read.
            return ProtectedData.Protect(
                data,
                AdditionalEntropy,
                DataProtectionScope.CurrentUser
            );
        }
        catch (Exception ex)
        {
            // Fallback to simple obfuscation
            // NOTE: This is NOT secure encryption, just basic obfuscation
            // Only used if DPAPI fails unexpectedly
            Console.WriteLine($"[APPSETTINGS] Warning: data protection is unavailable ({ex.Message}); settings, the API key included, are stored obfuscated, not encrypted");
            return SimpleObfuscate(data);
        }
    }

    private static byte[]? Unprotect(byte[] encryptedData)
    {
        try
        {
            // If this fails (for example, a file from another user or machine), the fallback path
            // is tried next. A file without the marker then yields null instead of an exception.
            return ProtectedData.Unprotect(
                encryptedData,
                AdditionalEntropy,
                DataProtectionScope.CurrentUser
            );
        }
        catch
        {
            // Try fallback decryption
            return SimpleDeobfuscate(encryptedData);
        }
    }

    /// <summary>
    /// Simple XOR-based obfuscation (NOT secure encryption!).
    /// Only used as fallback if DPAPI fails.
    /// </summary>
    private static byte[] SimpleObfuscate(byte[] data)
    {
        var result = new byte[data.Length + 1];
        result[0] = 0x01; // Mark as fallback format

        for (int i = 0; i < data.Length; i++)
        {
            result[i + 1] = (byte)(data[i] ^ AdditionalEntropy[i % AdditionalEntropy.Length]);
        }

        return result;
    }

    /// <summary>
    /// Reverses simple XOR obfuscation.
    /// </summary>
    private static byte[]? SimpleDeobfuscate(byte[] data)
    {
        if (data.Length < 2 || data[0] != 0x01)
        {
            return null;
        }

        var result = new byte[data.Length - 1];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = (byte)(data[i + 1] ^ AdditionalEntropy[i % AdditionalEntropy.Length]);
        }

        return result;
    }

    #endregion
}
