namespace CALSAVO.Core.Secrets;

/// <summary>The Secret Service of a Linux desktop session (GNOME Keyring, KWallet), through <c>secret-tool</c>.</summary>
internal sealed class SecretServiceStore(string secretTool) : ISecretStore
{
    public const string PROGRAM = "secret-tool";
    private const string APPLICATION = "calsavo";

    public string DisplayName => "Linux Secret Service";

    public string? Get(string name)
    {
        var (exitCode, output, _) = MachineSecretStores.Run(secretTool, ["lookup", .. Attributes(name)]);
        return exitCode == 0 ? output : null;
    }

    public void Set(string name, string value)
    {
        var (exitCode, _, error) = MachineSecretStores.Run(secretTool,
            ["store", "--label=CALSAVO secret " + name, .. Attributes(name)], value);
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"The Secret Service did not store secret \"{name}\": {error}");
        }
    }

    public bool Delete(string name)
    {
        // secret-tool clear succeeds whether or not there was a secret.
        if (Get(name) is null)
        {
            return false;
        }

        var (exitCode, _, error) = MachineSecretStores.Run(secretTool, ["clear", .. Attributes(name)]);
        return exitCode == 0 ? true : throw new InvalidOperationException($"The Secret Service did not delete secret \"{name}\": {error}");
    }

    private static string[] Attributes(string name) => ["application", APPLICATION, "secret", name];
}
