using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;

/// <summary>
///     Armazena os dados relativos ao RPM máximo de uma seção do controlador.
/// </summary>
public class DadosRpmMaximoSecao : INotifyPropertyChanged
{
    private bool rpmMaximoAnteriorDefinido;
    
    public DadosRpmMaximoSecao()
    {
        RpmMaximoAnterior = RpmMaximo;
    }

    /// <summary>
    ///     Obtém o índice da seção do controlador de fertilizante.
    /// </summary>
    public required int IndiceSecao { get; set { if (field == value) return; 
        field = value; OnPropertyChanged(new PropertyChangedEventArgs(nameof(SecaoGlobal))); OnPropertyChanged(new PropertyChangedEventArgs(nameof(IndiceSecao))); } }

    /// <summary>
    ///     Gets the product index of the section controller.
    /// </summary>
    public required int IndiceProduto { get; set { if (field == value) return; field = value; 
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(IndiceProduto))); } }

    /// <summary>
    ///     Gets the name of the section controller.
    /// </summary>
    public required string Nome { get; set { if (string.Equals(field, value, StringComparison.Ordinal)) return; field = value; OnPropertyChanged(new PropertyChangedEventArgs(nameof(Nome))); } }

    /// <summary>
    ///     Obtém o RPM atual da seção do controlador de fertilizante.
    /// </summary>
    public float RpmAtual { get; set { if (field == value) return; field = value; OnPropertyChanged(new PropertyChangedEventArgs(nameof(RpmAtual))); } }

    /// <summary>
    ///     Obtém o RPM máximo detectado na seção do controlador de fertilizante.
    ///     O setter já compara; sem a comparação do Fody à entrada, a primeira atribuição (mesmo 0) vira o anterior.
    /// </summary>
    [PropertyChanged.DoNotCheckEquality]
    public float RpmMaximo { get; set { if (!rpmMaximoAnteriorDefinido) { RpmMaximoAnterior = value; rpmMaximoAnteriorDefinido = true; } if (field == value) return; field = value; 
        OnPropertyChanged(new PropertyChangedEventArgs("PrecisaTestar")); OnPropertyChanged(new PropertyChangedEventArgs("PrecisaSalvar")); OnPropertyChanged(new PropertyChangedEventArgs(nameof(RpmMaximo))); } }

    /// <summary>
    ///     Obtém o RPM máximo da seção antes de iniciar o teste.
    /// </summary>
    public float RpmMaximoAnterior { get; private set; }

    /// <summary>
    ///     Obtém a identidade do componente do controlador de fertilizante.
    /// </summary>
    public IdentidadeComponente IdentidadeComponente { get; set { if (field == value) return; field = value; OnPropertyChanged(new PropertyChangedEventArgs(nameof(IdentidadeComponente))); } }

    /// <summary>
    ///     Obtém um indicador de que a seção representa a seção global do controlador.
    /// </summary>
    public bool SecaoGlobal => IndiceSecao == -1;

    /// <summary>
    ///     Obtém um valor que indica se houve falha de comunicação com o componente da seção.
    /// </summary>
    public bool SemComunicacao { get; set { if (field == value) return; field = value; OnPropertyChanged(new PropertyChangedEventArgs(nameof(SemComunicacao))); } }

    /// <summary>
    ///     Obtém o indicador de teste concluído da seção do controlador de fertilizante.
    /// </summary>
    public bool TesteConcluido { get; set { if (field == value) return; field = value; OnPropertyChanged(new PropertyChangedEventArgs("PrecisaTestar")); 
        OnPropertyChanged(new PropertyChangedEventArgs("PrecisaSalvar")); OnPropertyChanged(new PropertyChangedEventArgs(nameof(TesteConcluido))); } }

    /// <summary>
    ///     Obtém um indicador de que a seção precisa ser testada (ainda não testada, ou testada sem leitura) antes de salvar.
    /// </summary>
    public bool PrecisaTestar => !TesteConcluido || RpmMaximo <= 0;

    /// <summary>
    ///     Obtém um indicador de que o teste concluído mediu um RPM máximo diferente do armazenado.
    /// </summary>
    public bool PrecisaSalvar => TesteConcluido && RpmMaximo != RpmMaximoAnterior;

    /// <summary>
    ///     Restaura os dados da seção do controlador de fertilizante para seus valores originais.
    /// </summary>
    public void RestaurarDados()
    {
        RpmMaximo = RpmMaximoAnterior;
        TesteConcluido = false;
        RpmAtual = 0;
    }

    /// <summary>
    ///     Redefine os dados da seção do controlador para o estado inicial.
    /// </summary>
    public void ResetarTeste()
    {
        TesteConcluido = false;
        SemComunicacao = false;
        RpmMaximo = 0;
        RpmAtual = 0;
    }
    
    /// <summary>Occurs when property value changed.</summary>
    [GeneratedCode("PropertyChanged.Fody", "4.1.0.0")]
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Raises <see cref="PropertyChanged"/> event.</summary>
    [GeneratedCode("PropertyChanged.Fody", "4.1.0.0")]
    [DebuggerNonUserCode]
    protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
    {
        PropertyChanged?.Invoke(this, eventArgs);
    }
}
