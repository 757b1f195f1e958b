namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public abstract partial class ModeloApresentacaoCalibracaoBase
{
    /// <summary>
    /// Selects the calibration of the chosen product and section ("all sections": the product's first section)
    /// and shows its values. With nothing matching (at start-up the section is set before the product) the
    /// selection is cleared and the shown values stay.
    /// </summary>
    private void AlterarCalibracaoSelecionada()
    {
        var todas = SecaoSelecionada.Equals(StringsFertil.TodasAsSecoes, StringComparison.CurrentCultureIgnoreCase);
        var selecionaveis = calibracoes.Where(c => c.NomeProduto == ProdutoSelecionado && (todas || c.NomeSecao == SecaoSelecionada)).ToList();
        CalibracaoSelecionada = selecionaveis.FirstOrDefault();
        if (CalibracaoSelecionada is not { } selecionada) return;

        RpmDeCalibracao = selecionada.RpmDeCalibracao;
        TotalDeGirosParaCalibracao = selecionada.TotalDeGirosParaCalibracao;
        PesoMedioColetado = selecionada.PesoMedioColetado;
        CalibracaoAtualEmKgPorVolta = selecionada.PesoMedioPorVolta;
        // The stored value, not the calibration's 0.2 fallback, tells whether a section was never calibrated.
        SecaoNaoCalibrada = selecionaveis.Any(c =>
            ObterDoControladorParametroCalibracao(ObterIndiceComboProduto(c.NomeProduto), ObterIndiceSecao(c.NomeSecao)) is null or <= 0f);
    }
}
