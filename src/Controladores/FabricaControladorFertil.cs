/*
 * Turns a controller type identity into a new controller view model, returned as
 * ModeloControladorFertil. The bus and synchronization context given to the factory are passed on
 * to every controller it builds, so all of them share these two objects.
 */
using System;
using System.Threading;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;

/// <summary>
/// The primary constructor parameters are copied into readonly fields, so every controller gets the
/// same two objects for the factory's whole lifetime.
/// </summary>
public sealed class FabricaControladorFertil(
    Bus bus,
    SynchronizationContext synchronizationContext)
{
    private readonly Bus bus = bus;
    private readonly SynchronizationContext synchronizationContext = synchronizationContext;

    /// <summary>
    /// Each call builds a new instance and caches nothing, so two calls with the same identity
    /// return two separate objects.
    /// </summary>
    public ModeloControladorFertil Criar(IdentidadeTipoControladorFertil identidade)
    {
        // Nine identities each map to one class. Any other value throws an ArgumentException that
        // names the value, so a new identity needs its own arm here.
        return identidade switch
        {
            IdentidadeTipoControladorFertil.Produto1Posicional =>
                new ControladorFertilProduto1Posicional(bus, synchronizationContext),
            IdentidadeTipoControladorFertil.Produto2Posicional =>
                new ControladorFertilProduto2Posicional(bus, synchronizationContext),
            IdentidadeTipoControladorFertil.Produto3Posicional =>
                new ControladorFertilProduto3Posicional(bus, synchronizationContext),
            IdentidadeTipoControladorFertil.Produto1Hidraulico =>
                new ControladorFertilProduto1Hidraulico(bus, synchronizationContext),
            IdentidadeTipoControladorFertil.Produto2Hidraulico =>
                new ControladorFertilProduto2Hidraulico(bus, synchronizationContext),
            IdentidadeTipoControladorFertil.Produto3Hidraulico =>
                new ControladorFertilProduto3Hidraulico(bus, synchronizationContext),
            IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia =>
                new ControladorFertilProduto1PosicionalZalrevia(bus, synchronizationContext),
            IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia =>
                new ControladorFertilProduto1HidraulicoZalrevia(bus, synchronizationContext),
            IdentidadeTipoControladorFertil.Isobus =>
                new ControladorFertilIsobus(bus, synchronizationContext),
            _ => throw new ArgumentException($"Identidade de tipo de controlador fertil desconhecida: {identidade}")
        };
    }
}
