/*
 * Takes the secret name used in {secret:name} references, and Validate rejects any name that
 * SecretReference.IsValidName refuses before the command runs.
 */
using System.ComponentModel;

using CALSAVO.Core.Secrets;

using Spectre.Console;
using Spectre.Console.Cli;

namespace CALSAVO.CLI.Settings;

internal class SecretSettings : CommandSettings
{
    [Description("Secret name, referenced in connection strings as {secret:name}")]
    [CommandArgument(0, "<name>")]
    public string Name { get; set; } = string.Empty;

    public override ValidationResult Validate()
    {
        if (!SecretReference.IsValidName(Name))
        {
            return ValidationResult.Error(
                "Secret name may contain letters, digits, '.', '_' and '-', and must start with a letter or digit");
        }

        return ValidationResult.Success();
    }
}
