/*
 * Stores data protection key XML as one AES-encrypted file per key in an "auth-keys" folder under
 * the configured data directory. StoreElement checks the name, creates the folder on demand and
 * writes the encrypted bytes. GetAllElements decrypts each top-level entry and keeps only those
 * that succeed. Both paths rely on XmlAesCodec having its key and IV set beforehand.
 */
using System.Xml.Linq;
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;

/// <summary>
/// Implements Microsoft.AspNetCore.DataProtection.Repositories.IXmlRepository backed by encrypted files.
///
/// https://learn.microsoft.com/en-us/aspnet/core/security/data-protection/implementation/key-management?view=aspnetcore-9.0
/// </summary>
internal class FileXmlRepository(IGlobalAppSettingsSnapshot globalAppSettings, ILoggerFactory loggerFactory) : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _globalAppSettings = globalAppSettings;
    /// <summary>
    /// Log entries are written under the CyveTorAuthenticationModule category.
    /// </summary>
    private readonly ILogger                    _logger            = loggerFactory.CreateLogger<CyveTorAuthenticationModule>();

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var repoPath  = GetRepoPath();
        if (!repoPath.Exists)
        {
            // A missing folder yields an empty collection and is not created here.
            return [];
        }

        // Every top-level entry is read, whatever its extension. Entries that fail to read come
        // back null and are filtered out.
        return repoPath.EnumerateFileSystemInfos("*", SearchOption.TopDirectoryOnly)
                       .Select(GetXmlElement)
                       .Where(e => e != null)
                       .Cast<XElement>()
                       .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element == null)
        {
            throw new ArgumentNullException(nameof(element));
        }

        // Only ASCII letters, digits, '-' and '_' are accepted, so the name cannot contain dots or
        // path separators. For example, "key-1a2b" passes and "../x" throws.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(c => IsAllowedNameChar(c)))
        {
            throw new InvalidOperationException($"Invalid friendlyName: {friendlyName}");
        }

        var repoPath = GetRepoPath();
        if (!repoPath.Exists)
        {
            repoPath.Create();
        }

        // A file that already has this name is overwritten.
        string path = Path.Combine(repoPath.FullName, friendlyName + ".xml");

        _logger.LogInformation("Storing element with friendlyName({friendlyName}): {path}", friendlyName, path);
        
        File.WriteAllBytes(path, XmlAesCodec.EncryptElement(element));
    }

    private XElement? ReadElement(string location)
    {
        XElement? element;
        try
        {
            element = XmlAesCodec.DecryptElement(File.ReadAllBytes(location));
        }
        catch (Exception e)
        {
            // A file that cannot be read or decrypted is logged and then deleted from disk.
            _logger.LogError(e, "Error reading XML file(s) from {path}", location);
            element = null;
            File.Delete(location);
        }

        return element;
    }

    /// <summary>
    /// The path is rebuilt on every call from the current settings snapshot.
    /// </summary>
    private DirectoryInfo GetRepoPath() => new(Path.Combine(_globalAppSettings.DataDir(), "auth-keys"));

    private XElement? GetXmlElement(FileSystemInfo arg) =>
            ReadElement(arg.FullName);

    private static bool IsAllowedNameChar(char c) =>
            c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '-' or '_';
}
