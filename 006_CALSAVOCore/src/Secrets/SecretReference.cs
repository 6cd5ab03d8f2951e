namespace CALSAVO.Core.Secrets;

// CONTRACT STUB: replaced by the configuration helper (issue 3)
public static class SecretReference
{
    public static bool IsValidName(string? name) => throw new NotImplementedException();
    public static string Format(string name) => throw new NotImplementedException();
    public static IReadOnlyList<string> FindNames(string? text) => throw new NotImplementedException();
    public static bool ContainsPlainPassword(string? connectionString) => throw new NotImplementedException();
    public static bool HasPlainText(string? value) => throw new NotImplementedException();
}
