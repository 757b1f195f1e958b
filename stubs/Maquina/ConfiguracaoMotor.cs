// Substituto da biblioteca do fabricante (Solribex.Maquina.Embarcado): as configuracoes dos controladores de
// motor hidraulico e posicional (igualdade por valor; PropertyChanged so quando um valor muda de facto; Clone
// sem assinantes) e os pedidos que as gravam no modelo teorico do cadastro.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Mathematics.Model.Dimensions;

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados
{
    /// <summary> Configuracao de um controlador de motor hidraulico; new() tem tudo a zero. </summary>
    public sealed class ConfiguracaoControladorMotor : ConfiguracaoMotor<ConfiguracaoControladorMotor>
    {
        public ConfiguracaoControladorMotor()
        {
        }

        /// <summary> Os quatro float? e os quatro float finais nao tem leitor: sao ignorados. </summary>
        public ConfiguracaoControladorMotor(float pulsosPorVolta, Percent potenciaMinima, Percent potenciaMaxima, Percent potenciaInicial, Percent incrementoMaximo,
            Percent zonaMorta, float proporcional, float integral, float derivativa, float ditherPotencia, ushort ditherHz, float filterF, float filterK,
            float rpmMinimo, float? a1, float? a2, float? a3, float? a4, float b1, float b2, float b3, float b4) =>
            (PulsosPorVolta, PotenciaMinima, PotenciaMaxima, PotenciaInicial, IncrementoMaximo, ZonaMorta, Proporcional, Integral, Derivativa, DitherPotencia,
                DitherHz, FilterF, FilterK, RpmMinimo) = (pulsosPorVolta, potenciaMinima, potenciaMaxima, potenciaInicial, incrementoMaximo, zonaMorta,
                proporcional, integral, derivativa, ditherPotencia, ditherHz, filterF, filterK, rpmMinimo);

        public float PulsosPorVolta { get; set => Definir(ref field, value); }
        public Percent PotenciaMinima { get; set => Definir(ref field, value); }
        public Percent PotenciaMaxima { get; set => Definir(ref field, value); }
        public Percent PotenciaInicial { get; set => Definir(ref field, value); }
        public Percent IncrementoMaximo { get; set => Definir(ref field, value); }
        public Percent ZonaMorta { get; set => Definir(ref field, value); }
        public float Proporcional { get; set => Definir(ref field, value); }
        public float Integral { get; set => Definir(ref field, value); }
        public float Derivativa { get; set => Definir(ref field, value); }
        public float DitherPotencia { get; set => Definir(ref field, value); }
        public ushort DitherHz { get; set => Definir(ref field, value); }
        public float FilterF { get; set => Definir(ref field, value); }
        public float FilterK { get; set => Definir(ref field, value); }
        public float RpmMinimo { get; set => Definir(ref field, value); }

        protected override object Valores => (PulsosPorVolta, PotenciaMinima, PotenciaMaxima, PotenciaInicial, IncrementoMaximo, ZonaMorta, Proporcional,
            Integral, Derivativa, DitherPotencia, DitherHz, FilterF, FilterK, RpmMinimo);
    }

    /// <summary>
    /// Base das configuracoes de motor: igualdade pelos Valores, PropertyChanged so quando um valor muda de
    /// facto (Definir) e Clone sem assinantes.
    /// </summary>
    public abstract class ConfiguracaoMotor<TConfiguracao> : INotifyPropertyChanged where TConfiguracao : ConfiguracaoMotor<TConfiguracao>
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary> Todos os valores da configuracao, num tuplo. </summary>
        protected abstract object Valores { get; }

        public static bool operator ==(ConfiguracaoMotor<TConfiguracao>? a, ConfiguracaoMotor<TConfiguracao>? b) => Equals(a, b);

        public static bool operator !=(ConfiguracaoMotor<TConfiguracao>? a, ConfiguracaoMotor<TConfiguracao>? b) => !Equals(a, b);

        public TConfiguracao Clone()
        {
            var copia = (TConfiguracao)MemberwiseClone();
            copia.PropertyChanged = null;
            return copia;
        }

        public override bool Equals(object? obj) => obj is TConfiguracao c && Valores.Equals(c.Valores);

        public override int GetHashCode() => Valores.GetHashCode();

        protected void Definir<T>(ref T campo, T valor, [CallerMemberName] string? nome = null)
        {
            if (EqualityComparer<T>.Default.Equals(campo, valor))
                return;
            campo = valor;
            PropertyChanged?.Invoke(this, new(nome));
        }
    }
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados
{
    /// <summary> Configuracao de um controlador de motor posicional; new() tem tudo a zero e false. </summary>
    public sealed class ConfiguracaoControladorMotorPosicional : ConfiguracaoMotor<ConfiguracaoControladorMotorPosicional>
    {
        public float RpmSetPointMax { get; set => Definir(ref field, value); }
        public float RpmSetPointMin { get; set => Definir(ref field, value); }
        public int RpmSetPointMeanSamples { get; set => Definir(ref field, value); }
        public float DutyMax { get; set => Definir(ref field, value); }
        public float DutyMin { get; set => Definir(ref field, value); }
        public float DutyInit { get; set => Definir(ref field, value); }
        public float DeltaDutyMax { get; set => Definir(ref field, value); }
        public float Proporcional { get; set => Definir(ref field, value); }
        public float IntegralR { get; set => Definir(ref field, value); }
        public float IntegralF { get; set => Definir(ref field, value); }
        public float DerivativaR { get; set => Definir(ref field, value); }
        public float DerivativaF { get; set => Definir(ref field, value); }
        public bool EnableLpf1 { get; set => Definir(ref field, value); }
        public bool EnableLpf2 { get; set => Definir(ref field, value); }
        public float CutOffFreq1 { get; set => Definir(ref field, value); }
        public float CutOffFreq2 { get; set => Definir(ref field, value); }
        public int SfsSamples { get; set => Definir(ref field, value); }
        public float SfsRpmThreshold { get; set => Definir(ref field, value); }
        public bool AddaEnable { get; set => Definir(ref field, value); }
        public int AddaSamples { get; set => Definir(ref field, value); }
        public float AddaDelta { get; set => Definir(ref field, value); }
        public float PulsosPorVolta { get; set => Definir(ref field, value); }

        protected override object Valores => (RpmSetPointMax, RpmSetPointMin, RpmSetPointMeanSamples, DutyMax, DutyMin, DutyInit, DeltaDutyMax, Proporcional, IntegralR,
            IntegralF, DerivativaR, DerivativaF, EnableLpf1, EnableLpf2, CutOffFreq1, CutOffFreq2, SfsSamples, SfsRpmThreshold, AddaEnable, AddaSamples,
            AddaDelta, PulsosPorVolta);
    }
}

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor
{
    /// <summary> Grava a configuracao no lugar do motor; Pendente: gravada, mas o motor do lugar nao responde. </summary>
    public sealed record ConfigurarControladorMotorTeorico(IdentidadeDispositivo Solicitante, IdentidadeComponenteTeorico Componente, ConfiguracaoControladorMotor Configuracao)
        : IMensagem<AvisosControladorMotorTeorico>;
}

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional
{
    /// <summary> Grava a configuracao no lugar do motor; EletronicaDesconectada: gravada, mas o motor do lugar nao responde. </summary>
    public sealed record ConfigurarControladorMotorPosicionalTeorico(IdentidadeDispositivo Solicitante, IdentidadeComponenteTeorico Componente,
        ConfiguracaoControladorMotorPosicional Configuracao, object? Extra = null) : IMensagem<AvisosControladorMotorPosicionalTeorico>;
}
