using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base
{
    /// <summary> Dados da tela de capacidade dos tanques (configuração) </summary>
    public class DadosAlarmeCapacidade : INotifyPropertyChanged
    {
        #region Campos

        private string? _nomeProduto;
        private float? _capacidadeDoTanque;
        private float? _kgNivelAlarme;

        #endregion Campos


        #region Constructor

        /// <summary> Construtor da classe de dados da parte 1 da tela de capacidade de tanque. </summary>
        /// <param name="identificacao">Identificação do tanque (Tanque 1, Tanque 2, Global)</param>
        public DadosAlarmeCapacidade(string identificacao)
        {
            Identificacao = identificacao;
            // The product name starts as the tank identification. A non-empty identification
            // therefore keeps the name check in ExisteCampoVazio satisfied until the user clears
            // it.
            NomeProduto = identificacao;
        }

        #endregion Constructor


        #region Eventos

        /// <inheritdoc />
        public event PropertyChangedEventHandler? PropertyChanged;

        #endregion Eventos


        #region Propriedades

        /// <summary> Identificação do tanque (Tanque 1, Tanque 2, Global) </summary>
        public string Identificacao { get; }

        /// <summary> Nome do produto </summary>
        public string? NomeProduto
        {
            get => _nomeProduto;
            set
            {
                if (string.Equals(_nomeProduto, value, StringComparison.Ordinal))
                {
                    return;
                }

                _nomeProduto = value;
                // ExisteCampoVazio depends on the name, so it is raised together with it. Any new
                // property derived from the name needs its own raise here.
                OnPropertyChanged(PropertyChangedEventArgsCache.ExisteCampoVazio);
                OnPropertyChanged(PropertyChangedEventArgsCache.NomeProduto);
            }
        }

        /// <summary> Capacidade do tanque do produto </summary>
        public float? CapacidadeDoTanque
        {
            get => _capacidadeDoTanque;
            set
            {
                if (_capacidadeDoTanque == value)
                {
                    return;
                }

                _capacidadeDoTanque = value;
                // Capacity feeds all three derived properties. PorcentagemNivelAlarme is the alarm
                // level divided by the capacity, times 100, clamped to 0..100. For a 1000 kg tank,
                // 250 kg gives 25 and 1500 kg gives 100. A null alarm level, or a null or
                // non-positive capacity, gives 0.
                OnPropertyChanged(PropertyChangedEventArgsCache.PorcentagemNivelAlarme);
                OnPropertyChanged(PropertyChangedEventArgsCache.ExisteCampoVazio);
                OnPropertyChanged(PropertyChangedEventArgsCache.Valido);
                OnPropertyChanged(PropertyChangedEventArgsCache.CapacidadeDoTanque);
            }
        }

        /// <summary> Nível de alarme do produto que deve ser disparado representado em kg. </summary>
        public float? KgNivelAlarme
        {
            get => _kgNivelAlarme;
            set
            {
                if (_kgNivelAlarme == value)
                {
                    return;
                }

                _kgNivelAlarme = value;
                OnPropertyChanged(PropertyChangedEventArgsCache.PorcentagemNivelAlarme);
                OnPropertyChanged(PropertyChangedEventArgsCache.ExisteCampoVazio);
                OnPropertyChanged(PropertyChangedEventArgsCache.Valido);
                OnPropertyChanged(PropertyChangedEventArgsCache.KgNivelAlarme);
            }
        }

        /// <summary>
        /// Nível de alarme do produto em porcentagem da capacidade do tanque
        /// </summary>
        public float PorcentagemNivelAlarme
        {
            // Verificando os valores da capacidade do tanque e nivel de alarme, para determinar se a porcentagem deve ser 0 ou o valor calculado.
            get => (KgNivelAlarme != null) && (CapacidadeDoTanque > 0f) ? Math.Clamp((float)KgNivelAlarme / (float)CapacidadeDoTanque * 100f, 0f, 100f) : 0f;
        }

        /// <summary> Se existe algum campo vazio ou dado inválido </summary>
        public bool ExisteCampoVazio
        {
            // Capacity must be above zero and the alarm level zero or more. An alarm level of zero
            // counts as filled in.
            get => CapacidadeDoTanque is null or <= 0f || KgNivelAlarme is null or < 0f || string.IsNullOrEmpty(NomeProduto);

        }

        /// <summary> Se a capacidade do tanque é maior que o nível de alarme </summary>
        public bool Valido
        {
            // This is a lifted comparison. It is false when either value is null, and also false
            // when the two are equal, for example 1000 against 1000.
            get => CapacidadeDoTanque > KgNivelAlarme;
        }

        #endregion Propriedades


        #region Metodos

        /// <summary>
        /// Callers pass shared cached instances, so no new event args are allocated per change.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

        #endregion Metodos
    }
}
