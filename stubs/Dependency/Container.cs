// Substituto da biblioteca do fabricante (Solribex.Infraestrutura.Dependency): registros de contêiner,
// entregues ao Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;

namespace Solribex.Infraestrutura.Dependency;

/// <summary> Um tipo a registrar e o seu tempo de vida. </summary>
public sealed record ContainerRegistration(Type Tipo, ServiceLifetime TempoDeVida);

/// <summary> Conjunto fixo de registros que um módulo entrega ao contêiner do anfitrião. </summary>
public abstract class ImmutableContainerBuilder(IEnumerable<ContainerRegistration> registrations)
{
    public IReadOnlyList<ContainerRegistration> Registrations { get; } = registrations.ToList();

    protected static ContainerRegistration CreateTransient<T>() where T : class => new(typeof(T), ServiceLifetime.Transient);

    /// <summary> Acrescenta os registros à coleção de serviços do anfitrião. </summary>
    public IServiceCollection Registrar(IServiceCollection services)
    {
        foreach (var registro in Registrations)
            services.Add(new ServiceDescriptor(registro.Tipo, registro.Tipo, registro.TempoDeVida));
        return services;
    }
}
