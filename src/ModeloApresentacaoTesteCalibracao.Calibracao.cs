using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao
{
    public partial class ModeloApresentacaoTesteCalibracao
    {
        private sealed partial class Calibracao
        {
            public Calibracao(string nomeProduto, string nomeSecao, IdentidadeComponente identidadeComponente, float? calibracaoAtual, int voltasCalibracao, float rpmCalibracao)
            {
                NomeProduto = nomeProduto;
                NomeSecao = nomeSecao;
                // A default identity means "no component": stored as null, which the motor commands skip.
                IdentidadeComponente = identidadeComponente == new IdentidadeComponente() ? null! : identidadeComponente;
                CalibracaoAtualKgPorVolta = calibracaoAtual ?? 0f;
                TotalDeGirosParaCalibracao = voltasCalibracao;
                RpmDeCalibracao = rpmCalibracao;
                PesosColetados = [];
            }
        }

        /// <summary>
        /// Selects the calibration of the chosen product and section ("all sections": the product's first section)
        /// and shows its values; with nothing matching the selection is cleared and the shown values stay.
        /// </summary>
        private void AlterarCalibracaoSelecionada()
        {
            bool todas = SecaoSelecionada.Equals(StringsFertil.TodasAsSecoes, StringComparison.CurrentCultureIgnoreCase);
            calibracaoSelecionada = calibracoes.FirstOrDefault(c => c.NomeProduto == ProdutoSelecionado && (todas || c.NomeSecao == SecaoSelecionada));
            if (calibracaoSelecionada is null) return;

            RpmDeCalibracao = calibracaoSelecionada.RpmDeCalibracao;
            TotalDeGirosParaCalibracao = calibracaoSelecionada.TotalDeGirosParaCalibracao;
            PesoMedioColetado = calibracaoSelecionada.PesoMedioColetado;
            CalibracaoAtualEmKgPorVolta = calibracaoSelecionada.PesoMedioPorVolta;
            SecaoNaoCalibrada = calibracaoSelecionada.CalibracaoAtualKgPorVolta <= 0;
        }
    }
}
