namespace Dramedor.Connector.Services;

/// <summary>Stores application secrets outside YAML workflow definitions.</summary>
public interface ISecretStore
{
    /// <summary>Returns stored secret names without exposing their values.</summary>
    IReadOnlyCollection<string> GetNames();

    /// <summary>Attempts to load a named secret.</summary>
    bool TryGet(string name, out string value);

    /// <summary>Creates or replaces a named secret.</summary>
    void Set(string name, string value);

    /// <summary>Deletes a named secret and returns whether it existed.</summary>
    bool Delete(string name);
}
