/*
 * Drives a screen for editing the hydraulic motor control settings of a fertilizer controller, per
 * product and per section. A jagged array keeps one stored configuration for each product-section
 * pair, and ConfiguracaoAtual exposes an editable clone of the selected pair. Starting a run fills
 * the product and section name lists and loads each pair's stored setting through the bus;
 * selecting a product or section then swaps in a fresh clone. The commands read settings back from
 * the device, send the edited clone to the device as a test, restore the stored values, or save
 * the edit. When "Todas" is selected, reads, tests and saves run over every real section with the
 * same edited values, and SalvarHabilitado tracks unsaved edits, which are checked before
 * navigating back.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

/// <summary>
/// Modelo de apresentação para configuração do motor hidráulico de um sistema de controle de fertilizantes, com suporte a múltiplos produtos e seções.
/// Permite visualizar e editar os parâmetros de controle do motor, bem como testar as configurações no dispositivo e obter as configurações atuais do dispositivo,
/// tudo isso para cada produto e seção configurada.
/// </summary>
public class ModeloApresentacaoConfiguracaoMotorHidraulicoAvancado : ModeloApresentacaoControladorFertilIdentidade
{
    private Bus bus;
    private MessageDialog messageDialog;
    /// <summary>
    /// Holds "Todas" at index 0 only when there is more than one section, followed by one name per
    /// section, so in that case a list position is one above the section index.
    /// </summary>
    public ObservableCollection<string> NomesSecao { get; } = [];
    public ObservableCollection<string> NomesProdutos { get; } = [];
    /// <summary>
    /// Indexed [product][section], with each slot holding the stored configuration of that pair.
    /// Editing happens on a clone; slots change only on device reads and during saves.
    /// </summary>
    private ConfiguracaoControladorMotor[][] configuracaoProdutoMotor = [];
    private IdentidadeTipoControladorFertil identidadeTipoControladorFertil = default;
    private ICommand comandoSalvar;
    private ICommand comandoRestaurar;
    private ICommand comandoTestar;
    private ICommand comandoObter;
    private ICommand showPopupSalvar;
    private bool salvarHabilitado;
    private string produtoSelecionado = string.Empty;
    private string secaoSelecionada = string.Empty;
    private ConfiguracaoControladorMotor configuracaoAtual;

    /// <summary>
    /// Wraps each private action in a SynchronizedCommand and keeps its own references to the bus
    /// and dialog.
    /// </summary>
    public ModeloApresentacaoConfiguracaoMotorHidraulicoAvancado(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizatonContext, NavigationController navigationController) : base(bus, messageDialog, synchronizatonContext, navigationController)
    {
        this.bus = bus;
        this.messageDialog = messageDialog;
        ComandoRestaurar = new SynchronizedCommand(FuncaoRestaurar);
        ComandoSalvar = new SynchronizedCommand(FuncaoSalvar);
        ComandoTestar = new SynchronizedCommand(FuncaoTestar);
        ComandoObter = new SynchronizedCommand(FuncaoObter);
    }

    #region Properties
    /// <summary>
    /// The command setters raise PropertyChanged only when a different instance is assigned, using
    /// Equals to skip reassignment of the same command.
    /// </summary>
    public ICommand ComandoSalvar
    {
        get => comandoSalvar;
        set
        {
            if (Equals(comandoSalvar, value)) return;

            comandoSalvar = value;
            OnPropertyChanged(nameof(ComandoSalvar));
        }
    }

    public ICommand ComandoRestaurar
    {
        get => comandoRestaurar;
        set
        {
            if (Equals(comandoRestaurar, value)) return;

            comandoRestaurar = value;
            OnPropertyChanged(nameof(ComandoRestaurar));
        }
    }

    public ICommand ComandoTestar
    {
        get => comandoTestar;
        set
        {
            if (Equals(comandoTestar, value)) return;

            comandoTestar = value;
            OnPropertyChanged(nameof(ComandoTestar));
        }
    }

    public ICommand ComandoObter
    {
        get => comandoObter;
        set
        {
            if (Equals(comandoObter, value)) return;

            comandoObter = value;
            OnPropertyChanged(nameof(ComandoObter));
        }
    }

    public ICommand ShowPopupSalvar
    {
        get => showPopupSalvar;
        set
        {
            if (Equals(showPopupSalvar, value)) return;

            showPopupSalvar = value;
            OnPropertyChanged(nameof(ShowPopupSalvar));
        }
    }

    /// <summary>
    /// Set by edits, by device reads and by failed saves. Cleared by reloading a selection, by a
    /// successful save and at the start of a run.
    /// </summary>
    public bool SalvarHabilitado
    {
        get => salvarHabilitado;
        set
        {
            if (salvarHabilitado == value) return;

            salvarHabilitado = value;
            OnPropertyChanged(nameof(SalvarHabilitado));
        }
    }

    /// <summary>
    /// The edited clone is reloaded before the change is announced, so bindings that react already
    /// see the new configuration.
    /// </summary>
    public string ProdutoSelecionado
    {
        get => produtoSelecionado;
        set
        {
            if (string.Equals(produtoSelecionado, value, StringComparison.Ordinal)) return;
            produtoSelecionado = value;
            OnProdutoSelecionadoChanged();
            OnPropertyChanged(nameof(ProdutoSelecionado));
        }
    }

    /// <summary>
    /// IsTodasSecoes is announced first because it is computed from the new section name, which the
    /// field already holds when the reload runs.
    /// </summary>
    public string SecaoSelecionada
    {
        get => secaoSelecionada;
        set
        {
            if (string.Equals(secaoSelecionada, value, StringComparison.Ordinal)) return;
            secaoSelecionada = value;
            OnPropertyChanged(nameof(IsTodasSecoes));
            OnSecaoSelecionadaChanged();
            OnPropertyChanged(nameof(SecaoSelecionada));
        }
    }

    /// <summary>
    /// Assigned only by AlterarConfiguracaoSelecionada. Setting it refreshes the five percentage
    /// mirror properties from the new instance, before the caller attaches the change handler.
    /// </summary>
    public ConfiguracaoControladorMotor ConfiguracaoAtual
    {
        get => configuracaoAtual;
        private set
        {
            if (Equals(configuracaoAtual, value)) return;
            configuracaoAtual = value;
            OnConfiguracaoAtualChanged();
            OnPropertyChanged(nameof(ConfiguracaoAtual));
        }
    }

    /// <summary>
    /// ZonaMorta and the four properties below mirror Percent fields of ConfiguracaoAtual as
    /// floats. A set writes a new Percent back to the configuration, and swapping the configuration
    /// copies its values in, using 0 when there is none.
    /// </summary>
    public float ZonaMorta
    {
        get => zonaMorta;
        set
        {
            if (zonaMorta == value) return;
            zonaMorta = value;
            OnZonaMortaChanged();
            OnPropertyChanged(nameof(ZonaMorta));
        }
    }

    public float PotenciaMaxima
    {
        get => potenciaMaxima;
        set
        {
            if (potenciaMaxima == value) return;
            potenciaMaxima = value;
            OnPotenciaMaximaChanged();
            OnPropertyChanged(nameof(PotenciaMaxima));
        }
    }

    public float PotenciaMinima
    {
        get => potenciaMinima;
        set
        {
            if (potenciaMinima == value) return;
            potenciaMinima = value;
            OnPotenciaMinimaChanged();
            OnPropertyChanged(nameof(PotenciaMinima));
        }
    }

    public float PotenciaInicial
    {
        get => potenciaInicial;
        set
        {
            if (potenciaInicial == value) return;
            potenciaInicial = value;
            OnPotenciaInicialChanged();
            OnPropertyChanged(nameof(PotenciaInicial));
        }
    }

    public float IncrementoMaximo
    {
        get => incrementoMaximo;
        set
        {
            if (incrementoMaximo == value) return;
            incrementoMaximo = value;
            OnIncrementoMaximoChanged();
            OnPropertyChanged(nameof(IncrementoMaximo));
        }
    }

    /// <summary>
    /// Compared with ==, so the match is ordinal and case-sensitive.
    /// </summary>
    protected bool IsTodasSecoes => SecaoSelecionada == StringsFertil.Todas;

    #endregion

    #region OnRun
    protected override async Task OnRunStarting(IdentidadeTipoControladorFertil input)
    {
        await base.OnRunStarting(input);

        // Without a session the base has already warned and gone back.
        if (ModeloControlador is null) return;

        // Stored before loading because IniciarPropriedades derives the product count from it.
        identidadeTipoControladorFertil = input;

        if (!await IniciarPropriedades()) return;

        SalvarHabilitado = false;
    }

    /// <summary>
    /// Detaches the edit handler from the current clone so it no longer flags changes or truncates
    /// values once the run ends.
    /// </summary>
    protected override Task OnRunFinishing()
    {
        if (ConfiguracaoAtual is not null)
            ConfiguracaoAtual.PropertyChanged -= OnConfiguracaoPropiedadeAlterada;
        return base.OnRunFinishing();
    }
    #endregion

    #region OnComandos
    /// <summary>
    /// Asks before leaving only when there are unsaved changes; a Negative answer keeps the screen
    /// open, and any other answer proceeds.
    /// </summary>
    protected override async Task TaskComandoVoltar()
    {
        if (SalvarHabilitado)
        {
            var result = await MessageDialog.ShowQuestionAsync(StringsFertil.AlteracoesNaoSalvarConteudo, StringsFertil.AlteracoesNaoSalvasTitulo, MessageDialogResult.Affirmative);
            if (result is MessageDialogResult.Negative) return;
        }
        await base.TaskComandoVoltar();
    }
    #endregion

    #region FunçãoRegistrarPadrao

    /// <summary>
    /// Loads every product-section pair one query at a time, products first, then picks the first
    /// product and the first section entry. Selecting the product finds no section selected yet
    /// (IndexOf gives -1, less one gives -2), so nothing loads until SecaoSelecionada is set. With
    /// three sections that is "Todas", which shows section 0's values.
    /// </summary>
    private async Task<bool> IniciarPropriedades()
    {
        Requires.NotNull(ModeloControlador?.DispositivoControlando, "ModeloControlador?.DispositivoControlando");

        // The controller type sets the product count: Produto1 kinds have 1, Produto2 has 2 and Produto3 has 3.
        // Any other type gives 0 products, which leaves NomesProdutos empty before it is indexed
        // below.
        int qtdProdutos = identidadeTipoControladorFertil switch
        {
            IdentidadeTipoControladorFertil.Produto1Hidraulico or IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia => 1,
            IdentidadeTipoControladorFertil.Produto2Hidraulico => 2,
            IdentidadeTipoControladorFertil.Produto3Hidraulico => 3,
            _ => 0
        };

        int qtdSecoes = ModeloControlador.DispositivoControlando.Secoes.Count;
        // Each product gets its own row of qtdSecoes slots, each filled by
        // ObterConfiguracaoSecaoProduto.
        configuracaoProdutoMotor = new ConfiguracaoControladorMotor[qtdProdutos][];
        for (int indexProduto = 0; indexProduto < qtdProdutos; indexProduto++)
        {
            NomesProdutos.Add(ObterOuGerarNomeProduto(indexProduto));
            configuracaoProdutoMotor[indexProduto] = new ConfiguracaoControladorMotor[qtdSecoes];
            for (int indexSecao = 0; indexSecao < qtdSecoes; indexSecao++)
            {
                configuracaoProdutoMotor[indexProduto][indexSecao] = await ObterConfiguracaoSecaoProduto(indexProduto, indexSecao);

            }
        }

        // With a single section the list holds only that section's name, so indices need no
        // offset.
        if (qtdSecoes > 1)
        {
            NomesSecao.Add(StringsFertil.Todas);
        }

        for (int indexSecao = 0; indexSecao < qtdSecoes; indexSecao++)
            NomesSecao.Add(GerarNomeSecao(indexSecao));


        ProdutoSelecionado = NomesProdutos[0];
        SecaoSelecionada = NomesSecao[0];

        return true;
    }

    /// <summary>
    /// Uses the configured product name when present, else the built-in default; an index above 2
    /// throws NotSupportedException.
    /// </summary>
    private string ObterOuGerarNomeProduto(int indexProduto) => indexProduto switch
    {
        0 => ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.Produto1,
        1 => ModeloControlador.Parametros.NomeProdutoP2 ?? StringsFertil.Produto2,
        2 => ModeloControlador.Parametros.NomeProdutoP3 ?? StringsFertil.Produto3,
        _ => throw new NotSupportedException()
    };

    /// <summary>
    /// Sections are numbered from 1: index 0 gives the Secao text, two spaces, then 1.
    /// </summary>
    private string GerarNomeSecao(int indexSecao) => $"{StringsFertil.Secao}  {indexSecao + 1}";

    /// <summary>
    /// Falls back to a clone of the shared default in four cases: the section has no component for
    /// this product, the query fails, or the returned configuration is null or equal by == to a
    /// newly constructed instance.
    /// </summary>
    private async Task<ConfiguracaoControladorMotor> ObterConfiguracaoSecaoProduto(int indexProduto, int indexSecao)
    {
        #region Obter Componente  Teorico
        Requires.NotNull(ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo, "ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo");
        var componenteTeorico = ObterComponenteTeorico(indexProduto, indexSecao);

        if (componenteTeorico is null)
            return GerarConfiguracaoPadrao();

        Result<ControladorMotorTeorico, AvisosControladorMotorTeorico> consultaControladorMotor =
            await bus.Send(new ObterControladorMotorTeorico(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, componenteTeorico.Identidade));

        if (!consultaControladorMotor.TryGetValue(out var controladorMotor, out _))
            return GerarConfiguracaoPadrao();

        if (controladorMotor.Configuracao is not null && !EstaZerada(controladorMotor.Configuracao))
            return controladorMotor.Configuracao;
        return GerarConfiguracaoPadrao();
        #endregion
    }

    #endregion

    #region Dados no combobox

    /// <summary>
    /// Replaces the edited clone with a new clone of the selected stored slot and moves the change
    /// handler across, so only the current instance reports edits. The handler is attached after
    /// the assignment, so the mirror write-backs made while assigning do not flag changes. Negative
    /// indices, which occur when a name is not in its list, leave the current clone in place.
    /// </summary>
    private void AlterarConfiguracaoSelecionada()
    {
        var (indexProduto, indexSecao) = ObterIndicesProdutoSecaoSelecionados();

        if (indexProduto < 0 || indexSecao < 0)
            return;
        if (!SecaoSelecionada.Equals(StringsFertil.Todas, StringComparison.OrdinalIgnoreCase))
        {
            if (ConfiguracaoAtual is not null)
                ConfiguracaoAtual.PropertyChanged -= OnConfiguracaoPropiedadeAlterada;
            ConfiguracaoAtual = configuracaoProdutoMotor[indexProduto][indexSecao].Clone();
            ConfiguracaoAtual.PropertyChanged += OnConfiguracaoPropiedadeAlterada;
            SalvarHabilitado = false;
        }
        else
        {
            if (ConfiguracaoAtual is not null)
                ConfiguracaoAtual.PropertyChanged -= OnConfiguracaoPropiedadeAlterada;
            //atribui a configuração da primeira seção para ajudar na visualização
            ConfiguracaoAtual = configuracaoProdutoMotor[indexProduto][0].Clone();
            ConfiguracaoAtual.PropertyChanged += OnConfiguracaoPropiedadeAlterada;
            SalvarHabilitado = false;
        }
    }

    /// <summary>
    /// Maps product 0 to ComponenteTeorico0, 1 to ComponenteTeorico2 and 2 to ComponenteTeorico4.
    /// Any other index gives null, which every caller treats as a section without a component.
    /// </summary>
    private ComponenteTeorico? ObterComponenteTeorico(int indexProduto, int indexSecao)
    {
        Requires.NotNull(ModeloControlador?.DispositivoControlando, "ModeloControlador?.DispositivoControlando");

        return indexProduto switch
        {
            0 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico0,
            1 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico2,
            2 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico4,
            _ => null
        };
    }

    #endregion

    #region Functions

    /// <summary>
    /// After confirmation, reads the device configuration into the stored slots for the selected
    /// section, or for each real section under "Todas", stopping at the first failure. Slots read
    /// before a failure keep their new values. The view is refreshed and marked unsaved only when
    /// every read succeeded, since the read values are not persisted yet.
    /// </summary>
    private async Task FuncaoObter()
    {
        var result = await MessageDialog.ShowQuestionAsync(
            StringsFertil.ObterConfiguracoesConteudo,
            StringsFertil.ObterConfiguracoesTitulo,
            MessageDialogResult.Affirmative);

        if (result is MessageDialogResult.Negative) return;

        bool obtidoComSucesso = false;
        if (IsTodasSecoes)
        {
            int indexProduto = NomesProdutos.IndexOf(ProdutoSelecionado);
            // Pula o primeiro e usa seção real
            for (int indexSecao = 0; indexSecao < NomesSecao.Count - 1; indexSecao++)
            {
                // With "Todas" present, NomesSecao.Count - 1 equals the number of sections; four
                // entries give section indices 0, 1 and 2.
                obtidoComSucesso = await ObterDadosDaEletronica(indexProduto, indexSecao);
                if (!obtidoComSucesso)
                {
                    break;
                }
            }
        }
        else
        {
            var (indexProduto, indexSecao) = ObterIndicesProdutoSecaoSelecionados();
            obtidoComSucesso = await ObterDadosDaEletronica(indexProduto, indexSecao);
        }

        if (!obtidoComSucesso) return;

        await MessageDialog.ShowAsync(
            StringsFertil.ConfiguracoesObtidasConteudo,
            StringsFertil.ConfiguracoesObtidasTitulo,
            EventLevel.Error);

        AlterarConfiguracaoSelecionada();
        SalvarHabilitado = true;
    }

    /// <summary>
    /// Queries the device for one section's live configuration and stores it in the slot as
    /// returned; the caller rebuilds the edited clone from that slot. On failure it names the
    /// section, numbered from 1, and the product, then returns false.
    /// </summary>
    private async Task<bool> ObterDadosDaEletronica(int indexProduto, int indexSecao)
    {
        Requires.NotNull(ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo, "ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo");
        var componenteTeorico = ObterComponenteTeorico(indexProduto, indexSecao);

        // A section with no component for this product is not queried and fails like a failed query.
        var resultado = componenteTeorico is null ? null : await bus.Send(
            new ObterControladorMotor(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
            componenteTeorico.IdentidadeComponente, true, true));

        if (resultado is null || !resultado.TryGetValue(out ControladorMotor controlador, out AvisosControladorMotor aviso))
        {
            await MessageDialog.ShowAsync(
                string.Format(System.Globalization.CultureInfo.CurrentCulture, StringsFertil.FalhaObterConteudo, $" {StringsFertil.Secao} {indexSecao + 1} | {NomesProdutos.ElementAt(indexProduto)}"),
                StringsFertil.FalhaObterTitulo,
                EventLevel.Error);
            return false;
        }

        configuracaoProdutoMotor[indexProduto][indexSecao] = controlador.Configuracao;
        return true;
    }

    /// <summary>
    /// Validates the edit and, after confirmation, sends it to the device for the selected section
    /// or for each real section under "Todas". Nothing is written to the stored slots or the
    /// section parameters. A failing section shows its own message and stops the loop, so the
    /// success message appears only when every send succeeded.
    /// </summary>
    private async Task FuncaoTestar()
    {
        var valido = await Validar();
        if (!valido) return;

        var result = await MessageDialog.ShowQuestionAsync(
            StringsFertil.EnviarConfiguracoesConteudo,
            StringsFertil.EnviarConfiguracoesTitulo,
            MessageDialogResult.Affirmative);

        if (result is MessageDialogResult.Negative) return;

        bool enviadoComSucesso = false;
        if (IsTodasSecoes)
        {
            int indexProduto = NomesProdutos.IndexOf(ProdutoSelecionado);
            // Pula o primeiro e usa seção real
            for (int indexSecao = 0; indexSecao < NomesSecao.Count - 1; indexSecao++)
            {
                enviadoComSucesso = await ConfigurarComponenteRealEletronica(indexProduto, indexSecao);
                if (!enviadoComSucesso)
                {
                    break;
                }
            }
        }
        else
        {
            var (indexProduto, indexSecao) = ObterIndicesProdutoSecaoSelecionados();

            enviadoComSucesso = await ConfigurarComponenteRealEletronica(indexProduto, indexSecao);
        }

        if (enviadoComSucesso)
        {
            await messageDialog.ShowAsync(
            StringsFertil.ConfiguracaoEnviadaConteudo,
            StringsFertil.ConfiguracaoEnviadaTitulo,
            EventLevel.Error);
        }
    }

    /// <summary>
    /// Returns false only when not saving, after showing the warning. With salvando true any
    /// warning is ignored and the result is true, so a device send never makes a save stop or fail.
    /// </summary>
    private async Task<bool> ConfigurarComponenteRealEletronica(int indexProduto, int indexSecao, bool salvando = false)
    {
        #region Iniciar Configuração
        Requires.NotNull(ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo, "ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo");
        var componenteTeorico = ObterComponenteTeorico(indexProduto, indexSecao);

        // The configuration sent is always the edited one, whatever section index is passed. A
        // section with no component for this product is not sent and counts as a failed send.
        AvisosControladorMotor aviso = componenteTeorico is null ? AvisosControladorMotor.Generico : await Bus.Send(
            new ConfigurarControladorMotor(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
            componenteTeorico.IdentidadeComponente, ConfiguracaoAtual));


        if (aviso != AvisosControladorMotor.Nenhum && !salvando)
        {
            await messageDialog.ShowAsync(string.Format(System.Globalization.CultureInfo.CurrentCulture, StringsFertil.FalhaEnvioConteudo, aviso),
            StringsFertil.FalhaEnvioTitulo,
            EventLevel.Error);
            return false;
        }
        #endregion
        return true;
    }

    /// <summary>
    /// After confirmation, discards edits by rebuilding the clone from the stored slot of the
    /// current selection.
    /// </summary>
    private async Task FuncaoRestaurar()
    {
        // Exibe o caixa de diálogo de confirmação
        var result = await MessageDialog.ShowQuestionAsync(
        StringsFertil.RestaurarConfirmar, StringsFertil.Restaurar, MessageDialogResult.Affirmative);

        // Verifica a resposta do usuário
        if (result is MessageDialogResult.Negative) return;
        AlterarConfiguracaoSelecionada();
    }

    /// <summary>
    /// Saves in a fixed order. First RpmMinimo is copied into each target section's editable
    /// parameters and persisted through the base TaskComandoSalvar. Then, per section, the edit is
    /// copied into its slot, sent as the component's stored configuration, and pushed to the
    /// device. After a failed step the remaining stored-configuration sends are skipped, but device
    /// sends still run and never change sucesso. A failure leaves SalvarHabilitado true so the save
    /// can be retried.
    /// </summary>
    private async Task FuncaoSalvar()
    {
        if (ConfiguracaoAtual is null)
        {
            await messageDialog.ShowAsync("Falha interna ao salvar: configuração atual inexistente", null, EventLevel.Error);
            return;
        }

        var valido = await Validar();
        if (!valido) return;

        bool sucesso = true;

        if (IsTodasSecoes)
        {
            int indexProduto = NomesProdutos.IndexOf(ProdutoSelecionado);
            // Pula o primeiro e usa seção real
            for (int indexSecao = 0; indexSecao < NomesSecao.Count - 1; indexSecao++)
            {
                await AtualizarConfiguracaoModeloApresentacao(indexProduto, indexSecao);
            }
            // The base save runs once, after every section's RPM value is in place.
            if (sucesso) sucesso = await TaskComandoSalvar();
            for (int indexSecao = 0; indexSecao < NomesSecao.Count - 1; indexSecao++)
            {
                if (sucesso) sucesso = await ConfigurarComponenteTeorico(indexProduto, indexSecao);
                await ConfigurarComponenteRealEletronica(indexProduto, indexSecao, salvando: true);
            }
        }
        else
        {
            var (indexProduto, indexSecao) = ObterIndicesProdutoSecaoSelecionados();
            await AtualizarConfiguracaoModeloApresentacao(indexProduto, indexSecao);
            if (sucesso) sucesso = await TaskComandoSalvar();
            if (sucesso) sucesso = await ConfigurarComponenteTeorico(indexProduto, indexSecao);
            await ConfigurarComponenteRealEletronica(indexProduto, indexSecao, salvando: true);
        }

        if (sucesso)
        {
            SalvarHabilitado = false;
            await messageDialog.ShowAsync(StringsFertil.ConfiguracoesMotorSalvasConteudo, StringsFertil.ConfiguracoesSalvas, EventLevel.Error);
        }
        else
        {
            await messageDialog.ShowAsync(StringsFertil.ErroSalvarConfiguracoesMotorConteudo, StringsFertil.ErroSalvandoConfiguracoes, EventLevel.Error);
            SalvarHabilitado = true;
        }
    }

    /// <summary>
    /// Returns false without sending when the section has no component for this product or when
    /// nothing is being edited. FuncaoSalvar then reports the whole save as failed.
    /// </summary>
    private async Task<bool> ConfigurarComponenteTeorico(int indexProduto, int indexSecao)
    {
        Requires.NotNull(ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo, "ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo");

        var componenteTeorico = ObterComponenteTeorico(indexProduto, indexSecao);
        if (componenteTeorico is null || ConfiguracaoAtual is null) return false;

        // The stored slot takes a copy of the edited instance, so later unsaved edits do not
        // reach it.
        configuracaoProdutoMotor[indexProduto][indexSecao] = ConfiguracaoAtual.Clone();
        AvisosControladorMotorTeorico aviso = await bus.Send(
                                                    new ConfigurarControladorMotorTeorico(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                                                    componenteTeorico.Identidade, ConfiguracaoAtual));


        // Pendente counts as success along with Nenhum.
        return aviso is AvisosControladorMotorTeorico.Nenhum or AvisosControladorMotorTeorico.Pendente;
    }


    /// <summary>
    /// Returns (product, 0) under "Todas". Otherwise the section index is the list position, less
    /// one when "Todas" heads the list: with Todas, Secao 1 and Secao 2, the third entry gives 2 -
    /// 1 = 1.
    /// </summary>
    private (int, int) ObterIndicesProdutoSecaoSelecionados()
    {
        int indexProduto = NomesProdutos.IndexOf(ProdutoSelecionado);
        if (IsTodasSecoes)
            return (indexProduto, 0);

        int indexSecao = NomesSecao.Any(s => s == StringsFertil.Todas) ? NomesSecao.IndexOf(SecaoSelecionada) - 1 : NomesSecao.IndexOf(SecaoSelecionada);
        return (indexProduto, indexSecao);
    }

    /// <summary>
    /// Checks the edited values in turn and stops at the first failure with its message.
    /// PulsosPorVolta must be above 0, Proporcional at least 0, and ZonaMorta between -100 and 100
    /// inclusive.
    /// </summary>
    private async Task<bool> Validar()
    {
        var config = ConfiguracaoAtual;

        if (config.PulsosPorVolta <= 0)
        {
            await messageDialog.ShowAsync(StringsFertil.ErroPulsosPorVoltaInvalido, null, EventLevel.Error);
            return false;
        }

        if (config.Proporcional < 0)
        {
            await messageDialog.ShowAsync(StringsFertil.ErroProporcionalNegativo, null, EventLevel.Error);
            return false;
        }


        if (config.ZonaMorta.Value < -100 || config.ZonaMorta.Value > 100)
        {
            await messageDialog.ShowAsync(StringsFertil.ZonaMorta, null, EventLevel.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Truncates toward zero rather than rounding: 3.14159 with 2 places gives 314.159, truncated
    /// to 314, then 3.14; -1.237 gives -1.23.
    /// </summary>
    private float LimitarCasasDecimais(float propriedade, int casasDecimais)
    {
        int fator = (int)Math.Pow(10, casasDecimais);
        return MathF.Truncate(propriedade * fator) / fator;
    }


    #endregion
    #region Eventos
    /// <summary>
    /// Marks unsaved changes and truncates the edited fields through a post to the synchronization
    /// context instead of inside the notification. DitherHz is cut to whole units and the other
    /// fields to two decimals, and each Percent field is rebuilt from its truncated value.
    /// </summary>
    private void OnConfiguracaoPropiedadeAlterada(object sender, PropertyChangedEventArgs e)
    {
        SynchronizationContext.Post(_ =>
        {
            SalvarHabilitado = true;
            ConfiguracaoAtual.DitherHz = (ushort)LimitarCasasDecimais(ConfiguracaoAtual.DitherHz, 0);
            ConfiguracaoAtual.DitherPotencia = LimitarCasasDecimais(ConfiguracaoAtual.DitherPotencia, 2);
            ConfiguracaoAtual.RpmMinimo = LimitarCasasDecimais(ConfiguracaoAtual.RpmMinimo, 2);
            ConfiguracaoAtual.Proporcional = LimitarCasasDecimais(ConfiguracaoAtual.Proporcional, 2);
            ConfiguracaoAtual.Integral = LimitarCasasDecimais(ConfiguracaoAtual.Integral, 2);
            ConfiguracaoAtual.Derivativa = LimitarCasasDecimais(ConfiguracaoAtual.Derivativa, 2);
            ConfiguracaoAtual.FilterF = LimitarCasasDecimais(ConfiguracaoAtual.FilterF, 2);
            ConfiguracaoAtual.FilterK = LimitarCasasDecimais(ConfiguracaoAtual.FilterK, 2);
            ConfiguracaoAtual.PulsosPorVolta = LimitarCasasDecimais(ConfiguracaoAtual.PulsosPorVolta, 2);
            ConfiguracaoAtual.ZonaMorta = new Percent(LimitarCasasDecimais(ConfiguracaoAtual.ZonaMorta.Value, 2));
            ConfiguracaoAtual.PotenciaMaxima = new Percent(LimitarCasasDecimais(ConfiguracaoAtual.PotenciaMaxima.Value, 2));
            ConfiguracaoAtual.PotenciaMinima = new Percent(LimitarCasasDecimais(ConfiguracaoAtual.PotenciaMinima.Value, 2));
            ConfiguracaoAtual.PotenciaInicial = new Percent(LimitarCasasDecimais(ConfiguracaoAtual.PotenciaInicial.Value, 2));
            ConfiguracaoAtual.IncrementoMaximo = new Percent(LimitarCasasDecimais(ConfiguracaoAtual.IncrementoMaximo.Value, 2));
        }, null);
    }

    /// <summary>
    /// Product and section changes both rebuild the edited clone the same way.
    /// </summary>
    private void OnProdutoSelecionadoChanged() => AlterarConfiguracaoSelecionada();
    private void OnSecaoSelecionadaChanged() => AlterarConfiguracaoSelecionada();
    /// <summary>
    /// Treats a configuration as empty when == reports it equal to a newly constructed instance.
    /// </summary>
    private bool EstaZerada(ConfiguracaoControladorMotor config) => config == new ConfiguracaoControladorMotor();
    /// <summary>
    /// Each fallback gets its own Clone of the default held by
    /// ModeloApresentacaoConfiguracaoMotorHidraulico, not the default instance itself.
    /// </summary>
    private ConfiguracaoControladorMotor GerarConfiguracaoPadrao() => ModeloApresentacaoConfiguracaoMotorHidraulico.ConfiguracaoControladorMotorDefault.Clone();
    /// <summary>
    /// Backing values of the mirror properties: they hold the last value set, not a live reading of
    /// ConfiguracaoAtual.
    /// </summary>
    private float zonaMorta;
    private float potenciaMaxima;
    private float potenciaMinima;
    private float potenciaInicial;
    private float incrementoMaximo;


    /// <summary>
    /// Copies the five Percent values into the mirrors, using 0 when no configuration is set. Each
    /// changed mirror writes a new Percent back to the configuration through its On...Changed
    /// method.
    /// </summary>
    private void OnConfiguracaoAtualChanged()
    {
        ZonaMorta = ConfiguracaoAtual?.ZonaMorta.Value ?? 0f;
        PotenciaMaxima = ConfiguracaoAtual?.PotenciaMaxima.Value ?? 0f;
        PotenciaMinima = ConfiguracaoAtual?.PotenciaMinima.Value ?? 0f;
        PotenciaInicial = ConfiguracaoAtual?.PotenciaInicial.Value ?? 0f;
        IncrementoMaximo = ConfiguracaoAtual?.IncrementoMaximo.Value ?? 0f;
    }

    /// <summary>
    /// While no configuration is selected, a mirror value set is kept only in the float.
    /// </summary>
    private void OnZonaMortaChanged()
    {
        if (ConfiguracaoAtual is not null)
            ConfiguracaoAtual.ZonaMorta = new Percent(ZonaMorta);
    }

    private void OnPotenciaMaximaChanged()
    {
        if (ConfiguracaoAtual is not null)
            ConfiguracaoAtual.PotenciaMaxima = new Percent(PotenciaMaxima);
    }

    private void OnPotenciaMinimaChanged()
    {
        if (ConfiguracaoAtual is not null)
            ConfiguracaoAtual.PotenciaMinima = new Percent(PotenciaMinima);
    }

    private void OnPotenciaInicialChanged()
    {
        if (ConfiguracaoAtual is not null)
            ConfiguracaoAtual.PotenciaInicial = new Percent(PotenciaInicial);
    }

    private void OnIncrementoMaximoChanged()
    {
        if (ConfiguracaoAtual is not null)
            ConfiguracaoAtual.IncrementoMaximo = new Percent(IncrementoMaximo);
    }
    #endregion


    /// <summary>
    /// Copies the edited RpmMinimo into the section's editable parameters, into the field for the
    /// product (P1, P2 or P3); a product index above 2 throws NotSupportedException.
    /// </summary>
    private async Task AtualizarConfiguracaoModeloApresentacao(int indexProduto, int indexSecao)
    {
        Requires.NotNull(ModeloControlador?.ParametrosSecaoEditavel[indexSecao], $"{nameof(ModeloControlador)}?.{nameof(ModeloControlador.ParametrosSecaoEditavel)}[{nameof(indexSecao)}]");
        Requires.NotNull(ConfiguracaoAtual, nameof(ConfiguracaoAtual));
        var parametrosSecaoEditavel = ModeloControlador.ParametrosSecaoEditavel[indexSecao];
        float rpmMin = ConfiguracaoAtual.RpmMinimo;
        switch (indexProduto)
        {
            case 0: parametrosSecaoEditavel.RpmMinimoP1 = rpmMin; break;
            case 1: parametrosSecaoEditavel.RpmMinimoP2 = rpmMin; break;
            case 2: parametrosSecaoEditavel.RpmMinimoP3 = rpmMin; break;
            default: throw new NotSupportedException();
        }
    }

}
