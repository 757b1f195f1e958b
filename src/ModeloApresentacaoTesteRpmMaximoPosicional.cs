/*
 * Runs the maximum-RPM test on positional motor controllers by driving each section's motor over
 * the Bus and keeping a per-section copy of the motor configuration.
 * CarregarConfiguracoesSecoesEspecifico reads each section's configuration from its theoretical
 * controller into configuracoesMotores. ConfigurarSecaoEspecifico, SalvarControladorEspecifico and
 * RestaurarDadosControladorEspecifico only act on sections found in that list, so it has to be
 * loaded before them. During the test, RPM commands go to the motor and status events feed the
 * measured RPM back into the section. Saving writes the measured peak to the theoretical
 * controller first and then to the motor, while restoring sends back the set point that was
 * loaded.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Presentation.View;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao
{
    /// <summary>
    /// RPM máximo para controlador posicional com motor posicional.
    /// </summary>
    public partial class ModeloApresentacaoTesteRpmMaximoPosicional : ModeloApresentacaoTesteRpmMaximoBase
    {
        protected partial class DadosConfiguracaoMotorPorSecao
        {
            /// <summary>
            /// Default options, so the serialized bytes depend only on the serializer's standard
            /// handling of the configuration's public members.
            /// </summary>
            private static readonly JsonSerializerOptions JsonOptions = new();
            /// <summary>
            /// Serialized form of a default-constructed configuration, used by
            /// PossuiConfiguracaoDefault as the reference to compare against.
            /// </summary>
            private static readonly byte[] DefaultBytes = JsonSerializer.SerializeToUtf8Bytes(new ConfiguracaoControladorMotorPosicional(), JsonOptions);
            /// <summary>
            /// Used when a section has no configuration. ConfiguracaoMotorPosicional stays null, so
            /// RpmSetPointMaxFoiAlterado is always false and ConfigurarSecaoEspecifico reports
            /// success without sending anything.
            /// </summary>
            public DadosConfiguracaoMotorPorSecao(DadosRpmMaximoSecao dadosRpmMaximoSecao)
            {
                this.DadosRpmMaximoSecao = dadosRpmMaximoSecao;
                this.RpmSetPointMaxAnterior = 0.0f;
            }
            public DadosConfiguracaoMotorPorSecao(DadosRpmMaximoSecao dadosRpmMaximoSecao, ConfiguracaoControladorMotorPosicional configuracao)
            {
                this.DadosRpmMaximoSecao = dadosRpmMaximoSecao;
                // A configuration whose serialized form equals the default one is treated as
                // absent, so the section is never configured, saved or restored.
                this.ConfiguracaoMotorPosicional = configuracao is not null && !PossuiConfiguracaoDefault(configuracao) ? configuracao : null;
                // The loaded set point is recorded even when the configuration was discarded as
                // default. A null configuration records 0.
                this.RpmSetPointMaxAnterior = configuracao?.RpmSetPointMax ?? 0.0f;
            }
            public ConfiguracaoControladorMotorPosicional? ConfiguracaoMotorPosicional { get; }
            public DadosRpmMaximoSecao DadosRpmMaximoSecao { get; }
            /// <summary>
            /// Holds the set point as it was loaded. RestaurarDadosControladorEspecifico sends this
            /// value back to the motor.
            /// </summary>
            public float RpmSetPointMaxAnterior { get; set; }
            /// <summary>
            /// The motor's set point differs from the one loaded (raised for the test, or set to the measured peak).
            /// </summary>
            public bool RpmSetPointMaxFoiAlterado =>
                ConfiguracaoMotorPosicional is not null && ConfiguracaoMotorPosicional.RpmSetPointMax != RpmSetPointMaxAnterior;
            /// <summary>
            /// Compares the configurations byte by byte as UTF-8 JSON, so two instances count as
            /// equal when every serialized member matches, whether or not they are the same object.
            /// </summary>
            private static bool PossuiConfiguracaoDefault(ConfiguracaoControladorMotorPosicional config)
            {
                var json = JsonSerializer.SerializeToUtf8Bytes(config, JsonOptions);
                return json.AsSpan().SequenceEqual(DefaultBytes);
            }
        }
        public ModeloApresentacaoTesteRpmMaximoPosicional(
        Bus bus,
        MessageDialog messageDialog,
        SynchronizationContext synchronizatonContext,
        NavigationController navigationController) : base(bus, messageDialog, synchronizatonContext, navigationController)
        {
        }
        /// <summary>
        /// Only the four positional controller types are accepted. Any other type throws before the
        /// base class's startup runs.
        /// </summary>
        protected override async Task OnRunStarting(IdentidadeTipoControladorFertil input)
        {
            if (input is not
                (IdentidadeTipoControladorFertil.Produto1Posicional or
                 IdentidadeTipoControladorFertil.Produto2Posicional or
                 IdentidadeTipoControladorFertil.Produto3Posicional or
                 IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia))
            {
                throw new InvalidOperationException("Informe um tipo de controlador posicional válido.");
            }
            await base.OnRunStarting(input);
        }
        /// <summary>
        /// Returns the two registration handles, one for status changes and one for a motor being
        /// unregistered.
        /// </summary>
        protected override IDisposable[] RegistrarEventosMotor() => [
            Bus.RegisterEventHandler<StatusControladorMotorPosicionalAlterado>(FuncaoEventoStatusControladorMotorPosicionalAlterado),
            Bus.RegisterEventHandler<ControladorMotorPosicionalDescadastrado>(FuncaoEventoMotorDesconectado)];
        /// <summary>
        /// Per-section configurations shared by the configure, save and restore methods. Sections
        /// are looked up by product index and section index.
        /// </summary>
        private List<DadosConfiguracaoMotorPorSecao> configuracoesMotores = [];
        protected override async Task CarregarConfiguracoesSecoesEspecifico(IEnumerable<DadosRpmMaximoSecao> secoes)
        {
            // The list is cleared before awaiting. If any lookup throws, WhenAll rethrows the
            // error and the list stays empty, so later methods skip every section.
            this.configuracoesMotores.Clear();
            // Lookups for all sections run concurrently. WhenAll returns the results in the same
            // order as the sections.
            var tasks = secoes.Select(ObterConfiguracao);
            var configuracoes = await Task.WhenAll(tasks);
            this.configuracoesMotores.AddRange(configuracoes);
        }
        protected async Task<DadosConfiguracaoMotorPorSecao> ObterConfiguracao(DadosRpmMaximoSecao secao)
        {
            IdentidadeComponenteTeorico? identidadeComponenteTeorico = ObterIdentidadeComponenteTeorico(secao.IndiceProduto, secao.IndiceSecao);
            // A section with no theoretical component gets no motor configuration, so the test
            // leaves its set point untouched.
            if (identidadeComponenteTeorico == default)
            {
                return new DadosConfiguracaoMotorPorSecao(secao);
            }
            // The request is sent with CancellationToken.None, so it cannot be cancelled. A failed
            // result falls through to a section with no configuration.
            var resultTeorico = await Bus.Send(
                new ObterControladorMotorPosicionalTeorico(SessaoDoDispositivo.Identidade.IdentidadeDispositivo, identidadeComponenteTeorico),
                CancellationToken.None);
            if (resultTeorico.TryGetValue(out var controladorTeorico, out _))
            {
                var configuracaoMotor = controladorTeorico.Configuracao;
                if (configuracaoMotor is null)
                {
                    return new DadosConfiguracaoMotorPorSecao(secao);
                }
                return new DadosConfiguracaoMotorPorSecao(secao, configuracaoMotor);
            }
            return new DadosConfiguracaoMotorPorSecao(secao);
        }
        protected override async ValueTask<bool> ConfigurarSecaoEspecifico(DadosRpmMaximoSecao secao, float rpmSetPointMax)
        {
            // The first entry whose section index and product index both match is used. A section
            // that was never loaded yields null.
            var configuracao = this.configuracoesMotores
                .FirstOrDefault(c => c.DadosRpmMaximoSecao.IndiceSecao == secao.IndiceSecao && c.DadosRpmMaximoSecao.IndiceProduto == secao.IndiceProduto);
            // Sections without a configuration report success, so they do not count as a
            // configuration failure.
            if (configuracao?.ConfiguracaoMotorPosicional is null)
            {
                return true;
            }
            // Rounded to two decimals before sending, for example 1234.567 becomes 1234.57.
            // SalvarControladorEspecifico applies the same rounding.
            configuracao.ConfiguracaoMotorPosicional.RpmSetPointMax = MathF.Round(rpmSetPointMax, 2);
            // A motor that does not take the configuration marks the section without communication,
            // as the hydraulic screen does.
            var configurou = await SalvarConfiguracaoMotor(secao, configuracao.ConfiguracaoMotorPosicional);
            // The flag is only ever raised here, never cleared, so a section that lost
            // communication earlier stays marked.
            secao.SemComunicacao = secao.SemComunicacao || !configurou;
            return configurou;
        }
        protected override async Task<bool> EnviarComandoControlador(DadosRpmMaximoSecao secao, float rpm)
        {
            // A positive rpm is sent as a set value. Zero or a negative value, for example 0 or
            // -5, sends the parameterless command instead.
            var command = new AlterarComandoControladorMotorPosicional(SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                                                        secao.IdentidadeComponente!,
                                                        rpm > 0.0f ? new ComandoControladorMotorPosicional(rpm) : new ComandoControladorMotorPosicional());
            // ConfigureAwait(false) means the SemComunicacao update below may run off the captured
            // synchronization context.
            var aviso = await Bus.Send(command).ConfigureAwait(false);
            secao.SemComunicacao = secao.SemComunicacao || aviso != AvisosControladorMotorPosicional.Nenhum;
            // Only Nenhum counts as success. Every other notice returns false.
            return aviso == AvisosControladorMotorPosicional.Nenhum;
        }
        /// <summary>
        /// Applies the filtered RPM to the matching section of the selected product. Events for an
        /// unknown component, or arriving with no product selected, are dropped.
        /// </summary>
        protected Task FuncaoEventoStatusControladorMotorPosicionalAlterado(
            StatusControladorMotorPosicionalAlterado notification,
            CancellationToken cancellationToken)
        {
            if (ProdutoSelecionado is null) return Task.CompletedTask;
            var secao = ProdutoSelecionado.ObterSecaoPelaIdentidade(notification.IdentidadeComponente);
            if (secao is null) return Task.CompletedTask;
            // Send runs the update synchronously on the synchronization context, so the handler
            // returns only after AtualizarDadosSecao has finished.
            SynchronizationContext.Send(_ =>
            {
                AtualizarDadosSecao(
                    secao,
                    notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado);
            }, null);
            return Task.CompletedTask;
        }
        protected Task FuncaoEventoMotorDesconectado(ControladorMotorPosicionalDescadastrado notification, CancellationToken cancellationToken)
        {
            // Disconnects outside a running test, with no section or product selected, or with a
            // single section that has no component, are ignored.
            if (!(TesteIniciado &&
                SecaoSelecionada is not null &&
                ProdutoSelecionado is not null &&
                (SecaoSelecionada.SecaoGlobal || SecaoSelecionada.IdentidadeComponente is not null)))
            {
                return Task.CompletedTask;
            }
            // A global section stops the test on any motor disconnect. A single section stops it
            // only when its own component is the one that disconnected.
            if (SecaoSelecionada.SecaoGlobal || SecaoSelecionada.IdentidadeComponente == notification.IdentidadeComponente)
            {
                // A section already marked without communication does not trigger the stop command
                // again.
                if (!SecaoSelecionada.SemComunicacao)
                {
                    ComandoPararTesteRpm.Execute(null);
                }
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Sections are saved one at a time, in list order. The first failure on a theoretical
        /// controller returns false, and the remaining sections are left unsaved.
        /// </summary>
        protected override async Task<bool> SalvarControladorEspecifico()
        {
            // A section whose test concluded is saved even when a restore put its set point back.
            foreach (var configuracao in this.configuracoesMotores.Where(c => c.RpmSetPointMaxFoiAlterado || c.DadosRpmMaximoSecao.TesteConcluido))
            {
                if (configuracao.ConfiguracaoMotorPosicional is null)
                {
                    continue;
                }
                // The measured peak is stored rather than the test set point, rounded to two
                // decimals, for example 987.654 becomes 987.65.
                configuracao.ConfiguracaoMotorPosicional.RpmSetPointMax = MathF.Round(configuracao.DadosRpmMaximoSecao.RpmMaximo, 2);
                var salvou = await SalvarConfiguracaoMotorTeorico(configuracao.DadosRpmMaximoSecao, configuracao.ConfiguracaoMotorPosicional);
                if (!salvou)
                {
                    return false;
                }
                // The result of saving to the physical motor is ignored, so a motor that cannot be
                // reached does not make the save fail once the theoretical controller has accepted
                // it.
                await SalvarConfiguracaoMotor(configuracao.DadosRpmMaximoSecao, configuracao.ConfiguracaoMotorPosicional);
            }
            return true;
        }
        protected async Task<bool> SalvarConfiguracaoMotorTeorico(DadosRpmMaximoSecao secao, ConfiguracaoControladorMotorPosicional configuracaoMotor)
        {
            var identidadeComponenteTeorico = this.ObterIdentidadeComponenteTeorico(secao.IndiceProduto, secao.IndiceSecao);
            // A missing identity, or one equal to a default-constructed instance, counts as not
            // saved and sends nothing.
            if (identidadeComponenteTeorico is null || identidadeComponenteTeorico == new IdentidadeComponenteTeorico())
            {
                return false;
            }
            var command = new ConfigurarControladorMotorPosicionalTeorico(SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                                                             identidadeComponenteTeorico,
                                                             configuracaoMotor);
            var avisosControladorSecaoPosicionalTeorica = await Bus.Send(command);
            return avisosControladorSecaoPosicionalTeorica == AvisosControladorMotorPosicionalTeorico.Nenhum;
        }
        protected async Task<bool> SalvarConfiguracaoMotor(DadosRpmMaximoSecao secao, ConfiguracaoControladorMotorPosicional configuracaoMotor)
        {
            // Same guard for the physical component: with no usable identity, nothing is sent and
            // false is returned.
            if (secao.IdentidadeComponente is null || secao.IdentidadeComponente == new IdentidadeComponente())
            {
                return false;
            }
            var command = new ConfigurarControladorMotorPosicional(SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                                                             secao.IdentidadeComponente,
                                                             configuracaoMotor);
            var avisosControladorSecaoPosicional = await Bus.Send(command);
            return avisosControladorSecaoPosicional == AvisosControladorMotorPosicional.Nenhum;
        }
        /// <summary>
        /// Restores sections concurrently through ConfigurarSecaoEspecifico, which writes the
        /// rounded previous set point back into the same configuration object. A section whose
        /// motor rejects the restore is marked without communication.
        /// </summary>
        protected override Task RestaurarDadosControladorEspecifico()
        {
            var tasks = this.configuracoesMotores
                .Where(c => c.RpmSetPointMaxFoiAlterado)
                .Select(c => ConfigurarSecaoEspecifico(c.DadosRpmMaximoSecao, c.RpmSetPointMaxAnterior).AsTask());
            return Task.WhenAll(tasks);
        }
    }
}
