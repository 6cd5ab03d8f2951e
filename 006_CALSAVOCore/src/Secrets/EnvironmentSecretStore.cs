namespace CALSAVO.Core.Secrets;

// CONTRACT STUB: replaced by the configuration helper (issue 3)
public class EnvironmentSecretStore
{
    public static string VariableName(string name) => throw new NotImplementedException();
}
