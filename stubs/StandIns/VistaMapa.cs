// Plain stand-in: a vista do mapa. Da identidades as camadas que lhe pedem e guarda o que lhe mandam
// (legendas, visibilidade, geometrias).
using System.Collections.Concurrent;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mapa.Mensagens;
using Solribex.Mapa.Mensagens.LayersImutaveis;
using Solribex.Mapa.Mensagens.LayersMutaveis.Dados;
using Solribex.Mapa.Mensagens.Mapas.Dados;

namespace Solribex.StandIns;

/// <summary> Uma camada do mapa e o que a vista sabe dela. </summary>
public sealed record Camada(IdentidadeMapa Mapa, string Nome, object? Legenda, bool Visivel, object? Geometria);

public sealed class VistaMapa : IDisposable
{
    private readonly ConcurrentDictionary<IdentidadeMapaLayer, Camada> camadas = new();
    private readonly List<IDisposable> tratadores;

    public VistaMapa(Bus bus) => tratadores =
    [
        bus.RegisterHandler<CriarLayerContinua, IdentidadeMapaLayerImutavel>((m, _) =>
        {
            var nome = m.Sensor.Nome + (m.Resumida ? " (resumida)" : string.Empty);
            var existente = camadas.FirstOrDefault(c => c.Value.Mapa == m.Mapa && c.Value.Nome == nome).Key;
            var layer = existente as IdentidadeMapaLayerImutavel ?? new IdentidadeMapaLayerImutavel(camadas.Count + 1);
            camadas.TryAdd(layer, new(m.Mapa, nome, null, true, null));
            return Task.FromResult(layer);
        }),
        bus.RegisterHandler<CriarGeometriaLayerMutavelGeoData, IdentidadeMapaLayerMutavel>((m, _) =>
        {
            var layer = new IdentidadeMapaLayerMutavel(camadas.Count + 1);
            camadas[layer] = new(m.Mapa, m.Nome, m.Legenda, m.Visivel, m.Item);
            return Task.FromResult(layer);
        }),
        bus.RegisterHandler<AlterarLegendaImutavel, bool>((m, _) => Task.FromResult(Alterar(m.Layer, c => c with { Legenda = m.Legenda }))),
        bus.RegisterHandler<AtualizarVisibilidadeImutavel, bool>((m, _) => Task.FromResult(m.Layer is not null && Alterar(m.Layer, c => c with { Visivel = m.Visivel }))),
    ];

    public IReadOnlyDictionary<IdentidadeMapaLayer, Camada> Camadas => new Dictionary<IdentidadeMapaLayer, Camada>(camadas);

    public void Dispose() => tratadores.ForEach(t => t.Dispose());

    private bool Alterar(IdentidadeMapaLayer layer, Func<Camada, Camada> mudar)
    {
        if (!camadas.TryGetValue(layer, out var camada))
            return false;
        camadas[layer] = mudar(camada);
        return true;
    }
}
