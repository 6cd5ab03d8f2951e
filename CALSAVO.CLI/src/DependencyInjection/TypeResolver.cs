/*
 * Resolves types for Spectre.Console.Cli from an IServiceProvider, whose GetService returns null
 * for unregistered types, and Dispose passes disposal on to the provider when it supports it.
 */
using System;

using Spectre.Console.Cli;

namespace CALSAVO.CLI.DependencyInjection;

public sealed class TypeResolver : ITypeResolver, IDisposable
{
    private readonly IServiceProvider _provider;

    public TypeResolver(IServiceProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public object Resolve(Type type)
    {
        if (type == null)
        {
            return null;
        }

        return _provider.GetService(type);
    }

    public void Dispose()
    {
        if (_provider is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }
}
