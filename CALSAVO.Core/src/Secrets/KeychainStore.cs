namespace CALSAVO.Core.Secrets;

/// <summary>The login keychain of macOS, through the <c>security</c> program.</summary>
internal sealed class KeychainStore(string security) : ISecretStore
{
    public const string PROGRAM = "security";
    private const string SERVICE = "CALSAVO";

    public string DisplayName => "macOS Keychain";

    public string? Get(string name)
    {
        var (exitCode, output, _) = MachineSecretStores.Run(security, ["find-generic-password", "-s", SERVICE, "-a", name, "-w"]);
        return exitCode == 0 ? output.TrimEnd('\n') : null;
    }

    public void Set(string name, string value)
    {
        // -U updates a secret that is already there.
        var (exitCode, _, error) = MachineSecretStores.Run(security,
            ["add-generic-password", "-U", "-s", SERVICE, "-a", name, "-l", "CALSAVO secret " + name, "-w", value]);
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"The keychain did not store secret \"{name}\": {error}");
        }
    }

    public bool Delete(string name) =>
        MachineSecretStores.Run(security, ["delete-generic-password", "-s", SERVICE, "-a", name]).ExitCode == 0;
}
