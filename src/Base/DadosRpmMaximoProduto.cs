/*
 * Holds one product entry, identified by IndiceProduto and Nome, together with its
 * DadosRpmMaximoSecao entries in Secoes. Changes to the two scalar properties raise
 * PropertyChanged using the shared cached arguments. Sections flagged SecaoGlobal are kept apart
 * from the rest: SecoesReais and ObterSecaoPelaIdentidade see only the non-global ones, and
 * ObterSecaoGlobal sees only global ones.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

using PropertyChanged;

using System.ComponentModel;
using System.Collections.Generic;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base
{
    /// <summary>
    /// IndiceProduto and Nome are required, so every object initializer must set both.
    /// </summary>
    public class DadosRpmMaximoProduto : INotifyPropertyChanged
    {
        #region Campos

        private int _indiceProduto;
        private string _nome;

        #endregion Campos


        #region Eventos

        /// <inheritdoc />
        public event PropertyChangedEventHandler? PropertyChanged;

        #endregion Eventos


        #region Propriedades

        /// <summary> Indice a referência da posição onde o produto se encontra </summary>
        public required int IndiceProduto
        {
            get => _indiceProduto;
            set
            {
                if (_indiceProduto == value)
                {
                    return;
                }

                _indiceProduto = value;
                OnPropertyChanged(PropertyChangedEventArgsCache.IndiceProduto);
            }
        }

        /// <summary> Nome do produto </summary>
        public required string Nome
        {
            get => _nome;
            set
            {
                if (string.Equals(_nome, value, StringComparison.Ordinal))
                {
                    return;
                }

                _nome = value;
                OnPropertyChanged(PropertyChangedEventArgsCache.Nome);
            }
        }

        public IEnumerable<DadosRpmMaximoSecao> SecoesReais
        {
            // Evaluated again on each enumeration, so it always reflects the current contents of
            // Secoes. Changes to Secoes raise no PropertyChanged for this property.
            get => Secoes.Where(s => !s.SecaoGlobal);
        }

        /// <summary>
        /// Searches only non-global sections and returns the first match by IdentidadeComponente
        /// equality. Returns null when nothing matches or Secoes is empty.
        /// </summary>
        public DadosRpmMaximoSecao? ObterSecaoPelaIdentidade(Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados.IdentidadeComponente identidadeComponente) =>
            SecoesReais.FirstOrDefault(secao => secao.IdentidadeComponente == identidadeComponente);

        /// <summary>
        /// When several sections are flagged SecaoGlobal, only the first in collection order is
        /// returned; when none is flagged, the result is null.
        /// </summary>
        public DadosRpmMaximoSecao? ObterSecaoGlobal() =>
            Secoes.FirstOrDefault(secao => secao.SecaoGlobal);

        /// <summary>
        /// Get-only and created empty, so the collection instance never changes. Sections are added
        /// and removed through it, and those edits are reported by its own CollectionChanged.
        /// </summary>
        public ObservableCollection<DadosRpmMaximoSecao> Secoes { get; } = [];

        #endregion Propriedades


        #region Metodos

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

        #endregion Metodos
    }
}
