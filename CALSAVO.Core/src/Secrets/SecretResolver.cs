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

/// <summary>
/// Finds the values of secrets: in the environment (<see cref="EnvironmentSecretStore"/>), which wins, then in the
/// credential store of this computer.
/// </summary>
public class SecretResolver
{
    private readonly EnvironmentSecretStore _environment = new();

    /// <summary>The credential store of this computer; null when it has none.</summary>
    public ISecretStore? WritableStore { get; } = MachineSecretStores.ForThisMachine();

    public SecretStatus GetStatus(string name)
    {
        if (_environment.Get(name) is not null)
        {
            return new SecretStatus { IsSet = true, Source = "environment variable " + EnvironmentSecretStore.VariableName(name) };
        }

        return WritableStore?.Get(name) is not null
            ? new SecretStatus { IsSet = true, Source = WritableStore.DisplayName }
            : new SecretStatus { IsSet = false };
    }

    /// <summary>The text with each {secret:name} replaced by its value.</summary>
    /// <exception cref="InvalidOperationException">A secret it names is not set.</exception>
    public string? Resolve(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        return SecretReference.Pattern().Replace(text, match =>
        {
            string name = match.Groups[1].Value;
            return _environment.Get(name) ?? WritableStore?.Get(name)
                ?? throw new InvalidOperationException(
                    $"Secret \"{name}\" is not set on this computer. Set it with \"calsavo secret set {name}\" "
                    + $"or in the environment variable {EnvironmentSecretStore.VariableName(name)}.");
        });
    }
}
