// Anfitrião de exemplo: faz a parte do aplicativo anfitrião e nada mais. Monta o contêiner com o registro do
// módulo, junta o que o anfitrião entrega (barramento, diálogo, navegação, contexto), diz aos stand-ins que
// máquina são (2 seções de 5 m, um motor hidráulico por seção), abre uma tela e corre um controlador.
using Microsoft.Extensions.DependencyInjection;
using Solribex;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.DependencyInversion;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.StandIns;

const IdentidadeTipoControladorFertil tipo = IdentidadeTipoControladorFertil.Produto1Hidraulico;
var bus = new Bus();

// A máquina, dita aos stand-ins do cadastro e da eletrônica.
using var cadastro = new ServidorCadastro(bus);
using var eletronica = new Eletronica(bus, new IdentidadeMicrocontrolador(1));
using var mapa = new VistaMapa(bus);
var sensor = new IdentidadeComponente(100);
IdentidadeComponente[] motores = [new(1), new(2)];
var dispositivo = new DispositivoControlando
{
    Identidade = new(new IdentidadeDispositivo(7)),
    Secoes = [new Secao(5), new Secao(5)],
    SecoesComponente = [.. motores.Select(m => new DispositivoControlandoComponenteSecao { ComponenteTeorico0 = new(new(m.Valor), m) })],
    ComponenteTeoricoSensorPosicao = new(new(sensor.Valor), sensor),
};
cadastro.RegistarDispositivo(dispositivo);
eletronica.AdicionarSensorPosicao(sensor);
foreach (var motor in motores)
{
    eletronica.AdicionarMotorHidraulico(motor, 3000);
    cadastro.GuardarTeorico(new ControladorMotorTeorico { Identidade = new(motor.Valor), Configuracao = new() });
}

// O contêiner: o registro do módulo e o que o anfitrião entrega.
var servicos = new FertilControladorModeloApresentacaoContainerRegistration().Registrar(new ServiceCollection());
servicos.AddSingleton(bus);
servicos.AddSingleton<MessageDialog, DialogoConsole>();
servicos.AddSingleton<NavigationController>();
servicos.AddSingleton(new SynchronizationContext());
servicos.AddSingleton(p => new Factory<PresenterBase<ModeloApresentacaoTabelaCalibracao, EntradaTabelaCalibracao, Solribex.Void>>(
    () => new(p.GetRequiredService<ModeloApresentacaoTabelaCalibracao>())));
using var provedor = servicos.BuildServiceProvider();

// Uma tela: as configurações do controlador.
var navegacao = provedor.GetRequiredService<NavigationController>();
var tela = provedor.GetRequiredService<ModeloApresentacaoConfiguracaoControlador>();
await navegacao.PushAsync(tela, tipo);
Console.WriteLine($"Tela {nameof(ModeloApresentacaoConfiguracaoControlador)}: {tela.TipoControlador}, {tela.QuantidadeDeSessoes} seções, largura {tela.LarguraDoTrabalho} m");
tela.Produtos[0].VoltasCalibracao = 60;
await ((SynchronizedCommand)tela.ComandoSalvar).ExecuteAsync();
await ((SynchronizedCommand)tela.ComandoVoltar).ExecuteAsync();
await tela.Completion;

// Um controlador: pela fábrica, lê a configuração, arranca com a eletrônica, segue os motores e para.
var controlador = provedor.GetRequiredService<FabricaControladorFertil>().Criar(tipo);
await controlador.LerConfiguracao((await bus.Send(new ObterSessaoDoDispositivo())).Value);
Console.WriteLine($"Controlador {controlador.GetType().Name}: voltas de calibração P1 {controlador.Parametros.VoltasCalibracaoP1}");
using var parar = new CancellationTokenSource();
await controlador.Inicializar(parar.Token);
Console.WriteLine($"Configurado: {controlador.Configurado}");
foreach (var motor in motores)
    await bus.Send(new AlterarComandoControladorMotor(dispositivo.Identidade.IdentidadeDispositivo, motor, new(240)));
await Task.Delay(500);
Console.WriteLine($"Rpm das seções: {string.Join(", ", controlador.SensoresSecaoEditavel.Select(s => s.RpmRealP1))}");
await controlador.Finalizar(parar.Token);
Console.WriteLine($"Finalizado: motores a {string.Join(", ", motores.Select(m => eletronica.Estado(m).RotacoesPorMinuto))} rpm");

/// <summary> O diálogo do anfitrião: escreve a mensagem e responde que sim. </summary>
internal sealed class DialogoConsole : MessageDialog
{
    public override Task<MessageDialogResult> ShowAsync(string mensagem, string? titulo = null, EventLevel eventLevel = EventLevel.Notification, MessageDialogResult button = MessageDialogResult.Ok)
    {
        Console.WriteLine($"[{eventLevel}] {titulo}: {mensagem}");
        return Task.FromResult(button);
    }

    public override Task<MessageDialogResult> ShowQuestionAsync(string mensagem, string? titulo = null, MessageDialogResult defaultButton = MessageDialogResult.Affirmative)
    {
        Console.WriteLine($"[?] {titulo}: {mensagem} -> {defaultButton}");
        return Task.FromResult(defaultButton);
    }
}
