/*
 * Lets the user view, edit, save and send positional motor controller configurations for each
 * product and section of the controlled device. On start it asks the bus for the stored
 * theoretical controller of every product-section pair and keeps the results in a jagged array.
 * Choosing a product or section puts a clone of one slot into the editable current configuration,
 * and that clone's change events enable saving. Saving copies the clone back into the slot or
 * slots, stores it through the bus and pushes it to the matching physical controller, while
 * sending pushes it to the electronics only. The section choice "Todas" makes both actions apply
 * the one edited configuration to every product and section.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public class ModeloApresentacaoConfiguracaoMotorPosicional : ModeloApresentacaoControladorFertilIdentidade
{
    private readonly Bus bus;
    private readonly MessageDialog messageDialog;
    /// <summary>
    /// Loaded or last saved configuration per slot, indexed [product][section]. It stays empty
    /// until IniciarPropriedades fills it and is never edited directly, because the screen works on
    /// a clone.
    /// </summary>
    private ConfiguracaoControladorMotorPosicional[][] configuracaoProdutoMotor = [];

    public ModeloApresentacaoConfiguracaoMotorPosicional(
        Bus bus,
        MessageDialog messageDialog,
        SynchronizationContext synchronizatonContext,
        NavigationController navigationController)
        : base(bus, messageDialog, synchronizatonContext, navigationController)
    {
        this.bus = bus;
        this.messageDialog = messageDialog;
        // Going back pops this page off the navigation stack, and saving and sending run the async
        // handlers below through SynchronizedCommand.
        ComandoVoltar = new SynchronizedCommand(
                    async () => await navigationController.PopAsync(this));
        ComandoSalvar = new SynchronizedCommand(
                    FuncaoSalvar);
        ComandoEnviar = new SynchronizedCommand(
                    FuncaoEnviar);
    }

    /// <summary>
    /// Holds "Todas" at index 0 and then one name per section, so a section's list index is its
    /// array index plus one.
    /// </summary>
    public ObservableCollection<string> NomesSecao { get; } = new ObservableCollection<string>();

    public ObservableCollection<string> NomesProdutos { get; } = new ObservableCollection<string>();

    /// <summary>
    /// Both selections start empty, which matches no list entry, so the first selection change
    /// during start-up cannot resolve a section and does nothing.
    /// </summary>
    private string produtoSelecionado = string.Empty;
    private string secaoSelecionada = string.Empty;

    public ICommand ComandoVoltar
    {
        get;
        set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged();
        }
    }
    public ICommand? ComandoSalvar
    {
        get;
        set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged();
        }
    }
    public ICommand? ComandoEnviar
    {
        get;
        set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged();
        }
    }

    public ICommand? ShowPopupSalvar
    {
        get;
        set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Turned on by any property change of the current configuration and turned off when a new slot
    /// is selected or a save succeeds. A failed save turns it back on so the save can be retried.
    /// </summary>
    public bool SalvarHabilitado
    {
        get;
        set
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged();
        }
    } = false;

    public string ProdutoSelecionado
    {
        get => produtoSelecionado;
        set
        {
            if (string.Equals(produtoSelecionado, value, StringComparison.Ordinal)) return;
            produtoSelecionado = value;
            // The current configuration is replaced before the property change is raised, so
            // listeners of ProdutoSelecionado already see the new slot.
            OnProdutoSelecionadoChanged();
            OnPropertyChanged();
        }
    }

    public string SecaoSelecionada
    {
        get => secaoSelecionada;
        set
        {
            if (string.Equals(secaoSelecionada, value, StringComparison.Ordinal)) return;
            secaoSelecionada = value;
            OnSecaoSelecionadaChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A clone of the selected slot that the view edits. While it is current, its PropertyChanged
    /// is hooked to OnConfiguracaoPropiedadeAlterada.
    /// </summary>
    public ConfiguracaoControladorMotorPosicional? ConfiguracaoControladorMotorPosicionalAtual
    {
        get;
        private set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged();
        }
    }

    protected override async Task OnRunStarting(IdentidadeTipoControladorFertil input)
    {
        await base.OnRunStarting(input);

        // Without a session the base has already warned and gone back.
        if (ModeloControlador is null) return;

        if (!await IniciarPropriedades(input)) return;
        // Leaves saving disabled after the initial selection, before the user has edited anything.
        SalvarHabilitado = false;
    }

    protected override Task OnRunFinishing()
    {
        // Unhooks the handler from the clone being edited so it no longer touches SalvarHabilitado
        // after the page finishes.
        if (ConfiguracaoControladorMotorPosicionalAtual != null)
            ConfiguracaoControladorMotorPosicionalAtual.PropertyChanged -= OnConfiguracaoPropiedadeAlterada;
        return base.OnRunFinishing();
    }

    private async Task<bool> IniciarPropriedades(IdentidadeTipoControladorFertil identidadeTipoControladorFertil)
    {
        Requires.NotNull(ModeloControlador?.DispositivoControlando, "ModeloControlador?.DispositivoControlando");
        // The number of products depends on the controller type: 1 for the Produto1 types, 2
        // for Produto2, 3 for Produto3, and 0 for any other type.
        var qtdProdutos = identidadeTipoControladorFertil switch
        {
            IdentidadeTipoControladorFertil.Produto1Posicional
            or IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia => 1,
            IdentidadeTipoControladorFertil.Produto2Posicional => 2,
            IdentidadeTipoControladorFertil.Produto3Posicional => 3,
            _ => 0,
        };
        // Each product gets one slot per device section.
        var qtdSecoes = ModeloControlador.DispositivoControlando.Secoes.Count;

        configuracaoProdutoMotor = new ConfiguracaoControladorMotorPosicional[qtdProdutos][];

        // Slots are loaded one at a time, product by product, awaiting each bus query in turn.
        for (var indexProduto = 0; indexProduto < qtdProdutos; indexProduto++)
        {
            NomesProdutos.Add(ObterOuGerarNomeProduto(indexProduto));
            configuracaoProdutoMotor[indexProduto] = new ConfiguracaoControladorMotorPosicional[qtdSecoes];
            for (var indexSecao = 0; indexSecao < qtdSecoes; indexSecao++)
                configuracaoProdutoMotor[indexProduto][indexSecao] =
                    await ObterConfiguracaoMotorProduto(indexProduto, indexSecao);
        }

        NomesSecao.Add("Todas");
        for (var indexSecao = 0; indexSecao < qtdSecoes; indexSecao++)
            NomesSecao.Add(GerarNomeSecao(indexSecao));

        // Selecting the product first runs AlterarConfiguracaoSelecionada while SecaoSelecionada
        // is still empty, which gives section index -2 and returns early. Setting "Todas" next
        // then loads the clone of product 0, section 0. For example, with two sections NomesSecao
        // is "Todas", "Seção 1", "Seção 2".
        ProdutoSelecionado = NomesProdutos[0];
        SecaoSelecionada = NomesSecao[0];
        return true;
    }

    /// <summary>
    /// Uses the stored product name for the first three products and falls back to a numbered name
    /// when it is null. For example, index 1 with no NomeProdutoP2 gives "Produto 2".
    /// </summary>
    private string ObterOuGerarNomeProduto(int indexProduto)
    {
        return indexProduto switch
        {
            0 => ModeloControlador.Parametros.NomeProdutoP1 ?? "Produto 1",
            1 => ModeloControlador.Parametros.NomeProdutoP2 ?? "Produto 2",
            2 => ModeloControlador.Parametros.NomeProdutoP3 ?? "Produto 3",
            _ => $"Produto {indexProduto + 1}",
        };
    }
    /// <summary>
    /// Numbers sections from one, so index 0 becomes "Seção 1".
    /// </summary>
    private string GerarNomeSecao(int indexSecao)
    {
        return "Seção " + (indexSecao + 1);
    }

    /// <summary>
    /// Falls back to a new, empty configuration when the product has no theoretical component in
    /// this section or the bus query yields no value. Only a found controller goes through
    /// DefinirConfiguracoesPadrao.
    /// </summary>
    private async Task<ConfiguracaoControladorMotorPosicional> ObterConfiguracaoMotorProduto(int indexProduto,
        int indexSecao)
    {
        Requires.NotNull(ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo,
            "ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo");

        var componenteTeorico = ObterComponenteTeorico(indexProduto, indexSecao);
        if (componenteTeorico == null) return new ConfiguracaoControladorMotorPosicional();

        var consultaControladorMotor =
            await bus.Send(new ObterControladorMotorPosicionalTeorico(
                ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, componenteTeorico.Identidade));

        if (!consultaControladorMotor.TryGetValue(out var controladorMotor, out _))
            return new ConfiguracaoControladorMotorPosicional();
        
        // A found controller with no configuration still gets a new object, which is then filled
        // with the fixed values.
        return DefinirConfiguracoesPadrao(controladorMotor.Configuracao ?? new ConfiguracaoControladorMotorPosicional());
    }

    /// <summary>
    /// Overwrites these fields on the given object in place and returns it. Any values read from
    /// the stored controller for these fields are replaced by the fixed ones listed here, while
    /// other fields keep what was loaded.
    /// </summary>
    private ConfiguracaoControladorMotorPosicional DefinirConfiguracoesPadrao(ConfiguracaoControladorMotorPosicional motor)
    {
        motor.RpmSetPointMax = 10000;
        motor.RpmSetPointMin = 0;
        motor.DutyMax = 100;
        motor.DutyMin = 0;
        motor.DutyInit = 0;
        motor.DeltaDutyMax = 100;
        motor.EnableLpf1 = false;
        motor.EnableLpf2 = false;
        motor.CutOffFreq1 = 0;
        motor.CutOffFreq2 = 0;
        motor.SfsSamples = 30;
        motor.SfsRpmThreshold = 5;
        motor.AddaEnable = false;
        motor.AddaSamples = 10;
        motor.AddaDelta = 0;
        return motor;
    }

    private void AlterarConfiguracaoSelecionada()
    {
        var (indexProduto, indexSecao) = ObterIndicesProdutoMotorSelecionados();
        // An unresolved product or section, such as the empty initial selection, leaves the
        // current configuration as it is.
        if (indexProduto < 0 || indexSecao < 0) return;

        // A single section shows its own slot, while "Todas" shows the first section of the
        // selected product as the template that save and send spread to all slots. In both cases
        // the old clone is unhooked first so it cannot keep enabling saving. A fresh clone is then
        // edited, so the slot stays unchanged until a save.
        if (!SecaoSelecionada.Equals("Todas", StringComparison.OrdinalIgnoreCase))
        {
            if (ConfiguracaoControladorMotorPosicionalAtual != null)
                ConfiguracaoControladorMotorPosicionalAtual.PropertyChanged -= OnConfiguracaoPropiedadeAlterada;
            ConfiguracaoControladorMotorPosicionalAtual = configuracaoProdutoMotor[indexProduto][indexSecao].Clone();
            ConfiguracaoControladorMotorPosicionalAtual.PropertyChanged += OnConfiguracaoPropiedadeAlterada;
            SalvarHabilitado = false;
        }
        else
        {
            if (ConfiguracaoControladorMotorPosicionalAtual != null)
                ConfiguracaoControladorMotorPosicionalAtual.PropertyChanged -= OnConfiguracaoPropiedadeAlterada;
            ConfiguracaoControladorMotorPosicionalAtual = configuracaoProdutoMotor[indexProduto][0].Clone();
            ConfiguracaoControladorMotorPosicionalAtual.PropertyChanged += OnConfiguracaoPropiedadeAlterada;
            SalvarHabilitado = false;
        }
    }

    /// <summary>
    /// Products 0, 1 and 2 read ComponenteTeorico0, ComponenteTeorico2 and ComponenteTeorico4 of
    /// the section's entry, and any other product index has no component.
    /// </summary>
    private ComponenteTeorico? ObterComponenteTeorico(int indexProduto, int indexSecao)
    {
        Requires.NotNull(ModeloControlador?.DispositivoControlando, "ModeloControlador?.DispositivoControlando");
        return indexProduto switch
        {
            0 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico0,
            1 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico2,
            2 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico4,
            _ => null,
        };
    }

    private async Task FuncaoEnviar()
    {
        var enviadoComSucesso = false;
        // With "Todas", every product and section receives the same current configuration.
        // NomesSecao.Count - 1 is the section count because of the "Todas" entry.
        if (!SecaoSelecionada.Equals("Todas", StringComparison.CurrentCultureIgnoreCase))
        {
            var (indexProduto, indexSecao) = ObterIndicesProdutoMotorSelecionados();
            enviadoComSucesso = await EnviarDadosParaEletronica(indexProduto, indexSecao);
        }
        else
        {
            for (var indexProduto = 0; indexProduto < NomesProdutos.Count; indexProduto++)
            for (var indexSecao = 0; indexSecao < NomesSecao.Count - 1; indexSecao++)
            {
                enviadoComSucesso = await EnviarDadosParaEletronica(indexProduto, indexSecao);
            }
        }

        // In the "Todas" loop this flag holds the result of the last send only, and each failed
        // send has already shown its own message.
        if (enviadoComSucesso)
        {
            await messageDialog.ShowAsync("Configuração enviada para eletrônica com sucesso");
        }
    }

    private async Task<bool> EnviarDadosParaEletronica(int indexProduto, int indexSecao)
    {
        Requires.NotNull(ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo,
            "ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo");
        var componenteTeorico = ObterComponenteTeorico(indexProduto, indexSecao);
        // A section with no theoretical component for this product is not sent, as loading and
        // saving skip it, and is reported as a failed send.
        var aviso = componenteTeorico == null ? AvisosControladorMotorPosicional.Generico : await Bus.Send(new ConfigurarControladorMotorPosicional(
            ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
            componenteTeorico.IdentidadeComponente, ConfiguracaoControladorMotorPosicionalAtual!));
        // Any warning other than Nenhum is reported with its value and counts as a failure.
        if (aviso != AvisosControladorMotorPosicional.Nenhum)
        {
            await messageDialog.ShowAsync($"Falha ao enviar configuração para eletrônica: Retorno {aviso}");
            return false;
        }

        return true;
    }

    private async Task FuncaoSalvar()
    {
        // Nothing is saved when no slot has been loaded into the current configuration.
        if (ConfiguracaoControladorMotorPosicionalAtual == null)
        {
            await messageDialog.ShowAsync("Erro ao salvar: configuração atual inexistente");
            return;
        }

        var sucesso = true;
        var desconectado = false;
        if (!SecaoSelecionada.Equals("Todas", StringComparison.CurrentCultureIgnoreCase))
        {
            var (indexProduto, indexSecao) = ObterIndicesProdutoMotorSelecionados();

            await SalvarEAtualizarResultado(indexProduto, indexSecao);
        }
        else
        {
            for (var indexProduto = 0; indexProduto < NomesProdutos.Count; indexProduto++)
            for (var indexSecao = 0; indexSecao < NomesSecao.Count - 1; indexSecao++)
            {
                await SalvarEAtualizarResultado(indexProduto, indexSecao);
            }
        }

        if (sucesso)
        {
            SalvarHabilitado = false;
            if (desconectado)
                await messageDialog.ShowAsync("Configuração salva com sucesso! Eletronica Desconectada");
            else
                await messageDialog.ShowAsync("Configuração salva com sucesso");
        }
        else
        {
            await messageDialog.ShowAsync("Erro ao salvar configuração");
            SalvarHabilitado = true;
        }

        async Task SalvarEAtualizarResultado(int indexProduto, int indexSecao)
        {
            var avisoSalvarConfiguracao = await SalvarConfiguracaoMotor(indexProduto, indexSecao);
            // EletronicaDesconectada still counts as a successful save, but it is remembered so
            // the success message can mention the disconnection. Once one slot fails, sucesso
            // stays false for the rest of the loop.
            sucesso = sucesso && (AvisosControladorMotorPosicionalTeorico.Nenhum == avisoSalvarConfiguracao ||
                                  avisoSalvarConfiguracao == AvisosControladorMotorPosicionalTeorico.EletronicaDesconectada);
            desconectado = desconectado ||
                           avisoSalvarConfiguracao == AvisosControladorMotorPosicionalTeorico.EletronicaDesconectada;
        }
    }

    private async Task<AvisosControladorMotorPosicionalTeorico> SalvarConfiguracaoMotor(int indexProduto,
        int indexSecao)
    {
        Requires.NotNull(ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo,
            "ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo");

        var componenteTeorico = ObterComponenteTeorico(indexProduto, indexSecao);
        // A missing component, a component without Identidade, or no current configuration is
        // reported as ErroNulo and leaves the slot untouched.
        if (componenteTeorico is not { Identidade: not null } || ConfiguracaoControladorMotorPosicionalAtual == null)
            return AvisosControladorMotorPosicionalTeorico.ErroNulo;

        // A copy of the edited object is stored, so later unsaved edits do not reach the slot.
        configuracaoProdutoMotor[indexProduto][indexSecao] = ConfiguracaoControladorMotorPosicionalAtual.Clone();
        // The slot has already been replaced at this point, whatever the bus replies.
        var resposta = await bus.Send(new ConfigurarControladorMotorPosicionalTeorico(
            ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, componenteTeorico.Identidade,
            ConfiguracaoControladorMotorPosicionalAtual));
        // After the model is stored, the matching physical controller is read back and the edited
        // configuration is pushed to it; the result of that push is not part of the returned
        // warning.
        var motor = await bus.Send(new ObterControladorMotorPosicional(
            ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, componenteTeorico.IdentidadeComponente, true, true));
        // When the read-back yields no controller, the push is skipped and only the stored model
        // is updated.
        motor.TryGetValue(out var controlador, out _);
        if (controlador != null)
            await bus.Send(new ConfigurarControladorMotorPosicional(
                ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, controlador.Identidade,
                ConfiguracaoControladorMotorPosicionalAtual));
        return resposta;
    }

    private (int indexProduto, int indexSecao) ObterIndicesProdutoMotorSelecionados()
    {
        var indexProduto = NomesProdutos.IndexOf(ProdutoSelecionado);
        if (SecaoSelecionada.Equals("Todas", StringComparison.CurrentCultureIgnoreCase))
        {
            // Garante a seleção do primeiro produto ao selecionar "Todas" em caso de valor inválido 
            indexProduto = indexProduto < 0 ? 0 : indexProduto;
            return (indexProduto, 0);
        }

        // The "Todas" entry at index 0 shifts every section by one. For example, "Seção 3" at list
        // index 3 gives section 2, and a name not in the list gives -2.
        var indexSecao = NomesSecao.IndexOf(SecaoSelecionada) - 1;

        return (indexProduto, indexSecao);
    }

    /// <summary>
    /// Any property change on the edited clone, whatever its name, enables saving.
    /// </summary>
    private void OnConfiguracaoPropiedadeAlterada(object? sender, PropertyChangedEventArgs e) => SalvarHabilitado = true;

    /// <summary>
    /// Changing either selection reloads the current configuration from the slots.
    /// </summary>
    private void OnSecaoSelecionadaChanged() => AlterarConfiguracaoSelecionada();
    private void OnProdutoSelecionadoChanged() => AlterarConfiguracaoSelecionada();
}
