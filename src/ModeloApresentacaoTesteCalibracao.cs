/*
 * Runs a calibration test for the product motors of a fertilizer controller. It builds one
 * Calibracao per section and product from the controller model and lets the user pick a product
 * and a section, or all sections. It then commands the hydraulic or positional motors over the bus
 * to turn a set number of times, collects the weighed output, and writes the resulting kg-per-turn
 * values back to the controller parameters. OnRunStarting stores the model, resets state through
 * FuncaoComandoLimparTudo, which derives tipoMotor, and only then subscribes to the status event
 * for that motor type. Motor status events and the stall timer are sent onto the
 * synchronizationContext, where AtualizarStatusDoMotor tracks progress and ends the test, while
 * AtribuirPermicoesDeTela recomputes what the screen allows after each state change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Maquina.Cadastro.ModeloAplicacao;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.ApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;
using Solribex.Presentation.View;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao
{
	public partial class ModeloApresentacaoTesteCalibracao : ModeloApresentacaoBase<ModeloControladorFertil>, IDisposable
    {
        /// <summary>
        /// Used both to subscribe to motor status events and to send motor query and command
        /// messages; the subscription it returns is kept in disposable.
        /// </summary>
        private readonly Bus bus;
        private readonly MessageDialog messageDialog;
        /// <summary>
        /// Timer callbacks and bus event handlers Send their work into this context, so calibration
        /// state and bound properties are only changed there; Send blocks the calling thread until
        /// the delegate has run.
        /// </summary>
        private readonly SynchronizationContext synchronizationContext;
        /// <summary>
        /// Created anew in each OnRunStarting and holds the status event subscription, so disposing
        /// it stops further motor updates from reaching this object.
        /// </summary>
        private DisposableContainer? disposable;
        /// <summary>
        /// Controller type read from the model in OnRunStarting; InicializarPropriedades maps it to
        /// tipoMotor and qtdProdutosUsados.
        /// </summary>
        private IdentidadeTipoControladorFertil identidadeTipoControladorFertil;
        /// <summary>
        /// The calibration whose motor progress is shown on screen; AtualizarStatusDoMotor updates
        /// turns, rpm and completion only for its component, and ComandarMotor reads the turn
        /// baseline only for it.
        /// </summary>
        private Calibracao? calibracaoSelecionada;
        /// <summary>
        /// Null when the controller type is in neither the hydraulic nor the positional set; then
        /// OnRunStarting shows an error and goes back, and ComandarMotor returns false without
        /// sending anything.
        /// </summary>
        private TipoMotor? tipoMotor;
        /// <summary>
        /// Number of products per section, 1 to 3 by controller type, or 0 for other types, which
        /// leaves calibracoes empty.
        /// </summary>
        private int qtdProdutosUsados;
        /// <summary>
        /// One entry per section and product pair, section-major: with 2 sections and 2 products
        /// the order is S1P1, S1P2, S2P1, S2P2.
        /// </summary>
        private List<Calibracao> calibracoes = new();

        /// <summary>
        /// The stall timer is created without a due time, so it stays idle until a start arms it;
        /// every command is wrapped in SynchronizedCommand, and the back command pops this view
        /// model from navigation.
        /// </summary>
        public ModeloApresentacaoTesteCalibracao(Bus bus, NavigationController navigationController, MessageDialog messageDialog, SynchronizationContext synchronizationContext) : base(bus, messageDialog, synchronizationContext, navigationController)
        {
            this.bus = bus;
            this.messageDialog = messageDialog;
            this.synchronizationContext = synchronizationContext;

		    // The timer callback runs on a thread-pool thread, so the stall check is sent to the
		    // captured context, like the motor status updates.
		    timerMotorParado = new Timer(_ => synchronizationContext.Send(VerificarSeMotorEstaParado, null));

            ComandoIniciarTesteFertilPeso = new SynchronizedCommand(FuncaoComandoIniciarTesteCalibracao);
            ComandoPararTesteFertilPeso = new SynchronizedCommand(FuncaoComandoInterromperTesteCalibracao);
            ComandoAdicionarPesoColetado = new SynchronizedCommand(FuncaoComandoAdicionarPesoColetado);
            ComandoSalvarNovaCalibracao = new SynchronizedCommand(FuncaoComandoSalvarCalibracao);
            ComandoLimpar = new SynchronizedCommand(FuncaoComandoLimparTudo);
            ComandoVoltar = new SynchronizedCommand(()=> navigationController.PopAsync(this));
        }

        private ObservableCollection<string> itensComboProdutos = new();
        public ObservableCollection<string> ItensComboProdutos => itensComboProdutos;

        /// <summary>
        /// Its first entry is TodasAsSecoes only when there are two or more sections;
        /// ObterIndiceSecao subtracts that offset to get the real section index.
        /// </summary>
        private ObservableCollection<string> itensComboSecoes = new();
        public ObservableCollection<string> ItensComboSecoes => itensComboSecoes;

        /// <summary>
        /// Weighings shown newest first: the key is the sequence number and the value is the weight
        /// as entered, before any split across sections.
        /// </summary>
        public ObservableCollection<KeyValuePair<int, float>> ItensColetados { get; } = new();

        public ICommand ComandoVoltar { get; }

        /// <summary>
        /// The command properties raise change notifications, but each one is only assigned in the
        /// constructor.
        /// </summary>
        public ICommand ComandoLimpar
        {
            get => field;
            private set
            {
                if (Equals(field, value)) return;
                field = value;
                OnPropertyChanged(nameof(ComandoLimpar));
            }
        } = null!;

        public ICommand ComandoIniciarTesteFertilPeso
        {
            get => field;
            private set
            {
                if (Equals(field, value)) return;
                field = value;
                OnPropertyChanged(nameof(ComandoIniciarTesteFertilPeso));
            }
        } = null!;

        public ICommand ComandoPararTesteFertilPeso
        {
            get => field;
            private set
            {
                if (Equals(field, value)) return;
                field = value;
                OnPropertyChanged(nameof(ComandoPararTesteFertilPeso));
            }
        } = null!;

        public ICommand ComandoAdicionarPesoColetado
        {
            get => field;
            private set
            {
                if (Equals(field, value)) return;
                field = value;
                OnPropertyChanged(nameof(ComandoAdicionarPesoColetado));
            }
        } = null!;

        public ICommand ComandoSalvarNovaCalibracao
        {
            get => field;
            private set
            {
                if (Equals(field, value)) return;
                field = value;
                OnPropertyChanged(nameof(ComandoSalvarNovaCalibracao));
            }
        } = null!;

        /// <summary>
        /// Permissions are recomputed before PropertyChanged is raised, so bound enablement is
        /// already consistent when the view reacts to the new test state.
        /// </summary>
        public bool TesteEmAndamento
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnTesteEmAndamentoChanged();
                OnPropertyChanged(nameof(TesteEmAndamento));
            }
        }

        public string TextoStatusDoTeste
        {
            get => field;
            set
            {
                if (string.Equals(field, value, StringComparison.Ordinal)) return;
                field = value;
                OnPropertyChanged(nameof(TextoStatusDoTeste));
            }
        } = StringsFertil.NaoIniciado;

        /// <summary>
        /// A count despite its name: incremented each time a test finishes in
        /// AtualizarStatusDoMotor and set back to 0 by InicializarPropriedades.
        /// </summary>
        public int TextoQtdTestesRealizados
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(TextoQtdTestesRealizados));
            }
        }

        public float PesoColetado
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(PesoColetado));
            }
        }

        public float PesoMedioColetado
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(PesoMedioColetado));
            }
        }

        /// <summary>
        /// A change reselects the calibration for the new product; an equal value is ignored, so no
        /// handler runs.
        /// </summary>
        public string ProdutoSelecionado
        {
            get => field;
            set
            {
                if (string.Equals(field, value, StringComparison.Ordinal)) return;
                field = value;
                OnProdutoSelecionadoChanged();
                OnPropertyChanged(nameof(ProdutoSelecionado));
            }
        } = string.Empty;

        /// <summary>
        /// A change reselects the calibration, rebuilds ItensColetados from its weighings and
        /// recomputes permissions.
        /// </summary>
        public string SecaoSelecionada
        {
            get => field;
            set
            {
                if (string.Equals(field, value, StringComparison.Ordinal)) return;
                field = value;
                OnSecaoSelecionadaChanged();
                OnPropertyChanged(nameof(SecaoSelecionada));
            }
        } = string.Empty;

        /// <summary>
        /// The motor's absolute turn counter, read just before the selected motor is started;
        /// GiroAtualDoMotor is measured from this baseline.
        /// </summary>
        public uint GiroInicialDoMotor
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(GiroInicialDoMotor));
            }
        }

        public uint GiroAtualDoMotor
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(GiroAtualDoMotor));
            }
        }

        public float RpmDeCalibracao
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(RpmDeCalibracao));
            }
        }

        /// <summary>
        /// Set only from status events, where anything below 10 rpm is shown as 0, and reset to 0
        /// when the test is stopped or finishes.
        /// </summary>
        public float RpmReal
        {
            get => field;
            private set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(RpmReal));
            }
        }

        public float CalibracaoAtualEmKgPorVolta
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(CalibracaoAtualEmKgPorVolta));
            }
        }

        public int TotalDeGirosParaCalibracao
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(TotalDeGirosParaCalibracao));
            }
        }

        public bool SecaoNaoCalibrada
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(SecaoNaoCalibrada));
            }
        }

        public bool PermitidoSalvar
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(PermitidoSalvar));
            }
        }

        public bool PermitidoIniciarTesteCalibracao
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(PermitidoIniciarTesteCalibracao));
            }
        }

        public bool PermitidoAlterarProdutoSelecionado
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(PermitidoAlterarProdutoSelecionado));
            }
        }

        public bool PermitidoAlterarSecaoSelecionada
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(PermitidoAlterarSecaoSelecionada));
            }
        }

        public bool PermitidoAdicionarPesoColetado
        {
            get => field;
            set
            {
                if (field == value) return;
                field = value;
                OnPropertyChanged(nameof(PermitidoAdicionarPesoColetado));
            }
        }

		/// <summary>
		/// Tri-state: null until the first start or weighing fixes it from SecaoSelecionada, true
		/// for all sections and false for a single section. Once set it stays until
		/// InicializarPropriedades clears it, and while set the product choice is locked.
		/// </summary>
		public bool? ModoTesteTodasAsSecoes
		{
            get;
            set
            {
                if (field == value) return;
                field = value;
                OnModoTesteTodasAsSecoesChanged();
                OnPropertyChanged(nameof(ModoTesteTodasAsSecoes));
            }
		}

        /// <summary>
        /// Assigned in OnRunStarting before anything else reads it; every calibration, name and
        /// parameter write goes through this model.
        /// </summary>
        protected ModeloControladorFertil ModeloControlador
        {
            get => field;
            set
            {
                if (Equals(field, value)) return;
                field = value;
                OnPropertyChanged(nameof(ModeloControlador));
            }
		} = null!;

        private sealed partial class Calibracao
        {
            public string NomeProduto { get; init; } = null!;
            public string NomeSecao { get; init; } = null!;
            /// <summary>
            /// Can be null; starting treats a calibration without a component as a failure, and
            /// stopping skips it.
            /// </summary>
            public IdentidadeComponente IdentidadeComponente { get; set; } = null!;
            public int TotalDeGirosParaCalibracao { get; private set; }
            public float RpmDeCalibracao { get; }
            public float RpmReal { get; set; }
            public List<float> PesosColetados { get; set; } = null!;
            /// <summary>
            /// Average of the weighings. With none, DefaultIfEmpty supplies the weight the current
            /// calibration predicts, e.g. 0.05 kg/turn × 100 turns = 5 kg, so PesoMedioPorVolta
            /// then gives back 0.05. A null list yields 0.
            /// </summary>
            public float PesoMedioColetado => PesosColetados?.DefaultIfEmpty(CalibracaoAtualKgPorVolta * TotalDeGirosParaCalibracao).Average() ?? 0;
            /// <summary>
            /// The value that gets saved: weighings of 4.8 and 5.2 kg over 100 turns average 5.0,
            /// giving 5.0 / 100 = 0.05 kg per turn.
            /// </summary>
            public float PesoMedioPorVolta => PesoMedioColetado / TotalDeGirosParaCalibracao;
            public int QuantidadeDePesosColetados => PesosColetados?.Count ?? 0;
            public float CalibracaoAtualKgPorVolta { get; set; }
            /// <summary>
            /// True from just before a start command is sent until a status event reports more than
            /// 10 rpm for this component or the test is stopped; the stall check treats any entry
            /// still true as a motor that never started.
            /// </summary>
            public bool AguardandoInicioEfetivo { get; set; }
        }

		/// <summary>
		/// After the base cleanup, stops the stall timer and drops the status event subscription.
		/// </summary>
		protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            timerMotorParado.Dispose();
            disposable?.Dispose();
        }

        /// <summary>
        /// Order matters: the reset runs first because it derives tipoMotor from the controller
        /// type, and the switch then subscribes to the status event of that motor family.
        /// </summary>
        protected override async Task OnRunStarting(ModeloControladorFertil input)
        {
            // Garante que o modelo de apresentação não vai apontar null em alguma propriedade/método
            Requires.NotNull(input, nameof(input));
            ModeloControlador = input;
            // A direct cast, so a controller type value of any other type throws
            // InvalidCastException here.
            identidadeTipoControladorFertil = (IdentidadeTipoControladorFertil)ModeloControlador.IdentidadeTipoControlador.Valor;

            disposable = new DisposableContainer();

            FuncaoComandoLimparTudo();

            switch (tipoMotor)
            {
                case TipoMotor.Hidraulico:
                    disposable.Add(bus.RegisterEventHandler<StatusControladorMotorAlterado>(StatusControladorMotorHidraulicoAlterado_EventHandler));
                    break;
                case TipoMotor.EletricoPosicional:
                    disposable.Add(bus.RegisterEventHandler<StatusControladorMotorPosicionalAlterado>(StatusControladorMotorPosicionalAlterado_EventHandler));
                    break;
                // Unsupported controller type: no status event is subscribed, the error is shown
                // and the back command leaves the screen.
                default:
                    await messageDialog.ShowAsync(StringsFertil.TipoDeControladorInvalidoParaTesteDeCalibracao, null, EventLevel.Error);
                    ComandoVoltar.Execute(null);
                    break;
            }
        }

        /// <summary>
        /// Disposes this view model, which stops the timer and the subscription, before the base
        /// class finishes the run.
        /// </summary>
        protected override Task OnRunFinishing()
        {
            Dispose();
            disposable?.Dispose();
            return base.OnRunFinishing();
		}

		/// <summary>
		/// Rebuilds all state from the controller model and discards collected weights; used at
		/// start, by the clear command and after a successful save. Calibrations must exist before
		/// the combos are filled, and the combos before the calibration is selected and permissions
		/// are computed.
		/// </summary>
		private void FuncaoComandoLimparTudo()
        {
            InicializarPropriedades();

            PopularComboBoxProdutosSecoes();
            AlterarCalibracaoSelecionada();

			AtribuirPermicoesDeTela();
        }

        private enum TipoMotor
        {
            Hidraulico,
            EletricoPosicional
        }

        private void InicializarPropriedades()
        {
			Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

			// A commanded motor has this long to exceed 10 rpm before VerificarSeMotorEstaParado
			// aborts the test.
			tempoLimiteMotorParado = TimeSpan.FromSeconds(3);

            TesteEmAndamento = false;
            TextoStatusDoTeste = StringsFertil.NaoIniciado;
            // Clearing the mode unlocks the product and section choices again.
            ModoTesteTodasAsSecoes = null;
            dateTimeInicioDaCalibracao = null;

            PesoMedioColetado = 0;
            PesoColetado = 0;
            TextoQtdTestesRealizados = 0;
            GiroAtualDoMotor = 0;
            ItensColetados.Clear();

            // Only the listed hydraulic and positional types are supported; any other type leaves
            // tipoMotor null.
            tipoMotor = identidadeTipoControladorFertil switch
            {
                IdentidadeTipoControladorFertil.Produto1Hidraulico or IdentidadeTipoControladorFertil.Produto2Hidraulico or IdentidadeTipoControladorFertil.Produto3Hidraulico or IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia => TipoMotor.Hidraulico,
                IdentidadeTipoControladorFertil.Produto1Posicional or IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia or IdentidadeTipoControladorFertil.Produto2Posicional or IdentidadeTipoControladorFertil.Produto3Posicional => TipoMotor.EletricoPosicional,
                _ => null,
            };

			// The product count comes from the same type: Produto1 variants give 1, Produto2 give
			// 2, Produto3 give 3, anything else 0.
			qtdProdutosUsados = identidadeTipoControladorFertil switch
			{
				IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia or IdentidadeTipoControladorFertil.Produto1Hidraulico or IdentidadeTipoControladorFertil.Produto1Posicional or IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia => 1,
				IdentidadeTipoControladorFertil.Produto2Hidraulico or IdentidadeTipoControladorFertil.Produto2Posicional => 2,
				IdentidadeTipoControladorFertil.Produto3Hidraulico or IdentidadeTipoControladorFertil.Produto3Posicional => 3,
				_ => 0,
			};

            calibracoes.Clear();
			// Sections outer, products inner. Each pair reads its component, stored calibration
			// and product name from the model by the same section and product indexes.
			for (int indexSecao = 0; indexSecao < ModeloControlador.DispositivoControlando.Secoes.Count; indexSecao++)
            {
				for (int indexProduto = 0; indexProduto < qtdProdutosUsados; indexProduto++)
                {
                    string nomeSecao = GerarNomeSecao(indexSecao);
                    string nomeProduto = ObterOuGerarNomeProduto(indexProduto);
                    IdentidadeComponente identidadeComponente = ObterDoControladorIdentidadeComponenteTeorico(indexProduto, indexSecao);
                    float? calibracao = ObterDoControladorParametroCalibracao(indexProduto, indexSecao);

					// Turns and rpm are per product, not per section, and fall back to 100 when
					// unset: a null VoltasCalibracaoP2 gives 100 turns to every section of product
					// 2.
					int voltasCalibracao = indexProduto switch
					{
						0 => ModeloControlador.Parametros.VoltasCalibracaoP1 ?? 100,
						1 => ModeloControlador.Parametros.VoltasCalibracaoP2 ?? 100,
						2 => ModeloControlador.Parametros.VoltasCalibracaoP3 ?? 100,
						_ => 100
					};

					float rpmDeCalibracao = indexProduto switch
					{
						0 => ModeloControlador.Parametros.RpmCalibracaoP1 ?? 100f,
						1 => ModeloControlador.Parametros.RpmCalibracaoP2 ?? 100f,
						2 => ModeloControlador.Parametros.RpmCalibracaoP3 ?? 100f,
						_ => 100f
					};

					calibracoes.Add(new Calibracao(nomeProduto, nomeSecao, identidadeComponente, calibracao, voltasCalibracao, rpmDeCalibracao));
                }
            }
        }

        /// <summary>
        /// Names are taken distinct in calibration order, so products that share a configured name
        /// collapse into one combo entry.
        /// </summary>
        private void PopularComboBoxProdutosSecoes()
        {
            ItensComboSecoes.Clear();
            ItensComboProdutos.Clear();

            foreach (string produto in calibracoes.Select(c => c.NomeProduto).Distinct()) ItensComboProdutos.Add(produto);

            List<string> secoes = calibracoes.Select(c => c.NomeSecao).Distinct().ToList();
            // TodasAsSecoes is offered only with two or more sections: three sections give
            // [TodasAsSecoes, name 1, name 2, name 3], while one section gives just [name 1].
            if (secoes.Count > 1) ItensComboSecoes.Add(StringsFertil.TodasAsSecoes);
            foreach (string secao in secoes) ItensComboSecoes.Add(secao);

            // With no sections, or a controller type that maps to 0 products, both combos stay
            // empty and nothing is selected, so OnRunStarting reaches its unsupported-type branch.
            if (ItensComboSecoes.Count == 0 || ItensComboProdutos.Count == 0) return;
            // Picks the first entry, which is TodasAsSecoes when there are several sections.
            // Setters ignore an unchanged value, so when names match the previous run no change
            // handler fires, which is why FuncaoComandoLimparTudo selects the calibration itself
            // afterwards.
            SecaoSelecionada = ItensComboSecoes[0];
            ProdutoSelecionado = ItensComboProdutos[0];
        }

        /// <summary>
        /// Product slots 0, 1 and 2 map to the section's ComponenteTeorico0, ComponenteTeorico2 and
        /// ComponenteTeorico4; the section index is the same one used for Secoes and
        /// ParametrosSecaoEditavel.
        /// </summary>
        private IdentidadeComponente ObterDoControladorIdentidadeComponenteTeorico(int indexProduto, int indexSecao)
        {
            Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

			return indexProduto switch
			{
				0 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico0.IdentidadeComponente,
				1 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico2.IdentidadeComponente,
				2 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico4.IdentidadeComponente,
				_ => null!
			};
		}

        /// <summary>
        /// Returns the section's stored calibration for that product, which may be null when none
        /// has been set.
        /// </summary>
        private float? ObterDoControladorParametroCalibracao(int indexProduto, int indexSecao)
        {
            Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

			return indexProduto switch
			{
				0 => ModeloControlador.ParametrosSecaoEditavel[indexSecao].CalibracaoP1,
				1 => ModeloControlador.ParametrosSecaoEditavel[indexSecao].CalibracaoP2,
				2 => ModeloControlador.ParametrosSecaoEditavel[indexSecao].CalibracaoP3,
				_ => null,
			};
		}

        /// <summary>
        /// Writes the section's own kg-per-turn into the per-section parameters and the mean across
        /// all sections of that product into the controller-wide parameter: sections at 0.050 and
        /// 0.054 give 0.052. The product index is the combo position, so it matches P1 to P3 only
        /// while product names are distinct.
        /// </summary>
        private void SetarCalibracaoNoParametrosSecaoEditavelNoControlador(Calibracao calibracao)
        {
            Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

			float novaCalibracao = calibracao.PesoMedioPorVolta;
            int indexProduto = ObterIndiceComboProduto(calibracao.NomeProduto);
            int indexSecao = ObterIndiceSecao(calibracao.NomeSecao);
            // The mean covers every section of the product and is rewritten on each call, so after
            // the save loop it holds the same value whichever section came last.
            float mediaProdutoDasSecoes = calibracoes.Where(c => c.NomeProduto == calibracao.NomeProduto).Average(c => c.PesoMedioPorVolta);

            if (indexProduto == 0)
            {
                ModeloControlador.ParametrosSecaoEditavel[indexSecao].CalibracaoP1 = novaCalibracao;
                ModeloControlador.ParametrosEditaveis.CalibracaoP1 = mediaProdutoDasSecoes;
            }
            else if (indexProduto == 1)
            {
                ModeloControlador.ParametrosSecaoEditavel[indexSecao].CalibracaoP2 = novaCalibracao;
                ModeloControlador.ParametrosEditaveis.CalibracaoP2 = mediaProdutoDasSecoes;
            }
            else if (indexProduto == 2)
            {
                ModeloControlador.ParametrosSecaoEditavel[indexSecao].CalibracaoP3 = novaCalibracao;
                ModeloControlador.ParametrosEditaveis.CalibracaoP3 = mediaProdutoDasSecoes;
            }
        }

        private int ObterIndiceComboProduto(string nomeItemProduto) => ItensComboProdutos.IndexOf(nomeItemProduto);
        private int ObterIndiceComboSecao(string nomeItemSecao) => ItensComboSecoes.IndexOf(nomeItemSecao);
        /// <summary>
        /// Removes the TodasAsSecoes offset: with [TodasAsSecoes, S1, S2], S2 sits at combo index 2
        /// and maps to section index 1; with a single section there is no offset and S1 maps to 0.
        /// </summary>
        private int ObterIndiceSecao(string nomeItemSecao) => ObterIndiceComboSecao(nomeItemSecao) - (ItensComboSecoes[0] == StringsFertil.TodasAsSecoes ? 1 : 0);
        /// <summary>
        /// Section names are 1-based, so index 0 becomes the Secao text followed by 1.
        /// </summary>
        private string GerarNomeSecao(int indexSecao) => $"{StringsFertil.Secao} {indexSecao + 1}";
        /// <summary>
        /// Uses the configured product name, or a fixed resource name when it is unset; indexes
        /// outside 0 to 2 give an empty name.
        /// </summary>
        private string ObterOuGerarNomeProduto(int indexProduto)
        {
            Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

			return indexProduto switch
			{
				0 => ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1,
				1 => ModeloControlador.Parametros.NomeProdutoP2 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2,
				2 => ModeloControlador.Parametros.NomeProdutoP3 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto3,
				_ => string.Empty,
			};
		}

        /// <summary>
        /// A second start while running is ignored. The first start or weighing stamps the start
        /// time and fixes the mode. On success the stall timer is armed once and the test is marked
        /// running; on failure the waiting flags are cleared and an error names either all sections
        /// or the selected section and product.
        /// </summary>
        private async Task FuncaoComandoIniciarTesteCalibracao()
        {
            if (TesteEmAndamento) return;

            VerificarOuSetarDataHoraInicialDaCalibracao();
            SetarModoTesteUmaSecaoOuTodas();
            AlterarCalibracaoSelecionada();

            // Possible once the mode has been fixed to a single section and the user then picks
            // TodasAsSecoes, since section changes stay allowed in that mode.
            if (ModoTesteTodasAsSecoes == false && SecaoSelecionada.Equals(StringsFertil.TodasAsSecoes, StringComparison.CurrentCultureIgnoreCase))
            {
                await messageDialog.ShowAsync(StringsFertil.ProibidoIniciarTesteTodasSecoers, StringsFertil.FalhaExecutarTodasSecoesTitulo, EventLevel.Error);
                return;
            }

            PesoColetado = 0;
            // Clears flags left by an earlier run, so the stall check only watches the motors
            // started now.
            foreach (Calibracao calibracao in calibracoes) calibracao.AguardandoInicioEfetivo = false;

            if (!await ComandarMotorDoProdutoSecaoSelecionados())
            {
                foreach (Calibracao calibracao in calibracoes) calibracao.AguardandoInicioEfetivo = false;

				// The section and product named are those of the selected calibration, or empty
				// when none is selected.
				CompositeFormat compositMensagemUmaSecao = CompositeFormat.Parse(StringsFertil.FalhaExecutarSecaoConteudo);
				object[] parametrosMensagemUmaSecao = [calibracaoSelecionada?.NomeSecao ?? string.Empty, calibracaoSelecionada?.NomeProduto ?? string.Empty];
				string mensagem = ModoTesteTodasAsSecoes == true ? StringsFertil.FalhaExecutarTodasSecoesConteudo : string.Format(CultureInfo.CurrentCulture, compositMensagemUmaSecao, parametrosMensagemUmaSecao);
				string titulo = ModoTesteTodasAsSecoes == true ? StringsFertil.FalhaExecutarTodasSecoesTitulo : StringsFertil.FalhaExecutarSecaoTitulo;

				await messageDialog.ShowAsync(mensagem, titulo, EventLevel.Error);
                return;
            }

            // One-shot: due after tempoLimiteMotorParado, with no period.
            timerMotorParado.Change(tempoLimiteMotorParado, Timeout.InfiniteTimeSpan);

			TextoStatusDoTeste = StringsFertil.TesteEmAndamento;
            TesteEmAndamento = true;

            AtribuirPermicoesDeTela();
        }

        /// <summary>
        /// Sends a stop to every calibration that has a component, across all products and
        /// sections, not only those started. Results are combined with &amp;=, so one failed stop
        /// does not skip the rest. The display is reset and the turn target falls back to the
        /// selected calibration's, or 100.
        /// </summary>
        private async Task FuncaoComandoInterromperTesteCalibracao()
        {
            bool parouTudo = true;
            foreach (Calibracao calibracao in calibracoes)
            {
                calibracao.AguardandoInicioEfetivo = false;
                if (calibracao.IdentidadeComponente == null) continue;
                parouTudo &= await ComandarMotor(calibracao.IdentidadeComponente, 0f, 0, true);
            }
            if (!parouTudo) await messageDialog.ShowAsync(StringsFertil.ErroAlterandoComandoMotor, StringsFertil.Erro, EventLevel.Error);

            RpmReal = 0;
            GiroAtualDoMotor = 0;

            TotalDeGirosParaCalibracao = calibracaoSelecionada?.TotalDeGirosParaCalibracao ?? 100;
            TextoStatusDoTeste = StringsFertil.TesteInterrompido;
            TesteEmAndamento = false;
        }

        /// <summary>
        /// In single-section mode only the selected calibration's motor is commanded; in
        /// all-sections mode every section of the selected product is. A calibration without a
        /// component fails the whole start.
        /// </summary>
        private async Task<bool> ComandarMotorDoProdutoSecaoSelecionados(bool parar = false)
        {
            if (ModoTesteTodasAsSecoes == false)
            {
                // Without a selected calibration or component nothing is sent and the start fails.
                if (calibracaoSelecionada?.IdentidadeComponente == null) return false;

                float rpmDeCalibracao = calibracaoSelecionada.RpmDeCalibracao;
                int numeroGiros = calibracaoSelecionada.TotalDeGirosParaCalibracao;

                // Flagged before the command is sent, so the stall check also catches a motor that
                // accepts the command but never turns.
                calibracaoSelecionada.AguardandoInicioEfetivo = true;
                return await ComandarMotor(calibracaoSelecionada.IdentidadeComponente, rpmDeCalibracao, numeroGiros, parar);
            }

            bool comandouTodosOsMotores = true;
            List<Calibracao> calibracoesDoProdutoSelecionado = calibracoes.Where(c => c.NomeProduto == ProdutoSelecionado).ToList();
            foreach (Calibracao calibracao in calibracoesDoProdutoSelecionado)
            {
                if (calibracao.IdentidadeComponente == null)
                {
                    comandouTodosOsMotores = false;
                    continue;
                }

                float rpmDeCalibracao = calibracao.RpmDeCalibracao;
                int numeroGiros = calibracao.TotalDeGirosParaCalibracao;

                calibracao.AguardandoInicioEfetivo = true;
                comandouTodosOsMotores &= await ComandarMotor(calibracao.IdentidadeComponente, rpmDeCalibracao, numeroGiros, parar);
            }

            if (!comandouTodosOsMotores && !parar)
            {
                // When any start failed, every section of the product that has a component is sent
                // a stop, including those that did start, so no motor is left running after a
                // failed start.
                foreach (Calibracao calibracao in calibracoesDoProdutoSelecionado)
                {
                    if (calibracao.IdentidadeComponente == null) continue;
                    calibracao.AguardandoInicioEfetivo = false;
                    await ComandarMotor(calibracao.IdentidadeComponente, 0f, 0, true);
                }
            }

            return comandouTodosOsMotores;
        }

        // Se o motor não resopnder considera falha no motor e interrompe para não gerar üma calibração ruim
        private TimeSpan tempoLimiteMotorParado;
        /// <summary>
        /// Created in the constructor, armed once per successful start and disposed in Dispose.
        /// </summary>
        private Timer timerMotorParado;
		/// <summary>
		/// If any commanded motor still has not exceeded 10 rpm when the timer fires, the whole
		/// test is stopped and an error naming that motor's section and product is shown. Both
		/// calls are started without being awaited, since this callback is synchronous. If every
		/// motor has started, nothing happens.
		/// </summary>
		private void VerificarSeMotorEstaParado(object? state)
        {
            // Sent from the timer thread to the UI context, like the motor status updates. Only
            // the first calibration still waiting for rotation is named in the message.
            Calibracao? calibracao = calibracoes.FirstOrDefault(c => c.AguardandoInicioEfetivo);
            if (calibracao != null)
            {
                FuncaoComandoInterromperTesteCalibracao().Forget();
                
                string nomeSecao = calibracao.NomeSecao;
                string nomeProduto = calibracao.NomeProduto;
                CompositeFormat compositMensagemUmaSecao = CompositeFormat.Parse(StringsFertil.FalhaExecutarSecaoConteudo);
                string mensagem = string.Format(CultureInfo.CurrentCulture, compositMensagemUmaSecao, [nomeSecao, nomeProduto]);

                messageDialog.ShowAsync(mensagem, StringsFertil.FalhaExecutarSecaoTitulo, EventLevel.Error).Forget();
            }
        }

        /// <summary>
        /// Succeeds only when the bus reports Nenhum for the command. The device identity chain
        /// must be non-null. rpm and voltas are ignored when stopping.
        /// </summary>
        private async Task<bool> ComandarMotor(IdentidadeComponente identidadeComponente, float rpm, int voltas, bool pararMotor = false)
        {
            Requires.NotNull(ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo, "ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo");

			switch (tipoMotor)
            {
                case TipoMotor.Hidraulico:
                    // Only the selected component's turn counter is read when it is started,
                    // because progress on screen is tracked against that one motor. A failed read
                    // aborts the command before the motor is started; a stop is always sent.
                    if (!pararMotor && identidadeComponente == calibracaoSelecionada?.IdentidadeComponente)
                    {
                        Result<ControladorMotor, AvisosControladorMotor> consulta = await bus.Send(new ObterControladorMotor(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, identidadeComponente, true, true));
                        if (!consulta.TryGetValue(out ControladorMotor? controladorMotor, out AvisosControladorMotor aviso) || aviso != AvisosControladorMotor.Nenhum || controladorMotor is null) return false;
                        // Captured before the start command, so turns in later status events are
                        // counted from this value.
                        GiroInicialDoMotor = controladorMotor.Status.TotalDeVoltas;
                    }

                    // An empty command stops the motor. Otherwise the motor is asked to run at the
                    // given rpm for the given number of turns, and the call succeeds only on
                    // Nenhum.
                    return await bus.Send(new AlterarComandoControladorMotor(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, identidadeComponente, pararMotor ? new() : new(rpm, (uint)voltas))) == AvisosControladorMotor.Nenhum;

                // The same sequence for positional motors, using their own query and command
                // messages and their own warning type.
                case TipoMotor.EletricoPosicional:
                    if (!pararMotor && identidadeComponente == calibracaoSelecionada?.IdentidadeComponente)
                    {
                        Result<ControladorMotorPosicional, AvisosControladorMotorPosicional> consulta = await bus.Send(new ObterControladorMotorPosicional(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, identidadeComponente, true, true));
                        if (!consulta.TryGetValue(out ControladorMotorPosicional? controladorMotorPosicional, out AvisosControladorMotorPosicional aviso) || aviso != AvisosControladorMotorPosicional.Nenhum || controladorMotorPosicional is null) return false;
						GiroInicialDoMotor = controladorMotorPosicional.Status.TotalDeVoltas;
                    }

					return await bus.Send(new AlterarComandoControladorMotorPosicional(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, identidadeComponente, pararMotor ? new() : new(rpm, (uint)voltas))) == AvisosControladorMotorPosicional.Nenhum;
            }

            // Unsupported motor type: nothing is sent and the command counts as failed.
            return false;
        }

        /// <summary>
        /// Like a start, the first weighing stamps the start time and fixes the mode. Rejects a
        /// single-section weighing while TodasAsSecoes is selected, and any weight of zero or less.
        /// </summary>
        private async Task FuncaoComandoAdicionarPesoColetado()
        {
            VerificarOuSetarDataHoraInicialDaCalibracao();
            SetarModoTesteUmaSecaoOuTodas();

			if (ModoTesteTodasAsSecoes == false && SecaoSelecionada.Equals(StringsFertil.TodasAsSecoes, StringComparison.CurrentCultureIgnoreCase))
			{
				await messageDialog.ShowAsync(StringsFertil.ProibidoAddPesoTodasSecoes, StringsFertil.Erro, EventLevel.Error);
				return;
			}

			if (PesoColetado <= 0)
			{
				await messageDialog.ShowAsync(StringsFertil.OPesoColetadoEZero, null, EventLevel.Error);
				return;
			}

			// In all-sections mode a single weighing is split evenly among the sections of the
			// product. Each section's average is still computed separately at save time.
			if (ModoTesteTodasAsSecoes == true)
			{
				// Adiciona o rateio do peso para as calibrações do produto e calcula a média individualmente na hora de Salvar, usado quando todas as seções estão sendo testadas
				foreach (Calibracao calibracao in calibracoes.Where(c => c.NomeProduto == ProdutoSelecionado))
				{
					// The divisor is the total section count: 12 kg with 3 sections adds 4 kg to
					// each section of the product.
					calibracao.PesosColetados.Add(PesoColetado / ModeloControlador.DispositivoControlando.Secoes.Count);
				}
			}
			else
			{
				if (calibracaoSelecionada == null)
				{
					await messageDialog.ShowAsync(StringsFertil.NenhumaCalibracaoSelecionada, StringsFertil.Erro, EventLevel.Error);
					return;
				}
				calibracaoSelecionada.PesosColetados.Add(PesoColetado);
			}

			// The next number is one above the largest shown, so numbering continues after the
			// list is rebuilt: with keys 1 to 3 shown the next weighing is 4, and an empty list
			// starts at 1.
			int numeroColeta = ItensColetados.Count == 0 ? 1 : ItensColetados.Max(x => x.Key) + 1;
			// Inserted at position 0 to keep the newest on top, showing the weight as entered, not
			// a per-section share.
			ItensColetados.Insert(0, new KeyValuePair<int, float>(numeroColeta, PesoColetado));

			PesoColetado = 0;
			// Reselects the calibration now that its weights have changed; permissions then show
			// whether every section of the product has a weighing, which enables saving.
			AlterarCalibracaoSelecionada();
			AtribuirPermicoesDeTela();
        }
        
        private void SetarModoTesteUmaSecaoOuTodas()
        {
            // Only a null mode is set: true when TodasAsSecoes is selected, ignoring case in the
            // current culture, otherwise false; later calls keep it until a clear.
            ModoTesteTodasAsSecoes ??= SecaoSelecionada.Equals(StringsFertil.TodasAsSecoes, StringComparison.CurrentCultureIgnoreCase);
        }

        private DateTime? dateTimeInicioDaCalibracao;
        /// <summary>
        /// Only the first start or weighing after a clear stamps the time; the duration reported on
        /// save is measured from it.
        /// </summary>
        private void VerificarOuSetarDataHoraInicialDaCalibracao() => dateTimeInicioDaCalibracao ??= DateTime.Now;

        /// <summary>
        /// Registers a summary SistemaCalibrado alarm for the applying device, with the current
        /// sensor position and the time elapsed since the start stamp in seconds, or 0 when there
        /// is none. A first start 90 s before saving reports 90 s.
        /// </summary>
        private async Task ApontarAlarmeSistemaCalibrado()
        {
            IdentidadeApontamentoAlarmeResumido identidadeAlarme = new(ModeloControlador.DispositivoAplicando.Identidade, FabricaIdentidadeAlarmeFertil.SistemaCalibrado, CoarseSolribexEpochDateTime.Now);
            float duracaoDaCalibracaoEmSegundos = dateTimeInicioDaCalibracao != null ? (float)(DateTime.Now - dateTimeInicioDaCalibracao.Value).TotalSeconds : 0;
            ApontamentoAlarmeResumido apontamentoAlarmeResumido = new(identidadeAlarme, ModeloControlador.SessaoDeTrabalho.Identidade, ModeloControlador.StatusControlador.SensorPosicao.Posicao, new Second(duracaoDaCalibracaoEmSegundos), 0);
            await ServicoApontamentoAlarmeResumido.Cadastrar(Bus, ModeloControlador.DispositivoAplicando.Identidade.IdentidadeDispositivo, apontamentoAlarmeResumido);
        }

        /// <summary>
        /// Requires save permission and no running test, and every section of the selected product
        /// must have at least one weighing. Only then are values written and the configuration
        /// saved. An alarm is recorded only when a work session exists, and a successful save
        /// clears all state and collected weights.
        /// </summary>
        private async Task FuncaoComandoSalvarCalibracao()
        {
			Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

			if (!PermitidoSalvar || TesteEmAndamento)
            {
                await messageDialog.ShowAsync(StringsFertil.ProibidoSalvar, StringsFertil.Erro, EventLevel.Error);
                return;
            }

			// Sections are checked in calibration order; the first one without weighings is
			// selected so the user sees which one is missing.
			string? nomeSecaoDeCalibracaoNaoRealizada = calibracoes.FirstOrDefault(c => c.NomeProduto == ProdutoSelecionado && c.PesosColetados.Count == 0)?.NomeSecao;
			if (nomeSecaoDeCalibracaoNaoRealizada != null)
			{
				if (!string.IsNullOrWhiteSpace(nomeSecaoDeCalibracaoNaoRealizada)) SecaoSelecionada = nomeSecaoDeCalibracaoNaoRealizada;
				await messageDialog.ShowAsync(StringsFertil.NecessarioCalibrarTodasSecoesParaSalvar, StringsFertil.Erro, EventLevel.Error);
				return;
			}

			// Seta a calibração no ModeloControlador e salva
			List<Calibracao> calibracoesDoProdutoSelecionado = calibracoes.Where(c => c.NomeProduto == ProdutoSelecionado).ToList();
            // Each section of the product is written separately, and each write also overwrites
            // the product-wide mean.
            foreach (Calibracao calibracao in calibracoesDoProdutoSelecionado) SetarCalibracaoNoParametrosSecaoEditavelNoControlador(calibracao);

            if (!await ModeloControlador.SalvarConfiguracao())
            {
                await messageDialog.ShowAsync(StringsFertil.ErroSalvandoNovaCalibracao, StringsFertil.Erro, EventLevel.Error);
                return;
            }

			if (ModeloControlador.SessaoDeTrabalho is not null) await ApontarAlarmeSistemaCalibrado();
			await messageDialog.ShowAsync(StringsFertil.CalibracaoSalva, StringsFertil.Sucesso, EventLevel.Notification);
			FuncaoComandoLimparTudo();
		}

        // Variables Sincronização
        private void AtualizarStatusDoMotor(float rpm, uint totalDeVoltas, IdentidadeComponente? idComponente, float potencia)
        {
            Calibracao? calibracao = calibracoes.FirstOrDefault(c => c.IdentidadeComponente == idComponente);
            if (idComponente == null || calibracao == null || !TesteEmAndamento) return;

            calibracao.RpmReal = rpm;
            if (rpm > 10f) calibracao.AguardandoInicioEfetivo = false;

            if (idComponente != calibracaoSelecionada?.IdentidadeComponente) return;

            GiroAtualDoMotor = totalDeVoltas - GiroInicialDoMotor;
            RpmReal = rpm < 10 ? 0 : rpm;

            bool travado = rpm < 10 && potencia < 1; // Potencia variado no hidráulico, aumentando seja para aumentar o RPM ou manter o RPM constante com a engrenagem travada
            if (GiroAtualDoMotor >= calibracaoSelecionada.TotalDeGirosParaCalibracao || travado)
            {
                Debug.WriteLine("Parou motor: " + idComponente);

                RpmReal = 0;
                // Clamped to the target, so the display never shows more turns than planned.
                GiroAtualDoMotor = (uint)calibracaoSelecionada.TotalDeGirosParaCalibracao;
                TextoStatusDoTeste = StringsFertil.TesteFinalizado;
                TextoQtdTestesRealizados++;
                TesteEmAndamento = false;
            }
        }

        /// <summary>
        /// Send blocks the bus handler until the update has run on the captured context; only then
        /// does the handler report completion.
        /// </summary>
        private Task StatusControladorMotorHidraulicoAlterado_EventHandler(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
        {
            synchronizationContext.Send(_ =>
            {
                float rpm = notification.StatusControladorMotor.RotacoesPorMinuto;
                uint voltas = notification.StatusControladorMotor.TotalDeVoltas;
                float potencia = notification.StatusControladorMotor.StatusSaidaTransistor.Potencia;

                AtualizarStatusDoMotor(rpm, voltas, notification.IdentidadeComponente, potencia);
            }, null);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Positional motors report a filtered rpm and OutputPower, which feed the same update as
        /// hydraulic motors.
        /// </summary>
        private Task StatusControladorMotorPosicionalAlterado_EventHandler(StatusControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
        {
            synchronizationContext.Send(_ =>
            {
                float rpm = notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado;
                uint voltas = notification.StatusControladorMotorPosicional.TotalDeVoltas;
                float potencia = notification.StatusControladorMotorPosicional.OutputPower;

                AtualizarStatusDoMotor(rpm, voltas, notification.IdentidadeComponente, potencia);
            }, null);

            return Task.CompletedTask;
        }

		/// <summary>
		/// Saving needs no running test and at least one weighing in every section of the selected
		/// product. Before the mode is fixed every action is open while idle. In all-sections mode
		/// product and section are locked. In single-section mode the section may still change, but
		/// starting and weighing are blocked while TodasAsSecoes is selected.
		/// </summary>
		private void AtribuirPermicoesDeTela()
        {
            PermitidoSalvar = !TesteEmAndamento && calibracoes.Where(c => c.NomeProduto == ProdutoSelecionado).All(c => c.PesosColetados.Count > 0);

            if (ModoTesteTodasAsSecoes == null)
            {
                PermitidoAlterarProdutoSelecionado = !TesteEmAndamento;
                PermitidoAlterarSecaoSelecionada = !TesteEmAndamento;
                PermitidoIniciarTesteCalibracao = !TesteEmAndamento;
                PermitidoAdicionarPesoColetado = !TesteEmAndamento;
            }
            else if (ModoTesteTodasAsSecoes == true)
            {
                PermitidoAlterarProdutoSelecionado = false;
                PermitidoAlterarSecaoSelecionada = false;
                PermitidoIniciarTesteCalibracao = !TesteEmAndamento;
                PermitidoAdicionarPesoColetado = !TesteEmAndamento;
            }
            else
            {
                bool todasAsSecoes = SecaoSelecionada.Equals(StringsFertil.TodasAsSecoes, StringComparison.CurrentCultureIgnoreCase);
                PermitidoAlterarProdutoSelecionado = false;
                PermitidoAlterarSecaoSelecionada = !TesteEmAndamento;
                PermitidoIniciarTesteCalibracao = !todasAsSecoes && !TesteEmAndamento;
                PermitidoAdicionarPesoColetado = !todasAsSecoes && !TesteEmAndamento;
            }
        }

        /// <summary>
        /// Rebuilds the list from the selected calibration's weighings, numbered 1 to n in entry
        /// order and shown newest first. In all-sections mode these are the per-section shares, not
        /// the weights entered.
        /// </summary>
        private void AlterarItensColetadosDeAcordoComCalibracaoSelecionada()
        { 
            ItensColetados.Clear();
            if (calibracaoSelecionada?.PesosColetados == null) return;
            foreach (float peso in calibracaoSelecionada.PesosColetados) ItensColetados.Insert(0, new(ItensColetados.Count + 1, peso));
        }

        /// <summary>
        /// Reselects the calibration before rebuilding the list, so the list shows the new
        /// section's weighings; permissions come last because they depend on both.
        /// </summary>
        private void OnSecaoSelecionadaChanged()
        {
            AlterarCalibracaoSelecionada();
            AlterarItensColetadosDeAcordoComCalibracaoSelecionada();

            AtribuirPermicoesDeTela();
        }

        private void OnModoTesteTodasAsSecoesChanged() => AtribuirPermicoesDeTela();
        /// <summary>
        /// Unlike a section change, a product change does not rebuild ItensColetados or recompute
        /// permissions.
        /// </summary>
        private void OnProdutoSelecionadoChanged() => AlterarCalibracaoSelecionada();
        private void OnTesteEmAndamentoChanged() => AtribuirPermicoesDeTela();

        void IDisposable.Dispose() => Dispose();
    }
}
