/*
 * Holds the simulated round-trip latency, jitter, loss and duplication for local testing. IsActive
 * decides whether the server puts the proxy in front of its socket, and OneWayMs gives the
 * simulator its per-direction delay. FromFlags builds an instance from optional command-line
 * values, filling in defaults and rejecting out-of-range input.
 */
namespace Game.Net
{
    /// <summary>
    /// Condições de rede simuladas, para testar localmente latência, variação, perda e duplicação
    /// sem mudar o protocolo.
    /// </summary>
    /// <param name="RoundTripMs">Latência simulada (ida e volta), em milissegundos.</param>
    /// <param name="JitterMs">Variação máxima, para mais e para menos, em torno da metade da latência.</param>
    /// <param name="LossPercent">Porcentagem de pacotes descartados, 0 a 100.</param>
    /// <param name="DuplicatePercent">Porcentagem de pacotes duplicados, 0 a 100.</param>
    public sealed record NetworkConditions(double RoundTripMs, double JitterMs, double LossPercent,
                                           double DuplicatePercent)
    {
        /// <summary>Sem simulação: o tráfego segue direto.</summary>
        public static readonly NetworkConditions None = new(0, 0, 0, 0);

        /// <summary>Se alguma delas desvia o tráfego do caminho direto.</summary>
        public bool IsActive => RoundTripMs > 0 || JitterMs > 0 || LossPercent > 0 || DuplicatePercent > 0;

        /// <summary>Metade da ida e volta: o atraso de cada sentido.</summary>
        public double OneWayMs => RoundTripMs / 2;

        /// <summary>Lê e valida os flags da linha de comando; cada um ausente fica em zero.</summary>
        /// <param name="jitterMs">Quando ausente, é um décimo da latência.</param>
        /// <exception cref="ArgumentOutOfRangeException">Algum valor fora de onde faz sentido, citado pelo flag.</exception>
        public static NetworkConditions FromFlags(double? latencyMs, double? jitterMs, double? lossPercent,
                                                  double? duplicatePercent)
        {
            // Latency must lie in [0, 2000] ms.
            double latency = Checked(latencyMs ?? 0, 0, 2000, "--sim-latency");
            // Jitter defaults to a tenth of the latency and may not exceed half of it, which
            // equals OneWayMs. For example, latency 200 gives a default jitter of 20 and a maximum
            // of 100, so 100 ± 100 never needs clamping. With latency 0, only a jitter of 0
            // passes.
            double jitter = Checked(jitterMs ?? latency / 10, 0, latency / 2, "--sim-jitter");
            // Loss and duplication are each capped at 50 percent.
            double loss = Checked(lossPercent ?? 0, 0, 50, "--sim-loss");
            double duplicate = Checked(duplicatePercent ?? 0, 0, 50, "--sim-dup");
            return new NetworkConditions(latency, jitter, loss, duplicate);
        }

        private static double Checked(double value, double min, double max, string flag)
        {
            // Written as negated comparisons so that NaN fails both tests and throws rather than
            // passing as a valid value.
            if (!(value >= min) || !(value <= max))
                throw new ArgumentOutOfRangeException(flag, value, $"{flag} must be between {min} and {max}.");
            return value;
        }
    }
}
