using System.Collections.ObjectModel;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public abstract partial class ModeloApresentacaoSimulacaoBase
{
    /// <summary>
    /// One status per section for the product: its motor (ComponenteTeorico0/2/4 for products 1/2/3), the
    /// section's calibration (else the product's, else 0.1), its rpm limits and width, wired to the section's
    /// switch in Secoes. A section without a motor or without width counts as without communication.
    /// </summary>
    private ReadOnlyObservableCollection<SimulacaoStatusSecao> CarregarStatusSecoes(int numeroProduto)
    {
        var lista = new ObservableCollection<SimulacaoStatusSecao>();
        for (var i = 0; i < Secoes.Count; i++)
        {
            var componentes = ModeloControlador.DispositivoControlando!.SecoesComponente[i];
            var parametros = ModeloControlador.ParametrosSecaoEditavel[i];
            var (componenteTeorico, calibracaoSecao, calibracaoProduto) = numeroProduto switch
            {
                1 => (componentes.ComponenteTeorico0, parametros.CalibracaoP1, ModeloControlador.ParametrosEditaveis.CalibracaoP1),
                2 => (componentes.ComponenteTeorico2, parametros.CalibracaoP2, ModeloControlador.ParametrosEditaveis.CalibracaoP2),
                _ => (componentes.ComponenteTeorico4, parametros.CalibracaoP3, ModeloControlador.ParametrosEditaveis.CalibracaoP3),
            };
            var id = componenteTeorico.IdentidadeComponente;
            var limites = ModeloControlador.Secoes.FirstOrDefault(x => x.Id.Componente == id);
            var largura = (float)(ModeloControlador.DispositivoControlando.Secoes[i].Largura ?? 0);
            var statusSecao = new SimulacaoStatusSecao
            {
                IdentidadeComponente = id!,
                NumeroSecao = i,
                NumeroProduto = numeroProduto,
                PesoCalibracao = GetValueOrDefault(calibracaoSecao, GetValueOrDefault(calibracaoProduto, 0.1f)),
                RpmMinimo = limites?.RpmMinimo ?? 0,
                RpmMaximo = limites?.RpmMaximo ?? 0,
                Largura = new(largura),
                ComandoAtualizarRpmEletronica = ComandoAtualizarRpmEletronica,
                SimulacaoSecao = Secoes[i],
                SemComunicacao = id is null || largura == 0,
            };

            // The update loop finds the section of each motor reading here.
            if (id is not null)
                componentePorSecao[id] = statusSecao;
            disposables.Add(statusSecao);
            lista.Add(statusSecao);
        }

        return new(lista);
    }
}
