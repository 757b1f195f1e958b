/*
 * Backs a screen for editing positional motor controller settings for each product and section of
 * the controlled device. It keeps a [product][section] grid of
 * ConfiguracaoControladorMotorPosicional, loaded at run start from each section's theoretical
 * component or from defaults. Choosing a product or section puts a clone of the matching cell into
 * ConfiguracaoAtual, which the view edits; each edit posts a handler that enables saving and
 * truncates decimal fields to two places. Obter reads settings from the electronics into the grid,
 * and Testar sends ConfiguracaoAtual to the electronics only. Salvar writes the RPM limits into
 * the section parameters, runs the base save, and then updates the theoretical components and the
 * electronics. With the 'Todas' section chosen, each action applies to every section of the
 * selected product.
 */
namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao
{
    // ---------------------------------------- Usings ----------------------------------------

    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using Solribex;
    using Solribex.Framework.Aplicacao.Messaging;
    using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
    using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
    using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposAplicacao;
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

    // ---------------------------------------- Classes ----------------------------------------

    public partial class ModeloApresentacaoConfiguracaoMotorPosicionalAvancado : ModeloApresentacaoControladorFertilIdentidade
    {
        // ---------------------------------------- PUBLICAS ----------------------------------------

        // -------- CONSTRUTORES --------

        public ModeloApresentacaoConfiguracaoMotorPosicionalAvancado(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizatonContext, NavigationController navigationController)
            : base(bus, messageDialog, synchronizatonContext, navigationController)
        {
            // Kept in fields as well as passed to the base; the methods below use both these
            // fields and the Bus and MessageDialog properties.
            this.bus = bus;
            this.messageDialog = messageDialog;

            // Each command runs its async Funcao method, and all four are built with the same
            // SynchronizedCommand settings.
            this.ComandoSalvar = new SynchronizedCommand(this.FuncaoSalvar, SynchronizationBehavior.Ignore, true);
            this.ComandoTestar = new SynchronizedCommand(this.FuncaoTestar, SynchronizationBehavior.Ignore, true);
            this.ComandoRestaurar = new SynchronizedCommand(this.FuncaoRestaurar, SynchronizationBehavior.Ignore, true);
            this.ComandoObter = new SynchronizedCommand(this.FuncaoObter, SynchronizationBehavior.Ignore, true);

            // Filled once by IniciarPropriedades. The position of a name in these lists is how
            // ObterIndicesProdutoSecaoSelecionados maps the selected strings back to grid indices.
            this.NomesSecao = new ObservableCollection<String>();
            this.NomesProdutos = new ObservableCollection<String>();
            // Stays empty until IniciarPropriedades sizes it as [products][sections], so no grid
            // lookup is valid before the run starts.
            this.configuracaoProdutoMotor = Array.Empty<ConfiguracaoControladorMotorPosicional[]>();
        }

        // -------- PROPRIEDADES --------

        public ObservableCollection<string> NomesSecao { get; }
        public ObservableCollection<string> NomesProdutos { get; }

        /// <summary>
        /// The command setters raise PropertyChanged only when the stored instance changes.
        /// </summary>
        public ICommand ComandoSalvar
        {
            get { return this.comandoSalvar; }
            set
            {
                if (Equals(this.comandoSalvar, value)) return;

                this.comandoSalvar = value;
                this.OnPropertyChanged(nameof(this.ComandoSalvar));
            }
        }

        public ICommand ComandoTestar
        {
            get { return this.comandoTestar; }
            set
            {
                if (Equals(this.comandoTestar, value)) return;

                this.comandoTestar = value;
                this.OnPropertyChanged(nameof(this.ComandoTestar));
            }
        }
        public ICommand ComandoObter
        {
            get { return this.comandoObter; }
            set
            {
                if (Equals(this.comandoObter, value)) return;

                this.comandoObter = value;
                this.OnPropertyChanged(nameof(this.ComandoObter));
            }
        }

        public ICommand ComandoRestaurar
        {
            get { return this.comandoRestaurar; }
            set
            {
                if (Equals(this.comandoRestaurar, value)) return;

                this.comandoRestaurar = value;
                this.OnPropertyChanged(nameof(this.ComandoRestaurar));
            }
        }

        public ICommand ShowPopupSalvar
        {
            get { return this.showPopupSalvar; }
            set
            {
                if (Equals(this.showPopupSalvar, value)) return;

                this.showPopupSalvar = value;
                this.OnPropertyChanged(nameof(this.ShowPopupSalvar));
            }
        }

        /// <summary>
        /// True while ConfiguracaoAtual holds values not yet saved. The edit handler, a successful
        /// Obter and Restaurar set it; loading a cell on selection and a successful Salvar clear
        /// it. TaskComandoVoltar asks for confirmation while it is true.
        /// </summary>
        public Boolean SalvarHabilitado
        {
            get { return this.salvarHabilitado; }
            set
            {
                if (this.salvarHabilitado == value) return;

                this.salvarHabilitado = value;
                this.OnPropertyChanged(nameof(this.SalvarHabilitado));
            }
        }
        public String ProdutoSelecionado
        {
            get { return this.produtoSelecionado; }
            set
            {
                // Ordinal comparison means reselecting the same name does nothing, so
                // ConfiguracaoAtual is not reloaded and pending edits survive.
                if (String.Equals(this.produtoSelecionado, value, StringComparison.Ordinal)) return;

                this.produtoSelecionado = value;
                // The configuration is swapped before PropertyChanged fires, so listeners reacting
                // to the new selection already see its ConfiguracaoAtual.
                this.OnProdutoSelecionadoChanged();
                this.OnPropertyChanged(nameof(this.ProdutoSelecionado));
            }
        }
        public String SecaoSelecionada
        {
            get { return this.secaoSelecionada; }
            set
            {
                if (String.Equals(this.secaoSelecionada, value, StringComparison.Ordinal)) return;

                this.secaoSelecionada = value;
                // IsTodasSecoes depends only on this value, so its change is announced here too.
                this.OnPropertyChanged(nameof(this.IsTodasSecoes));
                this.OnSecaoSelecionadaChanged();
                this.OnPropertyChanged(nameof(this.SecaoSelecionada));
            }
        }

        /// <summary>
        /// This is the clone under edit. It is set only by AlterarConfiguracaoSelecionada and
        /// FuncaoRestaurar, and both move the edit handler along with it.
        /// </summary>
        public ConfiguracaoControladorMotorPosicional ConfiguracaoAtual
        {
            get => this.configuracaoAtual;
            private set
            {
                if (Equals(this.configuracaoAtual, value)) return;

                this.configuracaoAtual = value;
                this.OnPropertyChanged(nameof(this.ConfiguracaoAtual));
            }
        }

        // ---------------------------------------- INTERNAS ----------------------------------------
        // ---------------------------------------- PROTEGIDAS ----------------------------------------

        // -------- PROPRIEDADES --------

        protected Boolean IsTodasSecoes => this.SecaoSelecionada == StringsFertil.Todas;

        // -------- PROTEGIDAS --------

        protected override async Task OnRunStarting(IdentidadeTipoControladorFertil input)
        {
            await base.OnRunStarting(input);

            // Without a session the base has already warned and gone back.
            if (this.ModeloControlador is null) return;

            // As written, IniciarPropriedades returns true unless it throws.
            if (!await this.IniciarPropriedades(input))
                return;

            // This line is reached only after the lists, grid and selections are in place, so the
            // screen starts with nothing to save.
            this.SalvarHabilitado = false;
        }

        // -------- PROTEGIDAS Sobreescritas --------

        protected override Task OnRunFinishing()
        {
            // Detaches the edit handler so the last clone no longer posts work to this model after
            // the run ends.
            if (this.ConfiguracaoAtual is not null)
                this.ConfiguracaoAtual.PropertyChanged -= this.OnConfiguracaoPropiedadeAlterada;

            return base.OnRunFinishing();
        }

        protected override async Task TaskComandoVoltar()
        {
            // Only unsaved edits prompt here. A Negative answer keeps the user on the screen; any
            // other result goes back.
            if (this.SalvarHabilitado)
            {
                var resultado = await this.MessageDialog.ShowQuestionAsync(
                    StringsFertil.AlteracoesNaoSalvarConteudo,
                    StringsFertil.AlteracoesNaoSalvasTitulo,
                    MessageDialogResult.Affirmative);

                if (resultado == MessageDialogResult.Negative)
                    return;
            }

            await base.TaskComandoVoltar();
        }

        // ---------------------------------------- PRIVADAS ----------------------------------------

        // -------- METODOS --------

        private async Task<bool> IniciarPropriedades(IdentidadeTipoControladorFertil identidadeTipoControladorFertil)
        {
            // Fails fast without a controlled device, since the section count comes from it.
            Requires.NotNull(this.ModeloControlador?.DispositivoControlando, "ModeloControlador?.DispositivoControlando");

            // The product count follows the controller type; for example, Produto2Posicional gives
            // 2. An unlisted type gives 0, and reading NomesProdutos[0] below then throws, so a
            // listed type is a precondition.
            var qtdProdutos = identidadeTipoControladorFertil switch
            {
                IdentidadeTipoControladorFertil.Produto1Posicional or
                IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia => 1,
                IdentidadeTipoControladorFertil.Produto2Posicional => 2,
                IdentidadeTipoControladorFertil.Produto3Posicional => 3,
                _ => 0
            };
            var qtdSecoes = this.ModeloControlador.DispositivoControlando.Secoes.Count;

            // The grid is laid out [product][section]; 2 products and 3 sections give 6 cells.
            // Cells are loaded one after another, each awaiting its own bus query.
            this.configuracaoProdutoMotor = new ConfiguracaoControladorMotorPosicional[qtdProdutos][];

            for (int indexProduto = 0; indexProduto < qtdProdutos; indexProduto++)
            {
                this.NomesProdutos.Add(this.ObterOuGerarNomeProduto(indexProduto));
                this.configuracaoProdutoMotor[indexProduto] = new ConfiguracaoControladorMotorPosicional[qtdSecoes];

                for (int indexSecao = 0; indexSecao < qtdSecoes; indexSecao++)
                    this.configuracaoProdutoMotor[indexProduto][indexSecao] = await this.ObterConfiguracaoSecaoProduto(indexProduto, indexSecao);
            }

            // The 'Todas' entry exists only with more than one section and is always first. That
            // is why later code subtracts one from section positions and loops to NomesSecao.Count
            // - 1. With 3 sections the list is Todas followed by three section names.
            if (qtdSecoes > 1)
            {
                this.NomesSecao.Add(StringsFertil.Todas);
            }
            for (var indexSecao = 0; indexSecao < qtdSecoes; indexSecao++)
                this.NomesSecao.Add(this.GerarNomeSecao(indexSecao));

            // The product is set first, while SecaoSelecionada is still empty, so its reload finds
            // a section index of -1 or -2 and returns early. The real load happens when
            // SecaoSelecionada takes the first entry, which is 'Todas' when there are several
            // sections.
            this.ProdutoSelecionado = this.NomesProdutos[0];
            this.SecaoSelecionada = this.NomesSecao[0];

            return true;
        }

        /// <summary>
        /// Uses the configured product name when there is one, else a default label. Only indices 0
        /// to 2 are supported, matching the at most three products of IniciarPropriedades.
        /// </summary>
        private String ObterOuGerarNomeProduto(int indexProduto) => indexProduto switch
        {
            0 => this.ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.Produto1,
            1 => this.ModeloControlador.Parametros.NomeProdutoP2 ?? StringsFertil.Produto2,
            2 => this.ModeloControlador.Parametros.NomeProdutoP3 ?? StringsFertil.Produto3,
            _ => throw new NotSupportedException()
        };

        /// <summary>
        /// Numbering is one-based: index 0 gives the Secao label, two spaces, then 1.
        /// </summary>
        private String GerarNomeSecao(int indexSecao) => $"{StringsFertil.Secao}  {indexSecao + 1}";

        private async Task<ConfiguracaoControladorMotorPosicional> ObterConfiguracaoSecaoProduto(int indexProduto, int indexSecao)
        {
            Requires.NotNull(this.ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo, "ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo");

            // A section without a theoretical component for this product gets defaults without any
            // query.
            var componenteTeorico = this.ObterComponenteTeorico(indexProduto, indexSecao);

            if (componenteTeorico == null)
                return this.GerarConfiguracaoPadrao();

            var consultaControladorMotor = await this.bus.Send(
                new ObterControladorMotorPosicionalTeorico(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, componenteTeorico.Identidade)
            );

            // The stored configuration is used only when the query succeeds, the value is not null
            // and EstaZerada does not flag it. Every other outcome yields a fresh default, so
            // every grid cell ends up non-null.
            if (consultaControladorMotor.TryGetValue(out var controladorMotor, out _))
                return controladorMotor.Configuracao is not null
                    && !this.EstaZerada(controladorMotor.Configuracao)
                    ? controladorMotor.Configuracao
                    : this.GerarConfiguracaoPadrao();
            else
                return this.GerarConfiguracaoPadrao();
        }

        private void AlterarConfiguracaoSelecionada()
        {
            // Negative indices mean the selection is not yet in the lists, as during
            // IniciarPropriedades, so nothing is loaded.
            var (indexProduto, indexSecao) = this.ObterIndicesProdutoSecaoSelecionados();
            if (indexProduto < 0 || indexSecao < 0)
                return;

            // Both branches load the same way. With 'Todas', the first section's cell serves as
            // the shared starting point for all sections.
            if (!this.SecaoSelecionada.Equals(StringsFertil.Todas, StringComparison.OrdinalIgnoreCase))
            {
                // The handler leaves the old clone before it is replaced, so edits to a discarded
                // clone cannot flag the new selection as changed.
                if (this.ConfiguracaoAtual is not null)
                    this.ConfiguracaoAtual.PropertyChanged -= this.OnConfiguracaoPropiedadeAlterada;

                // A clone is edited, so the grid cell keeps its last loaded or saved value until
                // Salvar or Obter replaces it. Switching selection therefore drops unsaved edits.
                this.ConfiguracaoAtual = this.configuracaoProdutoMotor[indexProduto][indexSecao].Clone();
                this.ConfiguracaoAtual.PropertyChanged += this.OnConfiguracaoPropiedadeAlterada;
                this.SalvarHabilitado = false;
            }
            else
            {
                if (this.ConfiguracaoAtual is not null)
                    this.ConfiguracaoAtual.PropertyChanged -= this.OnConfiguracaoPropiedadeAlterada;

                this.ConfiguracaoAtual = this.configuracaoProdutoMotor[indexProduto][0].Clone();
                this.ConfiguracaoAtual.PropertyChanged += this.OnConfiguracaoPropiedadeAlterada;
                this.SalvarHabilitado = false;
            }
        }

        /// <summary>
        /// Products 0, 1 and 2 read ComponenteTeorico0, ComponenteTeorico2 and ComponenteTeorico4
        /// of the section. Other indices yield null, which callers treat as no component.
        /// </summary>
        private ComponenteTeorico? ObterComponenteTeorico(int indexProduto, int indexSecao)
        {
            Requires.NotNull(this.ModeloControlador?.DispositivoControlando, "ModeloControlador?.DispositivoControlando");

            return indexProduto switch
            {
                0 => this.ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico0,
                1 => this.ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico2,
                2 => this.ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico4,
                _ => null
            };
        }

        private async Task FuncaoObter()
        {
            var resultado = await this.MessageDialog.ShowQuestionAsync(
                StringsFertil.ObterConfiguracoesConteudo,
                StringsFertil.ObterConfiguracoesTitulo,
                MessageDialogResult.Affirmative);

            // Only an explicit Negative cancels; any other result carries on.
            if (resultado == MessageDialogResult.Negative)
                return;

            var obtidoComSucesso = false;

            if (this.IsTodasSecoes)
            {
                int indexProduto = this.NomesProdutos.IndexOf(this.ProdutoSelecionado);

                // In 'Todas' mode, NomesSecao.Count - 1 is the section count, so 4 entries cover
                // sections 0 to 2. The loop stops at the first failure, and cells already read
                // stay overwritten in the grid.
                for (int indexSecao = 0; indexSecao < this.NomesSecao.Count - 1; indexSecao++)
                {
                    obtidoComSucesso = await this.ObterDadosDaEletronica(indexProduto, indexSecao);

                    if (!obtidoComSucesso)
                    {
                        break;
                    }
                }
            }
            else
            {
                var (indexProduto, indexSecao) = this.ObterIndicesProdutoSecaoSelecionados();
                obtidoComSucesso = await this.ObterDadosDaEletronica(indexProduto, indexSecao);
            }

            // A failure has already been reported inside ObterDadosDaEletronica, so nothing more
            // is shown.
            if (!obtidoComSucesso)
                return;

            await this.MessageDialog.ShowAsync(
                StringsFertil.ConfiguracoesObtidasConteudo,
                StringsFertil.ConfiguracoesObtidasTitulo,
                EventLevel.Warning,
                MessageDialogResult.Affirmative);

            // Reloading from the updated grid resets SalvarHabilitado, so setting it true
            // afterwards marks the read values as not yet saved. Swapping these two lines would
            // leave saving disabled.
            this.AlterarConfiguracaoSelecionada();
            this.SalvarHabilitado = true;
        }

        private async Task<bool> ObterDadosDaEletronica(int indexProduto, int indexSecao)
        {
            Requires.NotNull(this.ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo, "ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo");

            var componenteTeorico = this.ObterComponenteTeorico(indexProduto, indexSecao);

            // A section with no component for this product is not queried and fails like a failed
            // query.
            var resultado = componenteTeorico == null ? null : await this.bus.Send(
                new ObterControladorMotorPosicional(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, componenteTeorico.IdentidadeComponente, true, true)
            );

            // A null result (no component) and a failed query get the same warning, which names
            // the one-based section and the product.
            if (resultado == null || !resultado.TryGetValue(out var controlador, out _))
            {
                await this.MessageDialog.ShowAsync(
                    String.Format(CultureInfo.CurrentCulture, StringsFertil.FalhaObterConteudo, $" {StringsFertil.Secao} {indexSecao + 1} | {this.NomesProdutos.ElementAt(indexProduto)}"),
                    StringsFertil.FalhaObterTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);

                return false;
            }

            // The fetched object goes into the grid as it is, and AlterarConfiguracaoSelecionada
            // later clones it for editing. The null-forgiving operator assumes a successful reply
            // carries a configuration.
            this.configuracaoProdutoMotor[indexProduto][indexSecao] = controlador.Configuracao!;
            return true;
        }

        private async Task FuncaoTestar()
        {
            // Validation runs before the confirmation, so invalid values never reach the question.
            var valido = await this.Validar();
            if (!valido)
                return;

            var resultado = await this.MessageDialog.ShowQuestionAsync(
                StringsFertil.EnviarConfiguracoesConteudo,
                StringsFertil.EnviarConfiguracoesTitulo,
                MessageDialogResult.Affirmative);

            if (resultado == MessageDialogResult.Negative)
                return;

            var enviadoComSucesso = false;

            // Each section receives the same ConfiguracaoAtual. The loop stops at the first failed
            // send, whose own warning has then been shown.
            if (this.IsTodasSecoes)
            {
                int indexProduto = this.NomesProdutos.IndexOf(this.ProdutoSelecionado);

                for (int indexSecao = 0; indexSecao < this.NomesSecao.Count - 1; indexSecao++)
                {
                    enviadoComSucesso = await this.ConfigurarComponenteRealEletronica(indexProduto, indexSecao);

                    if (!enviadoComSucesso)
                    {
                        break;
                    }
                }
            }
            else
            {
                var (indexProduto, indexSecao) = this.ObterIndicesProdutoSecaoSelecionados();
                enviadoComSucesso = await this.ConfigurarComponenteRealEletronica(indexProduto, indexSecao);
            }

            // Testar only sends to the electronics. The grid, the theoretical components and
            // SalvarHabilitado are left unchanged, so a test does not count as a save.
            if (enviadoComSucesso)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ConfiguracaoEnviadaConteudo,
                    StringsFertil.ConfiguracaoEnviadaTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
            }
        }

        /// <summary>
        /// Sends ConfiguracaoAtual, not the grid cell, to the real component of the given section.
        /// With salvando true, warnings are not shown and the result is always true, so Salvar's
        /// outcome does not depend on the electronics.
        /// </summary>
        private async Task<bool> ConfigurarComponenteRealEletronica(int indexProduto, int indexSecao, bool salvando = false)
        {
            Requires.NotNull(this.ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo, "ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo");

            var componenteTeorico = this.ObterComponenteTeorico(indexProduto, indexSecao);

            // A section with no component for this product is not sent and counts as a failed
            // send.
            var aviso = componenteTeorico == null ? AvisosControladorMotorPosicional.Generico : await this.Bus.Send(
                new ConfigurarControladorMotorPosicional(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, componenteTeorico.IdentidadeComponente, this.ConfiguracaoAtual)
            );

            // Nenhum is the only success value. With no component, Generico is reported like any
            // other failure.
            if (aviso != AvisosControladorMotorPosicional.Nenhum && !salvando)
            {
                await this.messageDialog.ShowAsync(
                    String.Format(CultureInfo.CurrentCulture, StringsFertil.FalhaEnvioConteudo, aviso),
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }

            return true;
        }

        private async Task FuncaoSalvar()
        {
            // Checked first because Validar reads ConfiguracaoAtual without a null check.
            if (this.ConfiguracaoAtual == null)
            {
                await this.messageDialog.ShowAsync(
                    "Falha interna ao salvar: configuração atual inexistente",
                    null,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return;
            }

            var valido = await this.Validar();
            if (!valido)
                return;

            // sucesso starts true and each step joins with &&, so after the first failure the
            // calls on the right of later && are skipped.
            var sucesso = true;

            if (this.IsTodasSecoes)
            {
                int indexProduto = this.NomesProdutos.IndexOf(this.ProdutoSelecionado);

                // All sections' RPM limits are written before the single base save, so one
                // TaskComandoSalvar covers every section.
                for (int indexSecao = 0; indexSecao < this.NomesSecao.Count - 1; indexSecao++)
                    this.ModificarParametrosPorIndexSecao(indexProduto, indexSecao);

                sucesso = sucesso && await this.TaskComandoSalvar();

                // For each section, the theoretical component is updated only while all earlier
                // steps succeeded. The electronics send still runs for every section, and its
                // result is ignored.
                for (int indexSecao = 0; indexSecao < this.NomesSecao.Count - 1; indexSecao++)
                {
                    sucesso = sucesso && await this.ConfigurarComponenteTeorico(indexProduto, indexSecao);
                    await this.ConfigurarComponenteRealEletronica(indexProduto, indexSecao, salvando: true);
                }
            }
            else
            {
                var (indexProduto, indexSecao) = this.ObterIndicesProdutoSecaoSelecionados();
                this.ModificarParametrosPorIndexSecao(indexProduto, indexSecao);

                sucesso = sucesso && await this.TaskComandoSalvar();
                sucesso = sucesso && await this.ConfigurarComponenteTeorico(indexProduto, indexSecao);
                await this.ConfigurarComponenteRealEletronica(indexProduto, indexSecao, salvando: true);
            }

            // On failure SalvarHabilitado stays true, so the user can retry and TaskComandoVoltar
            // still asks before leaving.
            if (sucesso)
            {
                this.SalvarHabilitado = false;

                await this.messageDialog.ShowAsync(
                    StringsFertil.ConfiguracoesMotorSalvasConteudo,
                    StringsFertil.ConfiguracoesSalvas,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
            }
            else
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroSalvarConfiguracoesMotorConteudo,
                    StringsFertil.ErroSalvandoConfiguracoes,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                this.SalvarHabilitado = true;
            }
        }

        private async Task<bool> ConfigurarComponenteTeorico(int indexProduto, int indexSecao)
        {
            Requires.NotNull(this.ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo, "ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo");

            var componenteTeorico = this.ObterComponenteTeorico(indexProduto, indexSecao);

            // Needs a component with an identity and a configuration under edit. Otherwise it
            // returns false, which fails the whole save.
            if (componenteTeorico?.Identidade != null && this.ConfiguracaoAtual != null)
            {
                // The array slot takes a clone of ConfiguracaoAtual, so later unsaved edits do not
                // reach it.
                this.configuracaoProdutoMotor[indexProduto][indexSecao] = this.ConfiguracaoAtual.Clone();

                // The grid cell was updated before this reply, so it holds the new value even when
                // the reply is a failure.
                var aviso = await this.bus.Send(
                    new ConfigurarControladorMotorPosicionalTeorico(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, componenteTeorico.Identidade, this.ConfiguracaoAtual)
                );
                // EletronicaDesconectada is accepted like Nenhum; every other warning fails the
                // save.
                return aviso switch
                {
                    AvisosControladorMotorPosicionalTeorico.Nenhum or
                    AvisosControladorMotorPosicionalTeorico.EletronicaDesconectada => true,
                    _ => false,
                };
            }

            return false;
        }

        private (int produto, int secao) ObterIndicesProdutoSecaoSelecionados()
        {
            // In 'Todas' mode the section index is 0, matching the cell that
            // AlterarConfiguracaoSelecionada loads.
            var indexProduto = this.NomesProdutos.IndexOf(this.ProdutoSelecionado);
            if (this.IsTodasSecoes)
                return (indexProduto, 0);

            // The 'Todas' entry shifts positions by one. In [Todas, Secao 1, Secao 2], 'Secao 2'
            // at position 2 yields section 1; with one section and no 'Todas', position 0 yields
            // 0. A name not in the list yields -1, or -2 when 'Todas' is present.
            var indexSecao = this.NomesSecao.Any(s => s == StringsFertil.Todas) ? this.NomesSecao.IndexOf(this.SecaoSelecionada) - 1 : this.NomesSecao.IndexOf(this.SecaoSelecionada);

            return (indexProduto, indexSecao);
        }

        /// <summary>
        /// Checks ConfiguracaoAtual rule by rule and stops at the first broken one, showing its
        /// message under the send-failure title. The order only decides which message appears. The
        /// defaults from GerarConfiguracaoPadrao pass every rule.
        /// </summary>
        private async Task<Boolean> Validar()
        {
            var config = this.ConfiguracaoAtual;
            if (config.RpmSetPointMin >= config.RpmSetPointMax)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroRpmSetPointMinMaiorOuIgualMax,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            // Together with the previous rule this requires 0 <= min < max, as in min 20 and max
            // 10000.
            if (config.RpmSetPointMin < 0 || config.RpmSetPointMax <= 0)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroRpmSetPointNegativo,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            if (config.RpmSetPointMeanSamples <= 0)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroRpmSetPointMeanSamplesInvalido,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            if (config.PulsosPorVolta <= 0)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroPulsosPorVoltaInvalido,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            // Duty values are bounded to 0..100 and then ordered, so DutyInit must lie within
            // min..max inclusive; with 0 and 100, an init of 7 passes.
            if (config.DutyMin < 0 || config.DutyMin > 100)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroDutyMinForaDoIntervalo,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            if (config.DutyMax < 0 || config.DutyMax > 100)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroDutyMaxForaDoIntervalo,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            if (config.DutyMin >= config.DutyMax)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroDutyMinMaiorOuIgualMax,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            if (config.DutyInit < config.DutyMin || config.DutyInit > config.DutyMax)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroDutyInitForaDoIntervalo,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            if (config.DeltaDutyMax <= 0)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroDeltaDutyMaxInvalido,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            if (config.Proporcional < 0)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroProporcionalNegativo,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            if (config.IntegralR < 0 || config.IntegralF < 0)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroIntegralNegativo,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            if (config.DerivativaR < 0 || config.DerivativaF < 0)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroDerivativaNegativo,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            // Cut-off frequencies are checked only for enabled filters.
            if (config.EnableLpf1 && config.CutOffFreq1 <= 0)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroCutOffFreq1Invalido,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            if (config.EnableLpf2 && config.CutOffFreq2 <= 0)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroCutOffFreq2Invalido,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            if (config.SfsSamples <= 0)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroSfsSamplesInvalido,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            if (config.SfsRpmThreshold < 0)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroSfsRpmThresholdNegativo,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            // AddaSamples must be positive even when AddaEnable is false, while AddaDelta is
            // checked only when enabled.
            if (config.AddaSamples <= 0)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroAddaSamplesInvalido,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }
            if (config.AddaEnable && config.AddaDelta < 0)
            {
                await this.messageDialog.ShowAsync(
                    StringsFertil.ErroAddaDeltaInvalido,
                    StringsFertil.FalhaEnvioTitulo,
                    EventLevel.Warning,
                    MessageDialogResult.Affirmative);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Truncates toward zero instead of rounding. 1.2389 with 2 places gives 123.89, truncated
        /// to 123, so 1.23; -1.239 gives -1.23.
        /// </summary>
        private Single LimitarCasasDecimais(Single propriedade, Int32 casasDecimais)
        {
            var multiplicador = (Int32)Math.Pow(10, casasDecimais);
            return Single.Truncate(propriedade * multiplicador) / multiplicador;
        }

        // -------- EVENTOS --------

        private void OnConfiguracaoPropiedadeAlterada(object? sender, PropertyChangedEventArgs e)
        {
            // Posted to the synchronization context, so the work runs after the current property
            // change finishes instead of inside it. Any change enables saving, then the listed
            // fields are cut to two decimals. The posted work reads ConfiguracaoAtual when it
            // runs, not the sender.
            base.SynchronizationContext.Post(_ =>
            {
                this.SalvarHabilitado = true;
                this.ConfiguracaoAtual.RpmSetPointMax = LimitarCasasDecimais(ConfiguracaoAtual.RpmSetPointMax, 2);
                this.ConfiguracaoAtual.RpmSetPointMin = LimitarCasasDecimais(ConfiguracaoAtual.RpmSetPointMin, 2);
                this.ConfiguracaoAtual.CutOffFreq1 = LimitarCasasDecimais(ConfiguracaoAtual.CutOffFreq1, 2);
                this.ConfiguracaoAtual.CutOffFreq2 = LimitarCasasDecimais(ConfiguracaoAtual.CutOffFreq2, 2);
                this.ConfiguracaoAtual.Proporcional = LimitarCasasDecimais(ConfiguracaoAtual.Proporcional, 2);
                this.ConfiguracaoAtual.IntegralR = LimitarCasasDecimais(ConfiguracaoAtual.IntegralR, 2);
                this.ConfiguracaoAtual.IntegralF = LimitarCasasDecimais(ConfiguracaoAtual.IntegralF, 2);
                this.ConfiguracaoAtual.DerivativaR = LimitarCasasDecimais(ConfiguracaoAtual.DerivativaR, 2);
                this.ConfiguracaoAtual.DerivativaF = LimitarCasasDecimais(ConfiguracaoAtual.DerivativaF, 2);
                this.ConfiguracaoAtual.AddaDelta = LimitarCasasDecimais(ConfiguracaoAtual.AddaDelta, 2);
                this.ConfiguracaoAtual.DutyMax = LimitarCasasDecimais(ConfiguracaoAtual.DutyMax, 2);
                this.ConfiguracaoAtual.DutyMin = LimitarCasasDecimais(ConfiguracaoAtual.DutyMin, 2);
                this.ConfiguracaoAtual.DutyInit = LimitarCasasDecimais(ConfiguracaoAtual.DutyInit, 2);
                this.ConfiguracaoAtual.DeltaDutyMax = LimitarCasasDecimais(ConfiguracaoAtual.DeltaDutyMax, 2);
                this.ConfiguracaoAtual.SfsRpmThreshold = LimitarCasasDecimais(ConfiguracaoAtual.SfsRpmThreshold, 2);
                this.ConfiguracaoAtual.PulsosPorVolta = LimitarCasasDecimais(ConfiguracaoAtual.PulsosPorVolta, 2);
            }, null);
        }

        private async Task FuncaoRestaurar()
        {
            var result = await this.MessageDialog.ShowQuestionAsync(
                    StringsFertil.RestaurarConfirmar,
                    StringsFertil.Restaurar,
                    MessageDialogResult.Affirmative
                );

            // Only an Affirmative answer restores the defaults; the edit handler moves to the new
            // configuration.
            if (result == MessageDialogResult.Affirmative)
            {
                this.ConfiguracaoAtual.PropertyChanged -= this.OnConfiguracaoPropiedadeAlterada;
                // Yields a fresh default instance. The grid is untouched until Salvar, so changing
                // the selection before saving brings back the stored cell.
                this.ConfiguracaoAtual = this.GerarConfiguracaoPadrao();
                this.ConfiguracaoAtual.PropertyChanged += this.OnConfiguracaoPropiedadeAlterada;
                this.SalvarHabilitado = true;
            }
        }

        /// <summary>
        /// Both selection changes reload ConfiguracaoAtual the same way.
        /// </summary>
        private void OnProdutoSelecionadoChanged() => this.AlterarConfiguracaoSelecionada();
        private void OnSecaoSelecionadaChanged() => this.AlterarConfiguracaoSelecionada();

        /// <summary>
        /// Builds a new instance on every call, so defaults are never shared between grid cells or
        /// with ConfiguracaoAtual.
        /// </summary>
        private ConfiguracaoControladorMotorPosicional GerarConfiguracaoPadrao() => new()
        {
            RpmSetPointMax = 10000,
            RpmSetPointMin = 20,
            RpmSetPointMeanSamples = 1,
            DutyMax = 100,
            DutyMin = 0,
            DutyInit = 7,
            DeltaDutyMax = 100,
            Proporcional = 0.35f,
            IntegralR = 1.2f,
            IntegralF = 0.3f,
            DerivativaR = 0,
            DerivativaF = 0,
            EnableLpf1 = true,
            EnableLpf2 = true,
            CutOffFreq1 = 0.5f,
            CutOffFreq2 = 0.2f,
            SfsSamples = 50,
            SfsRpmThreshold = 5,
            AddaEnable = false,
            AddaSamples = 50,
            AddaDelta = 1,
            PulsosPorVolta = 8
        };

        /// <summary>
        /// Copies the RPM limits of ConfiguracaoAtual into the section's editable parameters, in
        /// the P1, P2 or P3 fields chosen by product; product indices above 2 throw. FuncaoSalvar
        /// calls this before TaskComandoSalvar.
        /// </summary>
        private void ModificarParametrosPorIndexSecao(int indexProduto, int indexSecao)
        {
            Requires.NotNull(this.ModeloControlador?.ParametrosSecaoEditavel[indexSecao], "ModeloControlador?.ParametrosSecaoEditavel[indexSecao]");
            Requires.NotNull(this.ConfiguracaoAtual, nameof(this.ConfiguracaoAtual));

            ParametroTipoAplicacaoFertil tipoAplicacao = this.ModeloControlador.ParametrosSecaoEditavel[indexSecao];
            float rpmMax = this.ConfiguracaoAtual.RpmSetPointMax;
            float rpmMin = this.ConfiguracaoAtual.RpmSetPointMin;
            switch (indexProduto)
            {
                case 0:
                    tipoAplicacao.RpmMaximoP1 = rpmMax;
                    tipoAplicacao.RpmMinimoP1 = rpmMin;
                    break;
                case 1:
                    tipoAplicacao.RpmMaximoP2 = rpmMax;
                    tipoAplicacao.RpmMinimoP2 = rpmMin;
                    break;
                case 2:
                    tipoAplicacao.RpmMaximoP3 = rpmMax;
                    tipoAplicacao.RpmMinimoP3 = rpmMin;
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        // -------- CAMPOS --------

        private Bus bus;
        private MessageDialog messageDialog;

        private ICommand? comandoSalvar;
        private ICommand? comandoTestar;
        private ICommand? comandoObter;
        private ICommand? comandoRestaurar;
        private ICommand? showPopupSalvar;
        /// <summary>
        /// Both selections start empty, so the first real name always counts as a change and
        /// triggers a reload.
        /// </summary>
        private String secaoSelecionada = String.Empty;
        private String produtoSelecionado = String.Empty;
        private Boolean salvarHabilitado = false;
        private ConfiguracaoControladorMotorPosicional? configuracaoAtual;
        /// <summary>
        /// Indexed [product][section], it holds what was loaded, read from the electronics or
        /// saved, while ConfiguracaoAtual is the clone being edited.
        /// </summary>
        private ConfiguracaoControladorMotorPosicional[][] configuracaoProdutoMotor;
    }
}
