using CALSAVO.Core.Services;
using System;

namespace CALSAVO.CLI.Commands;

// A missing file simply means there is no configuration to find
internal static class ConfigurationLookup
{
    public static T? Find<T>(Func<T?> get) where T : class
    {
        try
        {
            return get();
        }
        catch (System.IO.FileNotFoundException)
        {
            return null;
        }
    }
}
