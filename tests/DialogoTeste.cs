using Solribex.Presentation.View;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Tests;

/// <summary> O dialogo do anfitriao nos testes: guarda o que lhe pedem e responde o que o teste manda. </summary>
public sealed class DialogoTeste : MessageDialog
{
    public List<(string Mensagem, string? Titulo, EventLevel Nivel)> Mensagens { get; } = [];

    public List<(string Mensagem, string? Titulo)> Perguntas { get; } = [];

    /// <summary>
    /// What every question returns, so a test can set Negative before the action to follow the
    /// refusal path.
    /// </summary>
    public MessageDialogResult Resposta { get; set; } = MessageDialogResult.Affirmative;

    public override Task<MessageDialogResult> ShowAsync(string mensagem, string? titulo = null, EventLevel eventLevel = EventLevel.Notification, MessageDialogResult button = MessageDialogResult.Ok)
    {
        // The list is locked while adding because the screens may show dialogs from bus callbacks
        // on other threads.
        lock (Mensagens)
            Mensagens.Add((mensagem, titulo, eventLevel));
        return Task.FromResult(button);
    }

    public override Task<MessageDialogResult> ShowQuestionAsync(string mensagem, string? titulo = null, MessageDialogResult defaultButton = MessageDialogResult.Affirmative)
    {
        lock (Perguntas)
            Perguntas.Add((mensagem, titulo));
        return Task.FromResult(Resposta);
    }
}
