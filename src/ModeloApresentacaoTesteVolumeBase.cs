namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Presentation.View;
using Solribex.Validation;

#endregion

/// <summary>
///     Base do modelo de apresentação para teste de volume da velocidade do Fertil,
///     contendo a lógica compartilhada entre os controladores sequenciais e simultâneos.
/// </summary>
public abstract partial class ModeloApresentacaoTesteVolumeBase
    : ModeloApresentacaoControladorFertilIdentidade,
        IDisposable
{
    #region

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string produtoSelecionado = string.Empty;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string secaoSelecionada = string.Empty;

    private DisposableContainer disposable = new();

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ICommand? showPopUpTesteFinalizado;

    /// <summary>
    ///     Lista de produtos disponíveis para o teste de volume.
    /// </summary>
    public ObservableCollection<string> Produtos { get; } = new();

    /// <summary>
    ///     Lista de dispositivos de seção carregados do modelo do controlador.
    /// </summary>
    public ObservableCollection<string> Secoes { get; } = new();

    /// <summary>
    ///     Obtém ou define o índice do produto selecionado no combobox, pode ser usado para carregar o valor inicial via
    ///     binding.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int indiceProduto;

    /// <summary>
    ///     Obtém ou define o índice da seção selecionada no combobox, pode ser usado para carregar o valor inicial via
    ///     binding.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int indiceSecao;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float? pesoDesejado = 10.0f;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private IReadOnlyList<StatusMotor> statusPorMotor = [];

    #endregion

    /// <summary>
    ///     Construtor do modelo de apresentação base para teste de volume do Fertil.
    /// </summary>
    /// <param name="bus">Barramento de eventos da aplicação.</param>
    /// <param name="messageDialog">Serviço de exibição de mensagens ao operador.</param>
    /// <param name="synchronizatonContext">Contexto de sincronização para atualização da UI.</param>
    /// <param name="navigationController">Controlador de navegação entre telas.</param>
    protected ModeloApresentacaoTesteVolumeBase(
        Bus bus,
        MessageDialog messageDialog,
        SynchronizationContext synchronizatonContext,
        NavigationController navigationController)
        : base(bus, messageDialog, synchronizatonContext, navigationController)
    {
        // With IgnoreWhileRunning, repeated taps while a start or stop is still running are
        // dropped.
        this.ComandoIniciarTesteVolume = new SynchronizedCommand(this.IniciarTesteVolumeInternal, SynchronizationBehavior.IgnoreWhileRunning, true);
        this.ComandoPararTesteVolume = new SynchronizedCommand(this.PararTesteVolumeInternal, SynchronizationBehavior.IgnoreWhileRunning, true);
        // The command does nothing by itself. The view replaces or observes it to show the popup.
        this.ShowPopUpTesteFinalizado = new SynchronizedCommand(() => { }, SynchronizationBehavior.IgnoreWhileRunning, true);
    }

    /// <summary>
    ///     Comando responsável por exibir o popup de finalização do teste.
    /// </summary>
    public ICommand ShowPopUpTesteFinalizado
    {
        get => this.showPopUpTesteFinalizado!;
        set
        {
            if (Equals(this.showPopUpTesteFinalizado, value))
            {
                return;
            }

            this.showPopUpTesteFinalizado = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Comando responsável por iniciar o teste do volume da velocidade simulada
    /// </summary>
    public ICommand ComandoIniciarTesteVolume { get; }

    /// <summary>
    ///     Comando responsável por parar o teste do volume da velocidade simulada
    /// </summary>
    public ICommand ComandoPararTesteVolume { get; }

    /// <summary>
    ///     Produto selecionado no combobox, pode ser usado para carregar o valor inicial via binding.
    /// </summary>
    public string ProdutoSelecionado
    {
        get => this.produtoSelecionado;
        set
        {
            if (string.Equals(this.produtoSelecionado, value, StringComparison.Ordinal))
            {
                return;
            }

            this.produtoSelecionado = value;

            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Seção selecionada no combobox, pode ser usado para carregar o valor inicial via binding.
    /// </summary>
    public string SecaoSelecionada
    {
        get => this.secaoSelecionada;
        set
        {
            if (string.Equals(this.secaoSelecionada, value, StringComparison.Ordinal))
            {
                return;
            }

            this.secaoSelecionada = value;
            // TodasSecoesSelecionadas depends on the selected section and must be refreshed with
            // it.
            this.OnPropertyChanged(nameof(this.TodasSecoesSelecionadas));
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Obtém ou define o índice do produto selecionado no combobox, pode ser usado para carregar o valor inicial via
    ///     binding.
    /// </summary>
    public int ProdutoIndice
    {
        get => this.indiceProduto;
        set
        {
            if (this.indiceProduto == value)
            {
                return;
            }

            this.indiceProduto = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Obtém ou define o índice da seção selecionada no combobox, pode ser usado para carregar o valor inicial via
    ///     binding.
    /// </summary>
    public int SecaoIndice
    {
        get => this.indiceSecao;
        set
        {
            if (this.indiceSecao == value)
            {
                return;
            }

            this.indiceSecao = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Peso, em Volume, desejado pelo usuário utilizado como referência para o teste.
    /// </summary>
    public float? PesoDesejado
    {
        get => this.pesoDesejado;
        set
        {
            if (Equals(this.pesoDesejado, value))
            {
                return;
            }

            this.pesoDesejado = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Novo valor informado pelo operador para o peso desejado.
    /// </summary>
    public float? NovoPesoDesejado
    {
        get;
        set
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            this.OnNovoPesoDesejadoChanged();

            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Rotações por minuto atualmente medidas no motor durante o teste.
    /// </summary>
    public float RpmReal
    {
        get;
        protected set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Rotação alvo do motor definida para o teste de volume.
    /// </summary>
    public float RpmTest
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Voltas do motor atual registradas no teste.
    /// </summary>
    public int VoltasNoTesteMotorAtual
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            // CalibracaoAtualEmKg is the product of calibration and test turns, so it must be
            // notified whenever either changes.
            this.OnPropertyChanged(nameof(this.CalibracaoAtualEmKg));
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Quantidade de voltas necessárias no motor para completar o peso simulado desejado.
    /// </summary>
    public int VoltasParaPesoDesejado
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }


    /// <summary>
    ///     Voltas acumuladas pelo motor atualmente na execução do teste.
    /// </summary>
    public uint VoltasAtualDoMotor
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            this.VoltasNoTesteMotorAtual = (int)value;
            this.OnPropertyChanged();
        }
    }


    /// <summary>
    ///     Valor da calibração atual em unidade/volta.
    /// </summary>
    public float CalibracaoAtual
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            // Same dependency as for the test turns.
            this.OnPropertyChanged(nameof(this.CalibracaoAtualEmKg));
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Quantidade calculada a partir da calibração atual e das voltas do motor no teste.
    /// </summary>
    public float CalibracaoAtualEmKg => this.CalibracaoAtual * this.VoltasNoTesteMotorAtual;

    /// <summary>
    ///     Tempo estimado, em segundos, para atingir o peso/volume desejado com base na calibração e nas rotações do motor.
    /// </summary>
    public float TempoCalibracao
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Indica se o teste de volume foi inicializado e está em execução.
    /// </summary>
    public bool TesteInicializado
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Indica se o teste de volume foi finalizado.
    /// </summary>
    public bool TesteFinalizado
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Indica se o controlador não está respondendo ao comando de teste de volume
    /// </summary>
    public bool SemComunicacao
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Indica se a seção selecionada no combobox não possui calibração.
    /// </summary>
    public bool SemCalibracao
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Indica se o valor de "Definir Valor" está clicado, habilitado para teste.
    /// </summary>
    public bool DefinirValorHabilitado
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Indica se a seleção atual do combobox representa todas as seções disponíveis.
    /// </summary>
    public bool TodasSecoesSelecionadas => (this.SecaoSelecionada == StringsFertil.Todas);

    /// <summary>
    ///     Tipo de identidade do controlador Fertil atualmente ativo no modo configuração.
    /// </summary>
    protected IdentidadeTipoControladorFertil IdentidadeTipoControlador
    {
        get;
        private set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Status de execução de cada motor sendo controlado na seção atual.
    /// </summary>
    protected IReadOnlyList<StatusMotor> StatusPorMotor
    {
        get => this.statusPorMotor;
        private set
        {
            if (Equals(this.statusPorMotor, value))
            {
                return;
            }

            this.statusPorMotor = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Cópia das voltas até o instante inicial do motor.
    /// </summary>
    protected uint GiroInicialMotor
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <inheritdoc />
    public override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        // Changing the product, section or weight recalculates calibration, turns and time. This
        // happens after the base notification, so bindings already see the new value.
        if (propertyName is (nameof(this.ProdutoSelecionado)) or (nameof(this.SecaoSelecionada)) or (nameof(this.PesoDesejado)))
        {
            this.AtualizaDadosCalibracao();
        }
    }

    #region Funções

    /// <summary>
    ///     Atualiza o valor do peso desejado quando a funcionalidade de alterar peso desejado é utilizada.
    /// </summary>
    public void FuncaoAlterarPesoDesejado()
    {
        // Se Novo peso desejado for menor que 0, adicionar 0 no Novo Peso Desejado
        if (this.NovoPesoDesejado < 0)
        {
            // Negative input is clamped to 0 before it is copied to the weight.
            this.NovoPesoDesejado = 0;
        }

        // An empty entry becomes 0, which the start then rejects as no weight defined.
        this.PesoDesejado = this.NovoPesoDesejado ?? 0;
        this.AtualizaDadosCalibracao();
    }

    /// <inheritdoc />
    protected override async Task OnRunStarting(IdentidadeTipoControladorFertil input)
    {
        await base.OnRunStarting(input).WithSync();
        if (this.ModeloControlador is null) return;

        this.IdentidadeTipoControlador = input;
        // Without sections, the screen leaves early. CarregaSecoes reads Secoes[0] and would have
        // no entry.
        if (this.ModeloControlador.DispositivoControlando.Secoes.Count == 0)
        {
            await this.MessageDialog.ShowAsync("Seções não configuradas", StringsFertil.Erro, EventLevel.Error).WithSync();
            await this.TaskComandoVoltar().WithSync();
            return;
        }

        // Products are loaded before sections. The recalculation triggered by the section
        // selection then sees a valid product.
        this.CarregaProdutos();
        this.CarregaSecoes();
        // Motor events are owned by the container and released in Dispose.
        this.disposable.AddRange(this.RegistrarEventoMotor());
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Event registrations are released before the base is disposed, so no motor event reaches
        // a torn-down screen.
        this.disposable.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    ///     Finaliza o teste de volume e atualiza os status de motores e valores exibidos ao operador.
    /// </summary>
    protected void FinalizarTeste()
    {
        this.TesteInicializado = false;
        this.TesteFinalizado = true;
        // On finish, the display shows the full target turns regardless of the last counted value.
        this.VoltasAtualDoMotor = (uint)this.VoltasParaPesoDesejado;
        this.RpmReal = 0;
        // The finished popup is shown only when no communication or calibration failure was
        // flagged.
        if (!this.SemComunicacao)
        {
            this.ShowPopUpTesteFinalizado.Execute(null);
        }
    }

    /// <summary>
    ///     Registra eventos de finalização de teste recebidos do motor na sessão atual.
    /// </summary>
    /// <returns>Coleção de <see cref="IDisposable" /> para cancelar os eventos.</returns>
    protected abstract IDisposable[] RegistrarEventoMotor();

    /// <summary>
    ///     Envia o comando iniciar/parar para o controlador, específico de cada implementação.
    /// </summary>
    /// <param name="statusMotor">Status do motor que está sendo controlado.</param>
    /// <param name="parar">Indica se o comando deve parar o motor.</param>
    /// <returns>Indica sucesso do controlador embarcado.</returns>
    protected abstract Task<bool> EnviarComandoControlador(StatusMotor statusMotor, bool parar = false);

    /// <summary>
    ///     Carrega os produtos de acordo com o tipo do controlador e seleciona o primeiro.
    /// </summary>
    private void CarregaProdutos()
    {
        this.Produtos.Add(this.ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1);
        if (this.IdentidadeTipoControlador
            is IdentidadeTipoControladorFertil.Produto2Hidraulico
            or IdentidadeTipoControladorFertil.Produto3Hidraulico
            or IdentidadeTipoControladorFertil.Produto2Posicional
            or IdentidadeTipoControladorFertil.Produto3Posicional)
        {
            this.Produtos.Add(this.ModeloControlador.Parametros.NomeProdutoP2 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2);
        }

        if (this.IdentidadeTipoControlador is IdentidadeTipoControladorFertil.Produto3Hidraulico or IdentidadeTipoControladorFertil.Produto3Posicional)
        {
            this.Produtos.Add(this.ModeloControlador.Parametros.NomeProdutoP3 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto3);
        }

        // At least the first product is always added, so index 0 exists.
        this.ProdutoSelecionado = this.Produtos[0];
    }

    /// <summary>
    ///     Carrega os nomes das seções de acordo com a quantidade de dispositivos conectados.
    /// </summary>
    private void CarregaSecoes()
    {
        Requires.NotNull(this.ModeloControlador?.DispositivoControlando, "ModeloControlador?.DispositivoControlando");

        // Opção "Todas" só faz sentido quando existe mais de uma seção conectada
        if (this.ModeloControlador.DispositivoControlando.Secoes.Count > 1)
        {
            this.Secoes.Add(StringsFertil.Todas);
        }

        for (var i = 0; i < this.ModeloControlador.DispositivoControlando.Secoes.Count; i++)
        {
            this.Secoes.Add($"{StringsFertil.Secao} {i + 1}");
        }

        // Selecionar sempre a primeira seção ao carregar, para garantir valor válido no binding.
        this.SecaoSelecionada = this.Secoes[0];
    }

    /// <summary>
    ///     Executa o comando para iniciar o teste de volume e valida as condições necessárias antes.
    /// </summary>
    private async Task IniciarTesteVolumeInternal()
    {
        // A second start while a test runs is ignored.
        if (this.TesteInicializado)
        {
            return;
        }

        // Communication failure from a previous run is cleared so a new attempt can succeed.
        this.SemComunicacao = false;

        if (this.SecaoSelecionada.IsNullOrEmpty() || this.ProdutoSelecionado.IsNullOrEmpty())
        {
            await this.MessageDialog.ShowAsync(StringsFertil.NenhumMotorSelecionado, StringsFertil.Selecione, EventLevel.Error).WithSync();
            return;
        }

        if (this.PesoDesejado is null or <= 0)
        {
            await this.MessageDialog.ShowAsync(StringsFertil.FavorDefinirPesoDesejado, StringsFertil.Atencao, EventLevel.Error).WithSync();
            return;
        }

        const int tempoMinimo = 5;

        // Rounding is away from zero, so 4.5 s counts as 5 and passes, while 4.4 s is rejected.
        if (Math.Round(this.TempoCalibracao, MidpointRounding.AwayFromZero) < tempoMinimo)
        {
            var mensagem = StringsFertil.TempoTesteVolumeInvalido;
            var mensagemFormatada = string.Format(CultureInfo.InvariantCulture, mensagem, tempoMinimo);

            await this.MessageDialog.ShowAsync(mensagemFormatada, StringsFertil.Atencao, EventLevel.Error).WithSync();
            return;
        }

        if (!this.Validar())
        {
            return;
        }

        foreach (var motor in this.StatusPorMotor)
        {
            motor.Limpar();
        }

        // Counters and flags are reset before the start command goes out, so motor events that
        // arrive right away see a fresh test.
        this.VoltasAtualDoMotor = 0;
        this.GiroInicialMotor = 0;
        this.TesteFinalizado = false;
        this.TesteInicializado = true;

        var sucesso = await this.EnviarComandoMotores().WithSync();

        if (!sucesso)
        {
            await this.FalhaAoExecutarComando(true).WithSync();
            return;
        }

        // This pause lets the motors start turning before progress and RPM are checked.
        await Task.Delay(1000).WithSync();

        // Aguardar até que o teste seja concluído ou timeout baseado no tempo estimado
        var ok = await this.AguardarProgresso().WithSync();

        if (!ok)
        {
            return;
        }

        this.TesteFinalizado = true;
        this.TesteInicializado = false;
    }

    /// <summary>
    ///     Aguarda o progresso até conclusão ou timeout.
    /// </summary>
    /// <returns>Indica a sucesso do teste.</returns>
    private async Task<bool> AguardarProgresso()
    {
        const int intervaloMilissegundos = 100;
        const int teto = 100;

        var interval = TimeSpan.FromMilliseconds(intervaloMilissegundos);
        double elapsedMs = 0;
        var maxElapsedMs = this.TempoCalibracao * 1000d;

        using var timer = new PeriodicTimer(interval);

        // One tick is 100 ms, so a 20 s estimate polls about 200 times. If the estimate is 0, the
        // loop ends after the first tick and reports success.
        while (await timer.WaitForNextTickAsync() && elapsedMs < maxElapsedMs)
        {
            // A stop command, a failure or the finish clears TesteInicializado. The wait then ends
            // without marking the test finished; the turns of a finished test stay shown.
            if (!this.TesteInicializado)
            {
                if (!this.TesteFinalizado) this.VoltasAtualDoMotor = 0;
                return false;
            }

            elapsedMs += interval.TotalMilliseconds;
            var progressPercentage = Math.Min((elapsedMs / maxElapsedMs) * 100, teto);

            // Sinaliza parada forçada quando motor ainda não finalizado demora pra responder
            var forcarParada = progressPercentage > 10 && this.StatusPorMotor.Any(m => !m.Finalizado && m.RpmReal <= 5);
            if (forcarParada)
            {
                await this.FalhaAoExecutarComando(true).WithSync();
                return false;
            }
        }

        return true;
    }

    /// <summary>
    ///     Exibe a mensagem informando a falha em executar o comando.
    /// </summary>
    /// <param name="enviarComandoParar">Indica se o comando de parada deve ser enviado aos motores.</param>
    private async Task FalhaAoExecutarComando(bool enviarComandoParar)
    {
        this.SemComunicacao = true;

        // Montar conteúdo com informações sobre a seção que falhou
        var mensagem = StringsFertil.FalhaExecutarSecaoConteudo;

        string mensagemFormatada;

        const int primeiraSecao = 1;
        // When "Todas" occupies the first combobox slot, the combobox index already equals the
        // 1-based section number. Without it, 1 is added, so index 0 is reported as section 1.
        var indiceSecao = this.Secoes.Contains(StringsFertil.Todas) ? this.SecaoIndice :
            this.SecaoIndice + primeiraSecao;

        if (this.TodasSecoesSelecionadas)
        {
            mensagemFormatada = StringsFertil.FalhaExecutarTodasSecoesConteudo;
        }
        else
        {
            mensagemFormatada = string.Format(CultureInfo.InvariantCulture, mensagem, indiceSecao, this.ProdutoSelecionado);
        }

        if (enviarComandoParar)
        {
            // The stop is sent without waiting, so the failure message appears at once.
            this.EnviarComandoMotores(true).Forget();
        }

        await this.MessageDialog.ShowAsync(mensagemFormatada, StringsFertil.FalhaExecutarSecaoTitulo, EventLevel.Error).WithSync();
        // After the operator closes the message, the test state and motor counters are reset.
        this.Limpar();
    }

    /// <summary>
    ///     Executa o comando para parar o teste de volume em andamento.
    /// </summary>
    private async Task PararTesteVolumeInternal()
    {
        var parado = await this.EnviarComandoMotores(true).WithSync();

        if (!parado)
        {
            await this.FalhaAoExecutarComando(false).WithSync();
            return;
        }

        this.Limpar();
    }

    /// <summary>
    ///     Envia os comandos para todos os motores da seção atual.
    /// </summary>
    /// <param name="parar">Quando verdadeiro envia o comando de parada ao invés de iniciar.</param>
    /// <returns>Indica se todos os motores responderam com sucesso.</returns>
    private async Task<bool> EnviarComandoMotores(bool parar = false)
    {
        // Commands go to all motors concurrently.
        var resultados = await Task.WhenAll(this.StatusPorMotor.Select(m => this.EnviarComandoControlador(m, parar))).WithSync();
        // Success only when every motor acknowledged. With no motors this is true.
        return resultados.All(r => r);
    }

    /// <summary>
    ///     Carrega as informações necessárias para efetuar o teste de volume
    /// </summary>
    private void AtualizaDadosCalibracao()
    {
        // Before sections are loaded nothing is recalculated. Selecting the first product during
        // loading does nothing until the section is selected.
        if (this.Secoes.Count == 0)
        {
            return;
        }

        this.SemComunicacao = false;
        // Any new selection hides the finished-test frame and clears the failure flag.
        this.TesteFinalizado = false; // Remove frame Teste realizado

        this.AtualizarParametrosDeTeste();

        var statusEmMenu = this.StatusPorMotor.Where(e => e is not null).ToList();
        var voltasPeso = statusEmMenu.FirstOrDefault()?.VoltasParaPeso ?? 0;
        // When no motor has a positive turn count, 100 is shown as the target. The estimated time
        // below still uses the real value.
        this.VoltasParaPesoDesejado = voltasPeso > 0 ? voltasPeso : 100;

        // Estimated seconds come from turns divided by turns per second. For example, 120 turns at
        // 60 rpm (1 turn/s) gives 120 s, and 125 turns at 80 rpm gives 93.75, floored to 93. This
        // uses the raw turns, not the fallback of 100, so with no turns or no RPM the time is 0
        // and the start is refused by the minimum-time check.
        this.TempoCalibracao = MathF.Floor(this.RpmTest > 0 ? voltasPeso / (this.RpmTest / 60f) : 0);

        this.VoltasAtualDoMotor = 0;
        this.GiroInicialMotor = 0;
    }

    /// <summary>
    ///     Valida se os pré-requisitos para iniciar o teste de volume estão completos antes de iniciar o teste.
    /// </summary>
    /// <returns>Retorna true em caso de sucesso.</returns>
    private bool Validar()
    {
        // Calibration is missing when the current value is zero or below. With "Todas", it is also
        // missing when any single section is at zero or below.
        this.SemCalibracao = this.CalibracaoAtual <= 0 || (this.TodasSecoesSelecionadas && this.StatusPorMotor.Any(s => s.Calibracao <= 0));
        // A calibration failure is also treated as a communication failure, and an earlier
        // communication failure is kept.
        this.SemComunicacao = this.SemComunicacao || this.SemCalibracao;

        if (!this.SemCalibracao)
        {
            return true;
        }

        var mensagemFormatada = string.Empty;

        if (this.TodasSecoesSelecionadas)
        {
            var mensagem = StringsFertil.ProdutoNaoCalibradoConteudo2;
            mensagemFormatada = string.Format(CultureInfo.CurrentCulture, mensagem, this.ProdutoSelecionado);
        }
        else
        {
            var mensagem = StringsFertil.ProdutoNaoCalibradoConteudo;

            // Informa o número da seção que falhou
            const int primeiraSecao = 1;
            // Same numbering rule as in FalhaAoExecutarComando. With "Todas" in the list the index
            // is already 1-based; otherwise 1 is added.
            var indiceSecao = this.Secoes.Contains(StringsFertil.Todas) ? this.SecaoIndice :
                this.SecaoIndice + primeiraSecao;

            mensagemFormatada = string.Format(CultureInfo.CurrentCulture, mensagem, indiceSecao, this.ProdutoSelecionado);
        }

        this.MessageDialog.ShowAsync(mensagemFormatada, StringsFertil.ProdutoNaoCalibradoTitulo, EventLevel.Error);

        return false;
    }

    /// <summary>
    ///     Atualiza calibração e status de motores a partir da opção selecionada no combobox.
    /// </summary>
    private void AtualizarSecaoAtual(int indiceProduto, int indiceSecao)
    {
        Requires.NotNull(this.ModeloControlador?.DispositivoControlando, "ModeloControlador?.DispositivoControlando");
        this.CalibracaoAtual = indiceProduto switch
        {
            0 => this.ModeloControlador.ParametrosSecaoEditavel[indiceSecao].CalibracaoP1 ?? 0f,
            1 => this.ModeloControlador.ParametrosSecaoEditavel[indiceSecao].CalibracaoP2 ?? 0f,
            2 => this.ModeloControlador.ParametrosSecaoEditavel[indiceSecao].CalibracaoP3 ?? 0f,
            _ => 0f,
        };

        // Without valid calibration the section has no motor to test.
        if (!this.Validar())
        {
            this.StatusPorMotor = [];
            return;
        }

        var componente = this.ObterComponenteDaSecao(indiceProduto, indiceSecao);

        var statusMotor = new StatusMotor
        {
            Componente = componente,
            Calibracao = this.CalibracaoAtual,
            VoltasParaPeso = this.PesoDesejado > 0 && this.CalibracaoAtual > 0
                ? (int)Math.Ceiling((this.PesoDesejado ?? 0) / this.CalibracaoAtual)
                : 0,
        };

        this.StatusPorMotor = new[]
        {
            statusMotor,
        };
    }

    /// <summary>
    ///     Retorna o componente correspondente ao produto escolhido na seção desejada.
    /// </summary>
    /// <param name="indiceProduto">Índice do produto.</param>
    /// <param name="indiceSecao">Índice do dispositivo de seção.</param>
    /// <returns>Identidade do componente</returns>
    private IdentidadeComponente ObterComponenteDaSecao(int indiceProduto, int indiceSecao)
    {
        // Single-motor controllers always use the same component, whatever section is chosen.
        if (this.IdentidadeTipoControlador is IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia or IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia)
        {
            return this.ModeloControlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente;
        }

        var secao = this.ModeloControlador.DispositivoControlando.SecoesComponente[indiceSecao];

        // Products 0, 1 and 2 map to components 0, 2 and 4 of the section. Any other index throws.
        return indiceProduto switch
        {
            0 => secao.ComponenteTeorico0.IdentidadeComponente,
            1 => secao.ComponenteTeorico2.IdentidadeComponente,
            2 => secao.ComponenteTeorico4.IdentidadeComponente,
            _ => throw new NotSupportedException($"Produto index {indiceProduto} is not supported."),
        };
    }

    /// <summary>
    ///     Configura os status de todas as seções para a execução simultânea do teste de volume.
    /// </summary>
    /// <param name="indiceProduto">Índice do produto.</param>
    private void AtualizarTodasSecoes(int indiceProduto)
    {
        Requires.NotNull(this.ModeloControlador?.DispositivoControlando, "ModeloControlador?.DispositivoControlando");
        var parametros = this.ModeloControlador.Parametros;
        var secoes = this.ModeloControlador.DispositivoControlando.SecoesComponente;

        var calibracoes = secoes
            .Select((secao, indiceSecao) =>
            {
                var parametro = this.ModeloControlador.ParametrosSecaoEditavel[indiceSecao];
                return indiceProduto switch
                {
                    0 => parametro.CalibracaoP1 ?? 0f,
                    1 => parametro.CalibracaoP2 ?? 0f,
                    2 => parametro.CalibracaoP3 ?? 0f,
                    _ => throw new NotSupportedException($"Produto index {indiceProduto} is not supported."),
                };
            })
            .ToList();

        // Quando "Todas" está selecionada, a calibração total é a soma das calibrações de cada seção
        var calibracaoTotal = calibracoes.Where(c => c > 0).Sum();

        this.CalibracaoAtual = calibracaoTotal;

        // Every section gets the same turn count, taken from the summed calibration. For example,
        // sections at 0.2 and 0.3 sum to 0.5, so 10 gives 20 turns each. Together they deliver the
        // desired weight.
        var voltasComuns = this.PesoDesejado > 0 && calibracaoTotal > 0
            ? (int)Math.Ceiling((this.PesoDesejado ?? 0) / calibracaoTotal)
            : 0;

        this.StatusPorMotor = secoes.Select((secao, indiceSecao) =>
        {
            var calibracao = calibracoes[indiceSecao];

            var componente = indiceProduto switch
            {
                0 => secao.ComponenteTeorico0.IdentidadeComponente,
                1 => secao.ComponenteTeorico2.IdentidadeComponente,
                2 => secao.ComponenteTeorico4.IdentidadeComponente,
                _ => throw new NotSupportedException($"Produto index {indiceProduto} is not supported."),
            };

            return new StatusMotor
            {
                Componente = componente,
                Calibracao = calibracao,
                VoltasParaPeso = voltasComuns,
            };
        }).ToList();

        // Validation runs after the motor list is built, so the per-section check sees the new
        // calibrations.
        this.Validar();
    }

    /// <summary>
    ///     Finaliza teste e remove informações do peso desejado e quantidade de passagens.
    /// </summary>
    private void Limpar()
    {
        this.TesteInicializado = false;
        // Each motor's counters and RPM are reset as well as the screen totals.
        foreach (var motor in this.StatusPorMotor)
        {
            motor.Limpar();
        }

        this.VoltasAtualDoMotor = 0;
        this.GiroInicialMotor = 0;
    }

    /// <inheritdoc />
    void IDisposable.Dispose() => base.Dispose();

    #endregion

    /// <summary>
    ///     Representa o status e os dados associados a um motor durante o teste de volume.
    /// </summary>
    protected sealed class StatusMotor
    {
        #region Propriedades

        /// <summary>
        ///     Componente correspondente ao motor.
        /// </summary>
        public required IdentidadeComponente Componente { get; init; }

        /// <summary>
        ///     Calibração atual do motor em unidade/volta.
        /// </summary>
        public float Calibracao { get; init; }

        /// <summary>
        ///     Voltas do motor no início do teste (nulo até o primeiro status do teste).
        /// </summary>
        public uint? GiroInicial { get; set; }

        /// <summary>
        ///     Voltas que o motor deve girar para atingir o peso desejado.
        /// </summary>
        public int VoltasParaPeso { get; init; }

        /// <summary>
        ///     Voltas acumuladas pelo motor durante o teste.
        /// </summary>
        public uint VoltasAtual { get; set; }

        /// <summary>
        ///     RPM atual do motor medido durante o teste.
        /// </summary>
        public float RpmReal { get; set; }

        /// <summary>
        ///     Indica se o teste deste motor foi finalizado.
        /// </summary>
        public bool Finalizado { get; set; }

        #endregion

        #region Funções

        /// <summary>
        ///     Calcula o tempo de calibração estimado para atingir o peso desejado com base na RPM informada.
        /// </summary>
        /// <param name="pesoDesejado">Peso simulado alvo para o teste.</param>
        /// <param name="rpmTest">RPM alvo do teste.</param>
        /// <returns>Tempo estimado em segundos.</returns>
        public float TempoCalibracao(float pesoDesejado, float rpmTest)
        {
            // Weight per second is calibration times turns per second. For example, 0.5 per turn
            // at 60 rpm gives 0.5 per second, so 10 takes 20 s. Without a positive rate the result
            // is 0.
            var pesoPorUnidade = this.Calibracao * rpmTest / 60f;
            return pesoPorUnidade > 0 ? pesoDesejado / pesoPorUnidade : 0;
        }

        /// <summary>
        ///     Reinicia os valores de voltas, RPM e estado de finalização do status do motor.
        /// </summary>
        public void Limpar()
        {
            this.GiroInicial = null;
            this.VoltasAtual = 0;
            this.RpmReal = 0;
            this.Finalizado = false;
        }

        #endregion
    }
}
