/*
 * Builds a container from the presentation-model registration plus the shared services the test
 * supplies, resolves every registered type, and opens one resolved screen through navigation.
 */
using Microsoft.Extensions.DependencyInjection;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.DependencyInversion;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Tests;

public class RegistroTeste
{
    [Fact]
    public async Task TodosOsTiposRegistradosResolvemEUmaTelaResolvidaCorre()
    {
        using var maquina = new Maquina([5, 5]);
        var registro = new FertilControladorModeloApresentacaoContainerRegistration();
        var servicos = registro.Registrar(new ServiceCollection());
        // The bus, dialog, navigation controller, synchronization context and calibration-table
        // presenter factory are added by the test, not by Registrar.
        servicos.AddSingleton(maquina.Bus);
        servicos.AddSingleton<MessageDialog, DialogoTeste>();
        servicos.AddSingleton<NavigationController>();
        servicos.AddSingleton(new SynchronizationContext());
        servicos.AddSingleton(p => new Factory<PresenterBase<ModeloApresentacaoTabelaCalibracao, EntradaTabelaCalibracao, Solribex.Void>>(
            () => new(p.GetRequiredService<ModeloApresentacaoTabelaCalibracao>())));
        using var provedor = servicos.BuildServiceProvider();

        // The registration has to list exactly 27 types, so adding or removing one means updating
        // this count.
        Assert.Equal(27, registro.Registrations.Count);
        // Each registered type must resolve to exactly that type, not to a subclass or substitute.
        Assert.All(registro.Registrations, r => Assert.IsType(r.Tipo, provedor.GetRequiredService(r.Tipo)));
        // Two requests give different instances, so each navigation gets a fresh screen.
        Assert.NotSame(provedor.GetRequiredService<ModeloApresentacaoCapacidadeTanque>(), provedor.GetRequiredService<ModeloApresentacaoCapacidadeTanque>());

        var tela = provedor.GetRequiredService<ModeloApresentacaoCapacidadeTanque>();
        // Opened for Produto2Hidraulico, the tank screen shows one capacity row per product, which
        // is 2 here.
        await provedor.GetRequiredService<NavigationController>().PushAsync(tela, IdentidadeTipoControladorFertil.Produto2Hidraulico);
        Assert.Equal(2, tela.DadosCapacidadeCollection.Count);
    }
}
