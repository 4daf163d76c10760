/*
 * Persists named secrets as one JSON dictionary, encrypted with Windows DPAPI in machine scope and
 * stored Base64-encoded in a file beside the application. Every operation reloads and decrypts the
 * whole file under one lock, so each change is a read-modify-write of the full set. Names are
 * matched case-insensitively, and listing returns them in case-insensitive order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramedor.Connector.Services;

public sealed class WindowsSecretStore : ISecretStore
{
    private readonly object _sync = new();
    private readonly string _path = Path.Combine(AppContext.BaseDirectory, "connector.secrets");

    public IReadOnlyCollection<string> GetNames()
    {
        lock (_sync)
        {
            return Read().Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    public bool TryGet(string name, out string value)
    {
        lock (_sync)
        {
            return Read().TryGetValue(name, out value!);
        }
    }

    public void Set(string name, string value)
    {
        // Names must start with a letter or underscore, followed by letters, digits or
        // underscores, so "Db_Key2" is accepted while "2key" and "db-key" are rejected.
        if (string.IsNullOrWhiteSpace(name) || !Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$"))
        {
            throw new ArgumentException("Nazwa sekretu może zawierać litery, cyfry i podkreślenia.", nameof(name));
        }

        lock (_sync)
        {
            var values = Read();
            values[name] = value;
            Write(values);
        }
    }

    public bool Delete(string name)
    {
        lock (_sync)
        {
            var values = Read();
            // An absent name leaves the file untouched and reports false.
            if (!values.Remove(name))
            {
                return false;
            }

            Write(values);
            return true;
        }
    }

    private Dictionary<string, string> Read()
    {
        if (!File.Exists(_path))
        {
            // Before the first Set there is no file, so reading yields an empty set instead of
            // failing.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var encrypted = Convert.FromBase64String(File.ReadAllText(_path));
        var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine));
        // Deserialization yields a dictionary with the default comparer, so it is copied into a
        // case-insensitive one; a JSON null becomes an empty set.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(json) is { } values
            ? new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private void Write(Dictionary<string, string> values)
    {
        var json = JsonSerializer.Serialize(values);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.LocalMachine);
        File.WriteAllText(_path, Convert.ToBase64String(encrypted));
    }
}
