namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

/// <summary>
///     Parte do teste de volume que liga a seleção do combobox e o peso informado aos parâmetros do teste.
/// </summary>
public abstract partial class ModeloApresentacaoTesteVolumeBase
{
    /// <summary>
    ///     Um peso não negativo habilita "Definir Valor"; vazio o desabilita.
    /// </summary>
    private void OnNovoPesoDesejadoChanged() => this.DefinirValorHabilitado = this.NovoPesoDesejado is >= 0;

    /// <summary>
    ///     Guarda os índices do combobox, toma a rotação de calibração do produto como rotação do teste e monta os
    ///     motores da opção selecionada (nenhum sem seleção).
    /// </summary>
    private void AtualizarParametrosDeTeste()
    {
        var produto = this.Produtos.IndexOf(this.ProdutoSelecionado);
        var secao = this.Secoes.IndexOf(this.SecaoSelecionada);
        this.ProdutoIndice = produto;
        this.SecaoIndice = secao;
        this.RpmTest = produto switch
        {
            0 => this.ModeloControlador!.Parametros.RpmCalibracaoP1 ?? 100f,
            1 => this.ModeloControlador!.Parametros.RpmCalibracaoP2 ?? 100f,
            _ => this.ModeloControlador!.Parametros.RpmCalibracaoP3 ?? 100f,
        };

        // Seleção limpa (o combobox a limpa quando a lista muda): nenhum motor a testar.
        if (produto < 0 || secao < 0)
            this.StatusPorMotor = [];
        else if (this.TodasSecoesSelecionadas)
            this.AtualizarTodasSecoes(produto);
        else
            this.AtualizarSecaoAtual(produto, this.Secoes.Contains(StringsFertil.Todas) ? secao - 1 : secao);
    }
}
