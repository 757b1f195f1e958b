/*
 * Lets the user view and edit hydraulic motor controller settings for each product and section,
 * and save them. When the page starts, it reads one configuration per product/section pair over
 * the bus and caches them. Changing the product or section swaps in a fresh clone of the matching
 * cached entry and watches it for edits, which turn on the save flag. Saving writes the clone
 * first to the stored model, which updates the cache, and then to the electronics. An electronics
 * failure is reported as "disconnected" rather than as an error.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ServicoAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Mensagens;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public class ModeloApresentacaoConfiguracaoMotorHidraulico : ModeloApresentacaoControladorFertilIdentidade
{
    public ModeloApresentacaoConfiguracaoMotorHidraulico(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizatonContext, NavigationController navigationController)
                        : base(bus, messageDialog, synchronizatonContext, navigationController)
    {
        this.bus = bus;
        this.messageDialog = messageDialog;

        // Back pops this page, typed by the controller kind it was opened with; saving runs
        // FuncaoSalvar.
        ComandoVoltar = new SynchronizedCommand(async () => await navigationController.PopAsync<IdentidadeTipoControladorFertil>(this).WithSync());
        ComandoSalvar = new SynchronizedCommand(FuncaoSalvar);
    }
    #region Componentes

    private readonly Bus bus;
    private readonly MessageDialog messageDialog;

    /// <summary>
    /// Fallback returned as a shared instance when a pair has no theoretical component or its
    /// lookup fails. It also supplies the four fields overwritten on every configuration that is
    /// read. Callers never edit it directly, because the selection logic always works on a clone.
    /// </summary>
    internal static readonly ConfiguracaoControladorMotor ConfiguracaoControladorMotorDefault = new ConfiguracaoControladorMotor(
        8f,
        new Percent(0f),
        new Percent(100f),
        new Percent(0f),
        new Percent(100f),
        new Percent(0f),
        0.1f,
        1e+06f,
        0f,
        0f,
        0,
        0.8f,
        0.2f,
        10f,
        null,
        null,
        null,
        null,
        0f,
        0f,
        0f,
        0f);

    /// <summary>
    /// Cache indexed as [product][section], empty until IniciarPropriedades fills it. An entry
    /// changes only after the stored model accepts a save.
    /// </summary>
    private ConfiguracaoControladorMotor[][] configuracaoProdutoMotor = Array.Empty<ConfiguracaoControladorMotor[]>();

    #endregion

    #region Evento de propriedades

    public ObservableCollection<string> NomesSecao { get; } = new();
    public ObservableCollection<string> NomesProdutos { get; } = new();

    public ICommand? ComandoVoltar
    {
        get;
        set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged(nameof(ComandoVoltar));
        }
    }

    public ICommand? ComandoSalvar
    {
        get;
        set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged(nameof(ComandoSalvar));
        }
    }

    public ICommand? ShowPopupSalvar
    {
        get;
        set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged(nameof(ShowPopupSalvar));
        }
    }

    /// <summary>
    /// False after loading, after a selection swap and after a successful save. True after any edit
    /// to the current clone or after a failed save.
    /// </summary>
    public bool SalvarHabilitado
    {
        get;
        set
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged(nameof(SalvarHabilitado));
        }
    }

    /// <summary>
    /// The current configuration is swapped before listeners hear of the new selection, so bindings
    /// see a matching configuration.
    /// </summary>
    public string ProdutoSelecionado
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            field = value;
            OnProdutoSelecionadoChanged();
            OnPropertyChanged(nameof(ProdutoSelecionado));
        }
    } = string.Empty;

    public string SecaoSelecionada
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            field = value;
            OnSecaoSelecionadaChanged();
            OnPropertyChanged(nameof(SecaoSelecionada));
        }
    } = string.Empty;

    /// <summary>
    /// Always a clone of a cache entry, never the cache object itself, so unsaved edits stay out of
    /// the cache.
    /// </summary>
    public ConfiguracaoControladorMotor? ConfiguracaoControladorMotorHidraulicoAtual
    {
        get;
        private set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged(nameof(ConfiguracaoControladorMotorHidraulicoAtual));
        }
    }

    #endregion
    #region Metodos de navegacao

    /// <summary>
    /// The base runs first because it loads ModeloControlador. Save stays disabled until an edit
    /// arrives.
    /// </summary>
    protected override async Task OnRunStarting(IdentidadeTipoControladorFertil input)
    {
        await base.OnRunStarting(input).WithSync();

        // Without a session the base has already warned and gone back.
        if (ModeloControlador is null) return;

        if (!await IniciarPropriedades(input).WithSync()) return;

        SalvarHabilitado = false;
    }

    /// <summary>
    /// Detaches from the last clone so it no longer flips SalvarHabilitado once the page is gone.
    /// </summary>
    protected override Task OnRunFinishing()
    {
        if (ConfiguracaoControladorMotorHidraulicoAtual is not null)
            ConfiguracaoControladorMotorHidraulicoAtual.PropertyChanged -= OnConfiguracaoPropiedadeAlterada;

        return base.OnRunFinishing();
    }

    private async Task<bool> IniciarPropriedades(IdentidadeTipoControladorFertil identidadeTipoControladorFertil)
    {
        Requires.NotNull(ModeloControlador?.DispositivoControlando, $"{nameof(ModeloControlador)}?.DispositivoControlando");

        // Both single-product kinds give 1; any unlisted kind gives 0 products.
        var qtdProdutos = identidadeTipoControladorFertil switch
        {
            IdentidadeTipoControladorFertil.Produto1Hidraulico or IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia => 1,
            IdentidadeTipoControladorFertil.Produto2Hidraulico => 2,
            IdentidadeTipoControladorFertil.Produto3Hidraulico => 3,
            _ => 0
        };

        var qtdSecoes = ModeloControlador.DispositivoControlando.Secoes.Count;

        // Every product/section pair is awaited one after another. For example, 2 products and 4
        // sections mean 8 sequential bus queries before the lists are complete.
        configuracaoProdutoMotor = new ConfiguracaoControladorMotor[ qtdProdutos ][];

        for(var indexProduto = 0; indexProduto < qtdProdutos; indexProduto++)
        {
            NomesProdutos.Add(ObterOuGerarNomeProduto(indexProduto));
            configuracaoProdutoMotor[ indexProduto ] = new ConfiguracaoControladorMotor[ qtdSecoes ];

            for (var indexSecao = 0; indexSecao < qtdSecoes; indexSecao++)
                configuracaoProdutoMotor[ indexProduto ][ indexSecao ] = await ObterConfiguracaoMotorProduto(indexProduto, indexSecao).WithSync();
        }

        // "Todas" sits at index 0, so section n is at list index n + 1.
        // ObterIndicesProdutoMotorSelecionados subtracts 1, and FuncaoSalvar loops to Count - 1,
        // to undo this offset.
        NomesSecao.Add("Todas");

        for(var indexSecao = 0; indexSecao < qtdSecoes; indexSecao++)
            NomesSecao.Add(GerarNomeSecao(indexSecao));

        // On a first run, setting the product triggers a reload while SecaoSelecionada is still
        // empty. That gives section index -1 - 1 = -2, so the reload returns early. Setting
        // "Todas" next loads section 0 of the first product.
        ProdutoSelecionado = NomesProdutos[ 0 ];
        SecaoSelecionada = NomesSecao[ 0 ];

        return true;
    }

    /// <summary>
    /// Configured product names win, and numbered defaults fill any gaps.
    /// </summary>
    private string ObterOuGerarNomeProduto(int indexProduto) => indexProduto switch
    {
        0 => ModeloControlador!.Parametros.NomeProdutoP1 ?? "Produto 1",
        1 => ModeloControlador!.Parametros.NomeProdutoP2 ?? "Produto 2",
        2 => ModeloControlador!.Parametros.NomeProdutoP3 ?? "Produto 3",
        _ => $"Produto {indexProduto + 1}"
    };

    /// <summary>
    /// Section labels are one-based, so index 0 becomes "Seção 1".
    /// </summary>
    private string GerarNomeSecao(int indexSecao) => "Seção " + (indexSecao + 1);

    /// <summary>
    /// Reads the stored (theoretical) controller for one pair. If the component is missing or the
    /// query fails, it returns the shared default. Otherwise it copies four fields from the default
    /// onto the fetched configuration. Those four values are therefore always shown, and saved, as
    /// the defaults.
    /// </summary>
    private async Task<ConfiguracaoControladorMotor> ObterConfiguracaoMotorProduto(int indexProduto, int indexSecao)
    {
        Requires.NotNull(ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo,
            $"{nameof(ModeloControlador)}?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo");

        var componenteTeorico = ObterComponenteTeorico(indexProduto, indexSecao);

        if (componenteTeorico is null)
            return ConfiguracaoControladorMotorDefault;

        // Obter Controlador Hidráulico Atual
        var consultaControladorMotor = await bus.Send(
                new ObterControladorMotorTeorico(
                    ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                    componenteTeorico.Identidade)).WithSync();

        if (!consultaControladorMotor.TryGetValue(out var controladorMotor, out _))
            return ConfiguracaoControladorMotorDefault;

        // Setando valores para a configuração Padrão
        controladorMotor.Configuracao.PotenciaMinima = ConfiguracaoControladorMotorDefault.PotenciaMinima;
        controladorMotor.Configuracao.PotenciaMaxima = ConfiguracaoControladorMotorDefault.PotenciaMaxima;
        controladorMotor.Configuracao.IncrementoMaximo = ConfiguracaoControladorMotorDefault.IncrementoMaximo;
        controladorMotor.Configuracao.ZonaMorta = ConfiguracaoControladorMotorDefault.ZonaMorta;

        return controladorMotor.Configuracao;
    }

    /// <summary>
    /// Unsubscribes from the old clone before replacing it. Without this, edits to a discarded
    /// clone would still enable saving. Either selection change re-clones from the cache, which
    /// drops any unsaved edits.
    /// </summary>
    private void AlterarConfiguracaoSelecionada()
    {
        var (indexProduto, indexSecao) = ObterIndicesProdutoMotorSelecionados();
        if (indexProduto < 0 || indexSecao < 0)
            return;

        if (ConfiguracaoControladorMotorHidraulicoAtual is not null)
            ConfiguracaoControladorMotorHidraulicoAtual.PropertyChanged -= OnConfiguracaoPropiedadeAlterada;

        // With "Todas", the first section's cached configuration stands for all sections.
        if (!SecaoSelecionada.Equals("Todas", StringComparison.OrdinalIgnoreCase))
        {
            ConfiguracaoControladorMotorHidraulicoAtual = configuracaoProdutoMotor[indexProduto][indexSecao].Clone();
        }
        else
        {
            ConfiguracaoControladorMotorHidraulicoAtual = configuracaoProdutoMotor[indexProduto][0].Clone();
        }

        ConfiguracaoControladorMotorHidraulicoAtual.PropertyChanged += OnConfiguracaoPropiedadeAlterada;

        // A fresh clone has no edits yet, so save starts disabled.
        SalvarHabilitado = false;
    }

    /// <summary>
    /// Products 0, 1 and 2 map to ComponenteTeorico0, ComponenteTeorico2 and ComponenteTeorico4 of
    /// the section. Other indices give null, which callers treat as "use default" on load and as
    /// Generico on save.
    /// </summary>
    private ComponenteTeorico? ObterComponenteTeorico(int indexProduto, int indexSecao)
    {
        Requires.NotNull(ModeloControlador?.DispositivoControlando, $"{nameof(ModeloControlador)}?.DispositivoControlando");

        return indexProduto switch
        {
            // P1
            0 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico0,
            // P2
            1 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico2,
            // P3
            2 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico4,
            _ => null
        };
    }

    #endregion
    #region Funcao dos Comandos Recebidos

    /// <summary>
    /// One current configuration is written either to the selected pair or, with "Todas", to every
    /// product and section. For example, 2 products and 5 section entries (Todas plus 4) give 2 × 4
    /// = 8 saves. The loop does not stop at the first failure.
    /// </summary>
    private async Task FuncaoSalvar()
    {
        if (ConfiguracaoControladorMotorHidraulicoAtual is null)
        {
            await messageDialog.ShowAsync("Erro ao salvar: configuração atual inexistente").WithSync();

            return;
        }

        var sucesso = true;
        var desconectado = false;

        if (!SecaoSelecionada.Equals("Todas", StringComparison.CurrentCultureIgnoreCase))
        {
            var (indexProduto, indexSecao) = ObterIndicesProdutoMotorSelecionados();

            await SalvarEAtualizarSituacao(indexProduto, indexSecao).WithSync();
        }
        else
        {
            for (var i = 0; i < NomesProdutos.Count; i++)
            {
                for (var j = 0; j < NomesSecao.Count - 1; j++)
                {
                    await SalvarEAtualizarSituacao(i, j).WithSync();
                }
            }
        }

        // Success means every save returned Nenhum or MotorHidraulicoNaoConectado. If any save was
        // disconnected, the success message says so.
        if (sucesso)
        {
            SalvarHabilitado = false;
            if (desconectado)
                await messageDialog.ShowAsync("Configuração salva com sucesso! Eletronica Desconectada").WithSync();
            else
                await messageDialog.ShowAsync("Configuração salva com sucesso").WithSync();
        }
        else
        {
            await messageDialog.ShowAsync("Erro ao salvar configuração").WithSync();
            SalvarHabilitado = true;
        }
        return;

        // Folds each result into the shared flags. Once sucesso becomes false it stays false, and
        // once desconectado becomes true it stays true.
        async Task SalvarEAtualizarSituacao(int indexProduto, int indexSecao)
        {
            var aviso = await SalvarConfiguracaoMotor(indexProduto, indexSecao).WithSync();

            sucesso = sucesso && (aviso == AvisosControladorMotor.Nenhum || aviso == AvisosControladorMotor.MotorHidraulicoNaoConectado);
            desconectado = desconectado || aviso == AvisosControladorMotor.MotorHidraulicoNaoConectado;
        }

        // Saves in two stages. The stored model comes first, and any warning from it is returned
        // cast to AvisosControladorMotor, which keeps its numeric value. After the cache update,
        // the electronics are written. Every electronics failure, including a thrown exception,
        // becomes MotorHidraulicoNaoConectado, which FuncaoSalvar counts as success.
        async Task<AvisosControladorMotor> SalvarConfiguracaoMotor(int indexProduto, int indexSecao)
        {
            Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

            var componenteTeorico = ObterComponenteTeorico(indexProduto, indexSecao);
            // Generico is not one of the two accepted results, so a missing component marks the
            // whole save as failed.
            if (componenteTeorico is null || ConfiguracaoControladorMotorHidraulicoAtual is null)
                return AvisosControladorMotor.Generico;

            // Salvar Controlador Hidráulico Atual
            var alterarControladorMotorTeoricoRequisicao = new ConfigurarControladorMotorTeorico(
                ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                componenteTeorico.Identidade,
                ConfiguracaoControladorMotorHidraulicoAtual);

            var respostaAlterarControladorMotorTeorico = await bus.Send(alterarControladorMotorTeoricoRequisicao).WithSync();

            if (respostaAlterarControladorMotorTeorico != AvisosControladorMotorTeorico.Nenhum)
                return (AvisosControladorMotor)respostaAlterarControladorMotorTeorico;

            // The cache is updated only after the stored model accepts the change and before any
            // contact with the electronics. A later electronics failure does not roll it back.
            // Each entry takes its own copy, so later unsaved edits do not reach it.
            configuracaoProdutoMotor[indexProduto][indexSecao] = ConfiguracaoControladorMotorHidraulicoAtual.Clone();

            // A null identity, or one equal to a default-constructed IdentidadeComponente, means
            // there is nothing to write to. The stored save still stands.
            if (componenteTeorico.IdentidadeComponente is null || componenteTeorico.IdentidadeComponente == new IdentidadeComponente())
                return AvisosControladorMotor.MotorHidraulicoNaoConectado;

            // The electronics write is wrapped so that any exception becomes "not connected"
            // instead of aborting the save loop.
            try
            {
                var consulta = await bus.Send(new ObterControladorMotor(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                                                       componenteTeorico.IdentidadeComponente,
                                                       true,
                                                       true)).WithSync();
                // If the lookup fails, the electronics write is skipped and the pair is reported
                // as disconnected.
                if (!consulta.TryGetValue(out var controladorMotor, out _))
                    return AvisosControladorMotor.MotorHidraulicoNaoConectado;

                // Salvar Controlador Hidráulico ECU
                var alterarControladorMotorRequisicao = new ConfigurarControladorMotor(
                    ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                    componenteTeorico.IdentidadeComponente,
                    ConfiguracaoControladorMotorHidraulicoAtual);

                var respostaAlterarControladorMotor = await bus.Send(alterarControladorMotorRequisicao).WithSync();

                if (respostaAlterarControladorMotor != AvisosControladorMotor.Nenhum)
                    return AvisosControladorMotor.MotorHidraulicoNaoConectado;
            }
            catch
            {
                return AvisosControladorMotor.MotorHidraulicoNaoConectado;
            }

            return AvisosControladorMotor.Nenhum;
        }
    }

    #endregion
    #region Auxiliares

    /// <summary>
    /// Returns a product index from the name list and a section index with the "Todas" offset
    /// removed. For example, "Seção 3" at list index 3 gives section 2. For "Todas", an unknown
    /// product is clamped to 0 and the section is 0. Otherwise, unknown names give -1 for the
    /// product or -2 for the section.
    /// </summary>
    private (int indexProduto, int indexSecao) ObterIndicesProdutoMotorSelecionados()
    {
        var indexProduto = NomesProdutos.IndexOf(ProdutoSelecionado);

        if (SecaoSelecionada.Equals("Todas", StringComparison.CurrentCultureIgnoreCase))
        {
            indexProduto = indexProduto < 0 ? 0 : indexProduto;

            return (indexProduto, 0);
        }

        var indexSecao = NomesSecao.IndexOf(SecaoSelecionada) - 1;

        return (indexProduto, indexSecao);
    }

    #endregion
    #region Eventos das Configurações

    /// <summary>
    /// Any property change on the current clone, whatever its name, counts as an unsaved edit.
    /// </summary>
    private void OnConfiguracaoPropiedadeAlterada(object? sender, PropertyChangedEventArgs e)
    {
        SalvarHabilitado = true;
    }

    private void OnSecaoSelecionadaChanged() => AlterarConfiguracaoSelecionada();

    private void OnProdutoSelecionadoChanged() => AlterarConfiguracaoSelecionada();

    #endregion

}
