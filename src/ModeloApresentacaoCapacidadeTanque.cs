/*
 * Edits tank capacity, alarm level and product name for up to three products of a fertilizer
 * controller. On start it fills three DadosAlarmeCapacidade objects from ParametrosEditaveis,
 * using defaults where values are missing. Only the entries the controller type shows go into
 * DadosCapacidadeCollection, and then it subscribes to their changes. Each relevant edit
 * re-enables Save only when no shown entry has an empty field. Saving first checks the shown
 * entries. It then writes all three products to ParametrosEditaveis and the names into the
 * device's fertilizer parameters. It stores the device through ServicoDispositivoAplicando and
 * runs the base save only if that returns no warning. OnRunFinishing removes the subscriptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosAplicando;
using Solribex.Presentation.View;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using System.Linq;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao
{
    public class ModeloApresentacaoCapacidadeTanque : ModeloApresentacaoControladorFertilIdentidade
    {
        /// <summary>
        /// All three products always exist. Their labels here are only initial names, replaced by
        /// ProcessarDadosDoProduto on start.
        /// </summary>
        public DadosAlarmeCapacidade DadosCapacidadeP1 { get; } = new DadosAlarmeCapacidade(StringsFertil.ApresentacaoVelocidadeSimuladaProduto1);
        public DadosAlarmeCapacidade DadosCapacidadeP2 { get; } = new DadosAlarmeCapacidade(StringsFertil.ApresentacaoVelocidadeSimuladaProduto2);
        public DadosAlarmeCapacidade DadosCapacidadeP3 { get; } = new DadosAlarmeCapacidade(StringsFertil.ApresentacaoVelocidadeSimuladaProduto3);

        /// <summary>
        /// This holds only the entries shown for the controller type. The validity check and the
        /// Save enable check look at this collection alone, while saving writes all three products.
        /// </summary>
        public ObservableCollection<DadosAlarmeCapacidade> DadosCapacidadeCollection { get; } = new();

        public ModeloApresentacaoCapacidadeTanque(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizatonContext, NavigationController navigationController)
            :base(bus, messageDialog, synchronizatonContext, navigationController)
        {
            // By default the popup command does nothing. The property setter allows it to be
            // replaced, and the change notification lets bindings pick up the new command.
            ShowPopupSalvar = new SynchronizedCommand(() => { }, SynchronizationBehavior.Square , true);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand showPopupSalvar;
        public ICommand ShowPopupSalvar
        {
            get => showPopupSalvar;
            set
            {
                // Assigning the same command again raises no notification.
                if (Equals(showPopupSalvar, value)) return;
                showPopupSalvar = value;
                OnPropertyChanged(nameof(ShowPopupSalvar));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isSalvarEnabled;

        public bool IsSalvarEnabled
        {
            get => isSalvarEnabled;
            set
            {
                if (isSalvarEnabled == value) return;
                isSalvarEnabled = value;
                OnPropertyChanged(nameof(IsSalvarEnabled));
            }
        }

        protected override async Task OnRunStarting(IdentidadeTipoControladorFertil input)
        {
            await base.OnRunStarting(input).WithSync();
            // When the base start leaves ModeloControlador null, nothing is loaded. The collection
            // then stays empty and no handlers are attached.
            if (ModeloControlador is null) return;

            Validation.Requires.NotNull(ModeloControlador, nameof(ModeloControlador));
            var param = ModeloControlador.ParametrosEditaveis;

            // A null stored name falls back to the default label. An empty or whitespace name is
            // kept as it is here.
            ProcessarDadosDoProduto(DadosCapacidadeP1, param.TanqueP1, param.PorcentagemNivelTanqueP1, param.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1);
            // Product 1 is shown for every controller type.
            DadosCapacidadeCollection.Add(DadosCapacidadeP1);

            // Products 2 and 3 are loaded for every type, so that saving keeps their stored values.
            ProcessarDadosDoProduto(DadosCapacidadeP2, param.TanqueP2, param.PorcentagemNivelTanqueP2, param.NomeProdutoP2 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2);
            ProcessarDadosDoProduto(DadosCapacidadeP3, param.TanqueP3, param.PorcentagemNivelTanqueP3, param.NomeProdutoP3 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto3);

            // Product 2 is shown for the 2- and 3-product types. The 1-product types show product
            // 1 only.
            if (input is IdentidadeTipoControladorFertil.Produto2Posicional or IdentidadeTipoControladorFertil.Produto3Posicional
                or IdentidadeTipoControladorFertil.Produto2Hidraulico or IdentidadeTipoControladorFertil.Produto3Hidraulico)
            {
                DadosCapacidadeCollection.Add(DadosCapacidadeP2);
            }

            // Product 3 is shown only for the 3-product types.
            if (input is IdentidadeTipoControladorFertil.Produto3Hidraulico or IdentidadeTipoControladorFertil.Produto3Posicional)
            {
                DadosCapacidadeCollection.Add(DadosCapacidadeP3);
            }

            // Save starts disabled. The handlers are attached only after loading, so the values
            // set above never trigger DadosAlarmeCapacidade_PropertyChanged.
            IsSalvarEnabled = false;

            // Hidden products are subscribed too. Their edits still re-run the check, which looks
            // only at the shown entries.
            DadosCapacidadeP1.PropertyChanged += DadosAlarmeCapacidade_PropertyChanged;
            DadosCapacidadeP2.PropertyChanged += DadosAlarmeCapacidade_PropertyChanged;
            DadosCapacidadeP3.PropertyChanged += DadosAlarmeCapacidade_PropertyChanged;
        }

        protected override Task OnRunFinishing()
        {
            // The three objects live as long as this instance. Without removing the handlers here,
            // another start would attach them a second time.
            DadosCapacidadeP1.PropertyChanged -= DadosAlarmeCapacidade_PropertyChanged;
            DadosCapacidadeP2.PropertyChanged -= DadosAlarmeCapacidade_PropertyChanged;
            DadosCapacidadeP3.PropertyChanged -= DadosAlarmeCapacidade_PropertyChanged;

            return base.OnRunFinishing();
        }

        protected override async Task<bool> TaskComandoSalvar()
        {
            Validation.Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

            // If any shown entry is invalid, a warning is shown and false is returned before
            // anything is written.
            if(DadosCapacidadeCollection.Any(c => !c.Valido))
            {
                await MessageDialog.ShowAsync(string.Format(System.Globalization.CultureInfo.CurrentCulture, StringsFertil.CampoNaoPodeSerMaiorQue, StringsFertil.AlarmesTanque, StringsFertil.CapacidadeTanque), StringsFertil.Atencao,
                        EventLevel.LOW, MessageDialogResult.Ok).WithSync();
                return false;
            }

            // Names that are empty or whitespace are saved as the default label.
            ModeloControlador.ParametrosEditaveis.NomeProdutoP1 = string.IsNullOrWhiteSpace(DadosCapacidadeP1.NomeProduto) ? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1 : DadosCapacidadeP1.NomeProduto;
            ModeloControlador.ParametrosEditaveis.NomeProdutoP2 = string.IsNullOrWhiteSpace(DadosCapacidadeP2.NomeProduto) ? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2 : DadosCapacidadeP2.NomeProduto;
            ModeloControlador.ParametrosEditaveis.NomeProdutoP3 = string.IsNullOrWhiteSpace(DadosCapacidadeP3.NomeProduto) ? StringsFertil.ApresentacaoVelocidadeSimuladaProduto3 : DadosCapacidadeP3.NomeProduto;

            ModeloControlador.ParametrosEditaveis.TanqueP1 = DadosCapacidadeP1.CapacidadeDoTanque;
            ModeloControlador.ParametrosEditaveis.TanqueP2 = DadosCapacidadeP2.CapacidadeDoTanque;
            ModeloControlador.ParametrosEditaveis.TanqueP3 = DadosCapacidadeP3.CapacidadeDoTanque;

            // The percentage is saved, not KgNivelAlarme, which was only set on load.
            ModeloControlador.ParametrosEditaveis.PorcentagemNivelTanqueP1 = DadosCapacidadeP1.PorcentagemNivelAlarme;
            ModeloControlador.ParametrosEditaveis.PorcentagemNivelTanqueP2 = DadosCapacidadeP2.PorcentagemNivelAlarme;
            ModeloControlador.ParametrosEditaveis.PorcentagemNivelTanqueP3 = DadosCapacidadeP3.PorcentagemNivelAlarme;

            // The names are also copied into the fertilizer parameters read from the device's
            // ColecaoParametros. The rebuilt collection is then assigned back so the device
            // carries them.
            var fertil = ServicoTipoAplicacaoFertil.ObterFertil(ModeloControlador.DispositivoAplicando.ColecaoParametros);

            fertil.NomeProdutoP1 = string.IsNullOrWhiteSpace(DadosCapacidadeP1.NomeProduto) ? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1 : DadosCapacidadeP1.NomeProduto;
            fertil.NomeProdutoP2 = string.IsNullOrWhiteSpace(DadosCapacidadeP2.NomeProduto) ? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2 : DadosCapacidadeP2.NomeProduto;
            fertil.NomeProdutoP3 = string.IsNullOrWhiteSpace(DadosCapacidadeP3.NomeProduto) ? StringsFertil.ApresentacaoVelocidadeSimuladaProduto3 : DadosCapacidadeP3.NomeProduto;

            ModeloControlador.DispositivoAplicando.ColecaoParametros = ServicoTipoAplicacaoFertil.ObterColecao(fertil);

            // Any warning (anything but the default Nenhum) fails the save before the base save
            // runs, so the two stores are not left holding different names.
            var aviso = await
                ServicoDispositivoAplicando
                    .Alterar(
                        Bus, ModeloControlador.DispositivoAplicando.Identidade.IdentidadeDispositivo, ModeloControlador.DispositivoAplicando)
                    .WithSync();

            // The && short-circuits: the base save runs only when the device store returned the
            // default warning value.
            var ret = aviso == default && await base.TaskComandoSalvar().WithSync();

            // The popup runs only on success. Save is disabled even after a failure, so another
            // edit is needed before the user can retry.
            if (ret) ShowPopupSalvar.Execute(null);
            IsSalvarEnabled = false;

            return ret;
        }

        /// <summary>
        /// Example: with a null capacity and a null percentage, the helpers give 1000 and 10, so
        /// KgNivelAlarme becomes 1000 × 10 / 100 = 100.
        /// </summary>
        private void ProcessarDadosDoProduto(
            DadosAlarmeCapacidade dados, float? paramCapacidade, float? paramPorcentagem, string paramNome)
        {
            var capacidade = ObterCapacidadeTanque(paramCapacidade);
            var porcentagem = ObterPorcentagemNivelDoAlarme(paramPorcentagem);
            var nivelAlarme = CalcularNivelAlarme(capacidade, porcentagem);

            dados.NomeProduto = paramNome;
            dados.CapacidadeDoTanque = capacidade;
            dados.KgNivelAlarme = nivelAlarme;
        }

        /// <summary>
        /// The maths is done in decimal and rounded with Math.Round's default to-even rule.
        /// Example: 1234.5 and 15 give 185.175, which rounds to 185.18.
        /// </summary>
        private float CalcularNivelAlarme(float? capacidade, float? porcentagem)
        {
            // This branch is never reached from ProcessarDadosDoProduto, because both helpers
            // always return a value.
            if (!capacidade.HasValue || !porcentagem.HasValue) return 0;

            var resultado = (decimal)capacidade.Value * (decimal)porcentagem.Value / 100m;

            return (float)Math.Round(resultado, 2);
        }

        /// <summary>
        /// A null, zero or negative capacity becomes 1000.
        /// </summary>
        private float ObterCapacidadeTanque(float? capacidadeTanque) => capacidadeTanque is > 0 ? capacidadeTanque.Value : 1000f;

        /// <summary>
        /// Only null is replaced with 10. A stored 0 or a negative percentage is kept.
        /// </summary>
        private float ObterPorcentagemNivelDoAlarme(float? porcentagem) => porcentagem ?? 10f;

        private void DadosAlarmeCapacidade_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only name, capacity and alarm-kg changes re-evaluate Save; all other properties are
            // ignored.
            if (e.PropertyName is not (nameof(DadosAlarmeCapacidade.NomeProduto) or nameof(DadosAlarmeCapacidade.CapacidadeDoTanque) or nameof(DadosAlarmeCapacidade.KgNivelAlarme)))
                return;

            // Hidden products are not checked, so empty fields in them never block Save.
            IsSalvarEnabled = DadosCapacidadeCollection.All(d => !d.ExisteCampoVazio);
        }
    }
}
