/*
 * Adapts Spectre.Console.Cli registration to a Microsoft service collection: every registration
 * becomes a singleton, and Build wraps the built provider in a TypeResolver.
 */
using System;

using Microsoft.Extensions.DependencyInjection;

using Spectre.Console.Cli;

namespace CALSAVO.CLI.DependencyInjection;
public sealed class TypeRegistrar : ITypeRegistrar
{
    private readonly IServiceCollection _builder;

    public TypeRegistrar(IServiceCollection builder)
    {
        _builder = builder;
    }

    public ITypeResolver Build()
    {
        return new TypeResolver(_builder.BuildServiceProvider());
    }

    public void Register(Type service, Type implementation)
    {
        _builder.AddSingleton(service, implementation);
    }

    public void RegisterInstance(Type service, object implementation)
    {
        _builder.AddSingleton(service, implementation);
    }

    public void RegisterLazy(Type service, Func<object> func)
    {
        ArgumentNullException.ThrowIfNull(func);
        // The factory ignores the provider and calls func the first time the service is resolved;
        // the singleton lifetime then reuses that object.
        _builder.AddSingleton(service, (provider) => func());
    }
}
