namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base
{
    /// <summary>
    /// Classe estática para armazenar prioridades.
    /// </summary>
    public static class PrioridadesAlarmes
    {
        /// <summary>
        /// Prioridade alta.
        /// </summary>
        public static string AltaPrioridade => "Alta Prioridade";
        /// <summary>
        /// Prioridade média. 
        /// </summary>
        public static string MediaPrioridade => "Média Prioridade";
        /// <summary>
        /// Prioridade baixa.
        /// </summary>
        public static string BaixaPrioridade => "Baixa Prioridade";
    }
}
