namespace CALSAVO.Core.Secrets;

/// <summary>A place secrets are kept.</summary>
public interface ISecretStore
{
    string DisplayName { get; }
    string? Get(string name);
    void Set(string name, string value);
    /// <summary>False when the secret was not stored.</summary>
    bool Delete(string name);
}

public class SecretStatus
{
    public bool IsSet { get; init; }
    /// <summary>Where the value comes from; null when it is not set.</summary>
    public string? Source { get; init; }
}

// CONTRACT STUB: replaced by the configuration helper (issue 3)
public class SecretResolver
{
    public ISecretStore? WritableStore => throw new NotImplementedException();
    public SecretStatus GetStatus(string name) => throw new NotImplementedException();
    /// <summary>The text with each {secret:name} replaced by its value.</summary>
    /// <exception cref="InvalidOperationException">A secret it names is not set.</exception>
    public string? Resolve(string? text) => throw new NotImplementedException();
}
