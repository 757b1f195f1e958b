/*
 * Keeps one shared PropertyChangedEventArgs per property name, so setters in this namespace can
 * raise PropertyChanged without allocating new arguments each time. Each name comes from nameof on
 * the field itself, which yields the field's own identifier. A data class's property therefore
 * matches only while the two names stay identical.
 */
using System.ComponentModel;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base
{
    /// <summary> Argumentos de alteração de propriedade reutilizados pelas classes de dados </summary>
    internal static class PropertyChangedEventArgsCache
    {
        /// <summary>
        /// These are static readonly and shared by every object. PropertyChangedEventArgs exposes
        /// PropertyName as read-only, so a handler cannot alter the shared name.
        /// </summary>
        public static readonly PropertyChangedEventArgs NomeProduto = new PropertyChangedEventArgs(nameof(NomeProduto));
        public static readonly PropertyChangedEventArgs CapacidadeDoTanque = new PropertyChangedEventArgs(nameof(CapacidadeDoTanque));
        public static readonly PropertyChangedEventArgs KgNivelAlarme = new PropertyChangedEventArgs(nameof(KgNivelAlarme));
        public static readonly PropertyChangedEventArgs PorcentagemNivelAlarme = new PropertyChangedEventArgs(nameof(PorcentagemNivelAlarme));
        public static readonly PropertyChangedEventArgs ExisteCampoVazio = new PropertyChangedEventArgs(nameof(ExisteCampoVazio));
        public static readonly PropertyChangedEventArgs Valido = new PropertyChangedEventArgs(nameof(Valido));
        public static readonly PropertyChangedEventArgs IndiceProduto = new PropertyChangedEventArgs(nameof(IndiceProduto));
        public static readonly PropertyChangedEventArgs Nome = new PropertyChangedEventArgs(nameof(Nome));
    }
}
