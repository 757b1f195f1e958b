/*
 * Builds a fixed display record for one alarm occurrence. The constructor turns an alarm identity
 * into a name text and a priority text, and turns a DateTime into separate date and time strings.
 * IdentificarAlarme picks one of two lookup tables by the identity's application type:
 * IdentificarAlarmeFertil for Fertil and IdentificarAlarmeVeiculo for Navegacao. Each table fills
 * the out strings from StringsFertil. Equality and hashing use the resulting strings plus the
 * AlarmeResumido flag, so two records built from the same alarm at the same second compare equal.
 */
using System;
using Solribex.Mathematics.Model.TimeDate;


namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base
{
    using Cadastro = Solribex.Maquina.Cadastro;

    /// <summary>
    /// Every property of this readonly struct is set once, in the constructor. A default(AlarmData)
    /// has null strings and a null session identity, because only the constructor fills them.
    /// </summary>
    public readonly struct AlarmData : IEquatable<AlarmData>
    {
        public AlarmData(Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados.IdentidadeAlarme identidadeAlarme,DateTime date, bool alarmeResumido, Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados.IdentidadeSessaoDeTrabalho identidadeSessaoDeTrabalho)
        {
            // Runs first so the two out strings can be copied into the get-only properties. An
            // identity whose type or value is in neither table leaves both strings empty.
            IdentificarAlarme(identidadeAlarme, out string name, out string prioridade);

            Name = name;
            Prioridade = prioridade;

            // A null session identity is replaced by a newly created one, so records made through
            // this constructor never hold null here.
            IdentidadeSessaoDeTrabalho = identidadeSessaoDeTrabalho ?? new Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados.IdentidadeSessaoDeTrabalho();
            // Day, month and year are zero-padded in that fixed order: day 5 and month 3 give
            // "05/03/" followed by a four-digit year. The order is written here and not taken from
            // a culture pattern.
            Date = $"{date.Day:00}/{date.Month:00}/{date.Year:0000}";
            // Uses a 24-hour clock with seconds, because DateTime.Hour runs 0–23. Hour 7, minute
            // 4, second 9 gives "07:04:09", so two occurrences one second apart differ in Time.
            Time = $"{date.Hour:00}:{date.Minute:00}:{date.Second:00}";
            AlarmeResumido = alarmeResumido;
        }

        public Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados.IdentidadeSessaoDeTrabalho IdentidadeSessaoDeTrabalho { get; }
        public string Name { get; }
        public string Date { get; }
        public string Time { get; }
        public string Prioridade { get; }
        public bool AlarmeResumido { get; }

        /// <summary>
        /// Both operators delegate to Equals(AlarmData), so they compare member by member.
        /// </summary>
        public static bool operator ==(AlarmData left, AlarmData right) => left.Equals(right);

        public static bool operator !=(AlarmData left, AlarmData right) => !(left == right);

        public override bool Equals(object obj) => obj is AlarmData other && Equals(other);

        /// <summary>
        /// Hashes the same five members that Equals compares, so equal records always share a hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Name, Date, Time, Prioridade, AlarmeResumido);

        //esse método é para fazer a comparação de um objeto para outro 
        public bool Equals(AlarmData other)
        {
            // The strings are compared ordinally and IdentidadeSessaoDeTrabalho is not compared.
            // Records from different work sessions with the same name, priority, date, time and
            // flag are therefore equal.
            return Name == other.Name &&
                   Date == other.Date &&
                   Time == other.Time &&
                   Prioridade == other.Prioridade &&
                   AlarmeResumido == other.AlarmeResumido;
        }

        /// <summary>
        /// Identificar o alarme pelo identidade alarme 
        /// caso seja FERTIL, identifica pelos alarmes do fertil;
        /// se for Navegacao, identifica pelos alarmes do veiculo
        /// </summary>
        private void IdentificarAlarme(Mensagens.ModuloControlador.Alarmes.Dados.IdentidadeAlarme identidadeAlarme, out string name, out string prioridade)
        {
            // These defaults are what remain for any application type other than Fertil or
            // Navegacao, since neither branch runs.
            name = string.Empty;
            prioridade = string.Empty;

            // The type must be checked before Valor is read, because the same numeric Valor names
            // different alarms in the two tables.
            if (identidadeAlarme.IdentidadeTipoAplicacao == Cadastro.ServicoAplicacao
                .DominioControlador.ModuloBase.TiposAplicacao.FabricaIdentidadeTipoAplicacao.Fertil)//é FERTIL
            {
                IdentificarAlarmeFertil(identidadeAlarme, out name, out prioridade);
            }
            else if (identidadeAlarme.IdentidadeTipoAplicacao == Cadastro.ServicoAplicacao.
                DominioControlador.ModuloBase.TiposAplicacao.FabricaIdentidadeTipoAplicacao.Navegacao)//é Navegacao
            {
                IdentificarAlarmeVeiculo(identidadeAlarme, out name, out prioridade);
            }

        }

        /// <summary>
        /// Switches directly on the raw int Valor, unlike the Fertil table, which casts to an enum.
        /// Values with no case, such as 9 or anything above 11, leave both strings empty.
        /// </summary>
        private void IdentificarAlarmeVeiculo(Mensagens.ModuloControlador.Alarmes.Dados.IdentidadeAlarme identidadeAlarme
            , out string name, out string prioridade)
        {
            name = string.Empty;
            prioridade = string.Empty;

            // Cases 1, 2, 3 and 4 give AlarmePrioridade; 5, 6, 7 and 10 give ErroPrioridade; 0, 8
            // and 11 give InformacaoPrioridade.
            switch (identidadeAlarme.Valor)
            {
                case 2:
                    name = StringsFertil.AlarmDefinitionsVeiculoVelocidadeMinima;
                    prioridade = StringsFertil.AlarmePrioridade;
                    break;
                case 1:
                    name = StringsFertil.AlarmDefinitionsVeiculoVelocidadeMaxima;
                    prioridade = StringsFertil.AlarmePrioridade;
                    break;
                case 3:
                    name = StringsFertil.AlarmDefinitionsVeiculoVelocidadeAngularMaxima;
                    prioridade = StringsFertil.AlarmePrioridade;
                    break;
                case 7:
                    name = StringsFertil.AlarmDefinitionsVeiculoDesvioTrajetoria;
                    prioridade = StringsFertil.ErroPrioridade;
                    break;
                case 10:
                    name = StringsFertil.AlarmDefinitionsVeiculoPerdaDeSinalGPS;
                    prioridade = StringsFertil.ErroPrioridade;
                    break;
                case 0:
                    name = StringsFertil.AlarmDefinitionsVeiculoBandeira;
                    prioridade = StringsFertil.InformacaoPrioridade;
                    break;
                case 8:
                    name = StringsFertil.AlarmDefinitionsVeiculoSistemaCalibrado;
                    prioridade = StringsFertil.InformacaoPrioridade;
                    break;
                case 11:
                    name = StringsFertil.AlarmDefinitionsVeiculoMudaSolucaoGps;
                    prioridade = StringsFertil.InformacaoPrioridade;
                    break;
                case 4:
                    name = StringsFertil.AlarmDefinitionsVeiculoTempoProcessamento;
                    prioridade = StringsFertil.AlarmePrioridade;
                    break;
                case 6:
                    name = StringsFertil.AlarmDefinitionsVeiculoPilotoNaoCalibrado;
                    prioridade = StringsFertil.ErroPrioridade;
                    break;
                case 5:
                    name = StringsFertil.AlarmDefinitionsVeiculoPilotoSemComunicacao;
                    prioridade = StringsFertil.ErroPrioridade;
                    break;
            }
        }
        /// <summary>
        /// Casts Valor to IdentidadeAlarmeFertil and maps each listed member to a text and a
        /// priority. An enum member with no case, or a Valor outside the enum, leaves both strings
        /// empty.
        /// </summary>
        private void IdentificarAlarmeFertil(Mensagens.ModuloControlador.Alarmes.Dados.IdentidadeAlarme identidadeAlarme, out string name, out string prioridade)
        {
            name = string.Empty;
            prioridade = string.Empty;

            // CapacidadeTanque1 and DoseRealErro are the only alarms in either table that give
            // AvisoPrioridade. RpmMaximo, RpmMinimo and ProfundidadeMinima give AlarmePrioridade.
            // SistemaCalibrado, TanqueAbastecido and MudarSolucaoGPS give InformacaoPrioridade.
            // Every other listed member gives ErroPrioridade.
            switch ((Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil)identidadeAlarme.Valor)
            {
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.CapacidadeTanque1:
                    name = StringsFertil.AlarmDataCapacidadeTanque1;
                    prioridade = StringsFertil.AvisoPrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.RpmMaximo:
                    name = StringsFertil.AlarmDataRPMMaxAlc;
                    prioridade = StringsFertil.AlarmePrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.RpmMinimo:
                    name = StringsFertil.AlarmDataRPMMinimoAlc;
                    prioridade = StringsFertil.AlarmePrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.MotorParado:
                    name = StringsFertil.AlarmDataMotorParado;
                    prioridade = StringsFertil.ErroPrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.ValvulaNaoFecha:
                    name = StringsFertil.AlarmDataValvulaNaoFecha;
                    prioridade = StringsFertil.ErroPrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.MotorSemComunicacao:
                    name = StringsFertil.AlarmDataMotorSemComunicacao;
                    prioridade = StringsFertil.ErroPrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.BobinaDesconectada:
                    name = StringsFertil.AlarmDataBobinaDesconectada;
                    prioridade = StringsFertil.ErroPrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.DoseRealErro:
                    name = StringsFertil.AlarmDataDoseRealErro;
                    prioridade = StringsFertil.AvisoPrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.SistemaCalibrado:
                    name = StringsFertil.AlarmDataSistemaCalibrado;
                    prioridade = StringsFertil.InformacaoPrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.TanqueAbastecido:
                    name = StringsFertil.AlarmDataTanqueAbastecido;
                    prioridade = StringsFertil.InformacaoPrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.PerdaSinalGps:
                    name = StringsFertil.AlarmDataPerdaSinalGPS;
                    prioridade = StringsFertil.ErroPrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.MudarSolucaoGPS:
                    name = StringsFertil.AlarmDataMudarSolucaoGPS;
                    prioridade = StringsFertil.InformacaoPrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.AduboNaoAtivo:
                    name = StringsFertil.AlarmDataAduboNaoAtivo;
                    prioridade = StringsFertil.ErroPrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.ErroSensorRPM:
                    name = StringsFertil.AlarmDataErroSensorRPM;
                    prioridade = StringsFertil.ErroPrioridade;
                    break;
                case Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes.IdentidadeAlarmeFertil.ProfundidadeMinima:
                    name = StringsFertil.AlarmDataProfundidadeMinimaAlc;
                    prioridade = StringsFertil.AlarmePrioridade;
                    break;
            }
        }
    }
}
