/*
 * Holds one alarm entry as a mutable object for display binding. Each setter stores a new value
 * and raises PropertyChanged with its own name, and does nothing when the value is unchanged. The
 * three constructors fill the entry from a given name, from a TraducoesNome chosen by the current
 * culture, or with placeholder values. Each constructor builds the Data and Hora strings from
 * DataOcorrencia once. Those strings are not recomputed when DataOcorrencia is set later, so a
 * caller that changes the date must also set Data and Hora.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Solribex.Dominio.Mensagens.ModuloValores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Mathematics.Model.TimeDate;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base
{
    // Utilização Orientado a Objeto no lugar de struct, permitindo os acessores get e set para realizar o binding no XAML.
    public class BibliotecaAlarme : INotifyPropertyChanged
    {
        #region Fields

        private IdentidadeAlarme _identidadeAlarme;
        private string _descricao;
        private string _tipoAlarme;
        /// <summary>
        /// Data and Hora are derived from this value only inside the constructors.
        /// </summary>
        private CoarseSolribexEpochDateTime _dataOcorrencia;
        private string _data;
        private string _hora;

        #endregion

        #region Constructor

        /// <summary>
        /// Uses the display name exactly as given, and Descricao and Prioridade start empty. The
        /// setters raise no events during construction, because no handler can be attached before
        /// the constructor returns.
        /// </summary>
        public BibliotecaAlarme(IdentidadeAlarme identidade, string nomePortugues, CoarseSolribexEpochDateTime dataHora, bool critico = false)
        {
            IdentidadeAlarme = identidade;
            TipoAlarme = nomePortugues;
            DataOcorrencia = dataHora;
            Critico = critico;
            // Not zero-padded and written with spaced separators: day 5 and month 3 give "5 / 3 /
            // " followed by the year.
            Data = DataOcorrencia.Day.ToString() + " / " + DataOcorrencia.Month.ToString() + " / " + DataOcorrencia.Year.Value.ToString();
            // Shows hours and minutes only, with no seconds or padding: hour 7 and minute 4 give
            // "7 : 4".
            Hora = DataOcorrencia.Hour.ToString() + " : " + DataOcorrencia.Minute.ToString();
            Descricao = string.Empty;
            Prioridade = string.Empty;
        }

        /// <summary>
        /// Creates a placeholder entry dated at CoarseSolribexEpochDateTime.Epoch, with empty texts
        /// and a new empty identity.
        /// </summary>
        public BibliotecaAlarme()
        {
            IdentidadeAlarme = new IdentidadeAlarme();
            Descricao = string.Empty;
            TipoAlarme = string.Empty;
            DataOcorrencia = CoarseSolribexEpochDateTime.Epoch;
            Critico = false;
            Data = DataOcorrencia.Day.ToString() + " / " + DataOcorrencia.Month.ToString() + " / " + DataOcorrencia.Year.Value.ToString();
            Hora = DataOcorrencia.Hour.ToString() + " : " + DataOcorrencia.Minute.ToString();
            Prioridade = string.Empty;
        }

        /// <summary>
        /// CarregarDescricaoTipoAlarme writes Descricao itself before returning. Assigning its
        /// result back to Descricao is then ignored by the setter as an unchanged value.
        /// </summary>
        public BibliotecaAlarme(IdentidadeAlarme identidade, TraducoesNome traducoesNome, CoarseSolribexEpochDateTime dataHora, bool critico = false)
        {
            IdentidadeAlarme = identidade;
            Descricao = CarregarDescricaoTipoAlarme(identidade);
            TipoAlarme = CarregarNomeTraduzido(traducoesNome);
            DataOcorrencia = dataHora;
            Critico = critico;
            Data = DataOcorrencia.Day.ToString() + " / " + DataOcorrencia.Month.ToString() + " / " + DataOcorrencia.Year.Value.ToString();
            Hora = DataOcorrencia.Hour.ToString() + " : " + DataOcorrencia.Minute.ToString();
            Prioridade = string.Empty;
        }

        #endregion

        #region Properties

        public event PropertyChangedEventHandler PropertyChanged;

        public IdentidadeAlarme IdentidadeAlarme
        {
            get => _identidadeAlarme;
            set
            {
                // Relies on IdentidadeAlarme's == operator, so what counts as unchanged depends on
                // that type's equality.
                if (_identidadeAlarme == value) return;
                _identidadeAlarme = value;
                OnPropertyChanged();
            }
        }
        public string Descricao
        {
            get => _descricao;
            set
            {
                // The comparison is ordinal, so a value that differs only in letter case still
                // counts as a change and raises the event.
                if (string.Equals(_descricao, value, StringComparison.Ordinal)) return;
                _descricao = value;
                OnPropertyChanged();
            }
        }
        public string TipoAlarme
        {
            get => _tipoAlarme;
            set
            {
                if (string.Equals(_tipoAlarme, value, StringComparison.Ordinal)) return;
                _tipoAlarme = value;
                OnPropertyChanged();
            }
        }
        public CoarseSolribexEpochDateTime DataOcorrencia
        {
            get => _dataOcorrencia;
            set
            {
                if (_dataOcorrencia == value) return;
                _dataOcorrencia = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Critico has no setter or notification, so only a constructor can give it a value.
        /// </summary>
        public bool Critico { get; }
        public string Data
        {
            get => _data;
            set
            {
                if (string.Equals(_data, value, StringComparison.Ordinal)) return;
                _data = value;
                OnPropertyChanged();
            }
        }
        public string Hora
        {
            get => _hora;
            set
            {
                if (string.Equals(_hora, value, StringComparison.Ordinal)) return;
                _hora = value;
                OnPropertyChanged();
            }
        }
        public string Prioridade { get; }
        public bool AlarmeResumido { get; }

        #endregion

        #region Methods

        /// <summary>
        /// [CallerMemberName] fills propertyName with the calling setter's name, so each setter
        /// raises its own property name without passing it explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Generic form of the setters' pattern, comparing with EqualityComparer&lt;T&gt;.Default.
        /// When the values are equal it returns false and raises no event. Otherwise it stores the
        /// value, raises the event under the caller's name and returns true.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Seleciona o nome traduzido conforme a cultura atual da aplicação.
        /// </summary>
        private string CarregarNomeTraduzido(TraducoesNome traducoesNome)
        {
            // Compares CultureInfo.CurrentCulture.Name by exact, case-sensitive string equality.
            // Any culture name that matches none of the three strings falls back to NomePortugues.
            if (System.Globalization.CultureInfo.CurrentCulture.Name == "pt-br")
            {
                return traducoesNome.NomePortugues;
            }
            else if (System.Globalization.CultureInfo.CurrentCulture.Name == "es-AR")
            {
                return traducoesNome.NomeEspanhol;
            }
            else if (System.Globalization.CultureInfo.CurrentCulture.Name == "en-US")
            {
                return traducoesNome.NomeIngles;
            }
            return traducoesNome.NomePortugues;
        }

        /// <summary>
        /// Método para carregar as descrições do tipo de alarme.
        /// </summary>
        private string CarregarDescricaoTipoAlarme(IdentidadeAlarme identidade)
        {
            // Checks against three factory identities and writes the Descricao property directly.
            // For any other identity nothing is written, so the method returns whatever Descricao
            // already held, which is null when called from the constructor.
            if (identidade == FabricaIdentidadeAlarmeFertil.RpmMaximo)
            {
                Descricao = "Doses altas, diminua a velocidade";
            }
            else if (identidade == FabricaIdentidadeAlarmeFertil.PerdaSinalGps)
            {
                Descricao = "Perda de Sinal GPS.";
            }
            else if (identidade == FabricaIdentidadeAlarmeFertil.MotorParado)
            {
                Descricao = "Verifique Imediatamente.";
            }
            return Descricao;
        }
        #endregion

    }
}
