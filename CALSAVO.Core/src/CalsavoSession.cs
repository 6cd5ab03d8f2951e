using CALSAVO.Core.Services;

namespace CALSAVO.Core;

/// <summary>The open workspace: its context and its configuration, read from the context on each call.</summary>
public class CalsavoSession(CalsavoContext context)
{
    public CalsavoContext Context { get; } = context;

    public IConfigurationStore Configuration => new YamlConfigurationStore(Context.WorkingDirectory);
}
