/*
 * An abstract presentation model that accepts any input carrying a fertil controller identity, not
 * just the bare identity. When run, it asks the bus for the device session. If that fails, it
 * shows a warning and navigates back. If it succeeds, it stores the session, builds the controller
 * model from the identity held by the input and loads its configuration. The save command
 * delegates to that model and returns no result.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;


/// <summary>
/// The constraint lets OnRunStarting read IdentidadeTipoControladorFertil from any input type.
/// </summary>
public abstract class ModeloApresentacaoControladorFertilIdentidadeEntrada<TEntrada> : 
    ModeloApresentacaoBase<TEntrada> where TEntrada : ContemIdentidadeControladorFertil
{
    [DebuggerBrowsable (DebuggerBrowsableState.Never)]
    private ModeloControladorFertil?        modeloControlador;
    [DebuggerBrowsable (DebuggerBrowsableState.Never)]
    private SessaoDoDispositivo             sessaoDoDispositivo = new ();

    protected ModeloApresentacaoControladorFertilIdentidadeEntrada (
        Bus                         bus, 
        MessageDialog               messageDialog, 
        SynchronizationContext      synchronizatonContext,
        NavigationController navigationController) : 
        base (bus, messageDialog, synchronizatonContext, navigationController)
    {
        // Built once here, so the same command instance serves every binding.
        ComandoSalvar   = new SynchronizedCommand (TaskComandoSalvar, SynchronizationBehavior.OnlyWhenNotRunning, true);
    }

    public ModeloControladorFertil? ModeloControlador
    {
        get => this.modeloControlador;
        private set
        {
            // An equal value is ignored, so no PropertyChanged is raised for reassignments that
            // change nothing.
            if (Object.Equals (this.modeloControlador, value))
                return;

            this.modeloControlador = value;
            OnPropertyChanged ();
        }
    }

    public ICommand ComandoSalvar { get; }

    protected SessaoDoDispositivo SessaoDoDispositivo
    {
        get => this.sessaoDoDispositivo;
        private set
        {
            if (Object.Equals (this.sessaoDoDispositivo, value))
                return;

            this.sessaoDoDispositivo = value;
            OnPropertyChanged ();
        }
    }

    protected override async Task OnRunStarting (TEntrada input)
    {

        Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo> consulta = await Bus.Send 
            (new ObterSessaoDoDispositivo ()).WithSync ();

        // If the query yields a warning instead of a session, that warning goes into the dialog
        // text.
        if (!consulta.TryGetValue (out SessaoDoDispositivo sessaoDoDispositivo,
            out AvisosSessaoDoDispositivo aviso))
        {
            await MessageDialog.ShowAsync 
            ($"Aviso: '{aviso}'.", 
                "Sessao do Dispositivo não inicializado", EventLevel.Warning, MessageDialogResult.Ok).WithSync ();
                    // Leaving the screen and returning here means no controller model is built, so
                    // ModeloControlador stays null.
                    await this.TaskComandoVoltar ().WithSync ();
            return;
        }

        SessaoDoDispositivo = sessaoDoDispositivo;

        FabricaControladorFertil fabrica = new (Bus, SynchronizationContext);
        // Only the identity taken from the input reaches the factory; the rest of the input is not
        // used here.
        this.ModeloControlador = fabrica.Criar (input.IdentidadeTipoControladorFertil);
        await this.ModeloControlador.LerConfiguracao (SessaoDoDispositivo).WithSync ();

    }

    protected virtual async Task TaskComandoSalvar ()
    {
        Requires.NotNull (ModeloControlador, nameof (ModeloControlador));
        // Awaits SalvarConfiguracao but discards any result, so callers only see completion or an
        // exception.
        await ModeloControlador.SalvarConfiguracao ().WithSync ();
    }
}
