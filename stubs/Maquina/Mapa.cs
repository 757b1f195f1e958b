// Substituto da biblioteca do fabricante (Solribex.Mapa.Mensagens, CriacaoGeometria, Trabalhos): pedidos a
// vista do mapa, identidades de mapa e camadas, e a prescricao (taxa variada) guardada no cadastro.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mapa.Mensagens.LayersImutaveis;
using Solribex.Mapa.Mensagens.LayersMutaveis.Dados;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.CriacaoGeometria;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioCapacidade.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Sensores;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados;
using Solribex.Mathematics.Model.Drawing;
using Solribex.Mathematics.Model.Geographic;

namespace Solribex.Mapa.Mensagens.Mapas.Dados
{
    public sealed record IdentidadeMapa(int Identidade);
}

namespace Solribex.Mapa.Mensagens.LayersMutaveis.Dados
{
    /// <summary> Identidade de uma camada do mapa, imutavel (continua, por sensor) ou mutavel (geometrias). </summary>
    public abstract record IdentidadeMapaLayer(int Valor);

    public sealed record IdentidadeMapaLayerMutavel(int Valor) : IdentidadeMapaLayer(Valor);

    public readonly record struct IdentidadeMapaLayerMutavelGeometria(int Valor);
}

namespace Solribex.Mapa.Mensagens.LayersImutaveis
{
    public sealed record IdentidadeMapaLayerImutavel(int Valor) : IdentidadeMapaLayer(Valor);

    /// <summary> Legenda de desvio padrao de uma camada continua, saturada entre minSat e maxSat. </summary>
    public sealed record LegendaDesvioPadrao(float minSat, float maxSat);

    /// <summary> Cria (ou devolve) a camada continua de um sensor; resumida e a camada por passada. </summary>
    public sealed record CriarLayerContinua(IdentidadeMapa Mapa, IdentidadeSensor Sensor, bool Resumida) : IMensagem<IdentidadeMapaLayerImutavel>;

    public sealed record AlterarLegendaImutavel(IdentidadeMapaLayerImutavel Layer, LegendaDesvioPadrao Legenda) : IMensagem<bool>;
}

namespace Solribex.Mapa.Mensagens
{
    public sealed record CriarGeometriaLayerMutavelGeoData(IdentidadeMapa Mapa, UtmZoneRelative Zona, string Nome, bool Visivel, bool Selecionavel,
        IdentidadeMapaLayerMutavelGeometria? Pai, string[] Atributos, ItemGeometria Item, LegendWithPaint Legenda) : IMensagem<IdentidadeMapaLayerMutavel>;

    public sealed record AtualizarVisibilidadeImutavel(IdentidadeMapaLayer? Layer, bool Visivel) : IMensagem<bool>;
}

namespace Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.CriacaoGeometria
{
    /// <summary> Geometrias de uma camada e, por nome de atributo, um valor por geometria. </summary>
    public sealed record ItemGeometria(IReadOnlyList<GeoPolygon2D> Poligonos, IReadOnlyDictionary<string, float[]> Atributos);
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioCapacidade.ModuloBase.Trabalhos.Dados
{
    /// <summary> Poligono de uma prescricao e a sua dose (Coluna1). </summary>
    public sealed record ShapePoligono(GeoPolygon2D Poligono, float Coluna1);

    public sealed record ListaShapePoligono(IReadOnlyList<ShapePoligono> Poligonos);
}

namespace Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos
{
    public enum AvisosTaxaVariada { Nenhum, SemPrescricao }

    public sealed record InformacaoTaxaVariada(IReadOnlyList<ListaShapePoligono> ListaPoligonos);

    public sealed record ObterInformacaoTaxaVariadaP1(IdentidadeDispositivoAplicando Dispositivo, int Mapa, UtmZoneRelative Zona)
        : IMensagem<Result<InformacaoTaxaVariada, AvisosTaxaVariada>>;

    public sealed record ObterInformacaoTaxaVariadaP2(IdentidadeDispositivoAplicando Dispositivo, int Mapa, UtmZoneRelative Zona)
        : IMensagem<Result<InformacaoTaxaVariada, AvisosTaxaVariada>>;

    public sealed record ObterInformacaoTaxaVariadaP3(IdentidadeDispositivoAplicando Dispositivo, int Mapa, UtmZoneRelative Zona)
        : IMensagem<Result<InformacaoTaxaVariada, AvisosTaxaVariada>>;
}
