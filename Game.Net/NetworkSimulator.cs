/*
 * Decides per packet whether it is dropped, delivered once or delivered twice, and the absolute
 * time of each delivery. All randomness comes from one seeded Random, drawn in order: loss, delay,
 * duplicate check, then a second delay. Outcomes therefore depend on the seed and on the order of
 * Schedule calls.
 */
namespace Game.Net
{
    /// <summary>
    /// Decide, pacote por pacote, quando (ou se) cada um chega ao outro lado. Não toca em socket nenhum:
    /// é computável e testável sem rede.
    /// </summary>
    public sealed class NetworkSimulator
    {
        private NetworkConditions _conditions;
        private readonly Random _random;

        /// <param name="seed">Semente fixa: a mesma sequência de pacotes e instantes gera o mesmo destino.</param>
        public NetworkSimulator(NetworkConditions conditions, int seed)
        {
            _conditions = conditions;
            _random = new Random(seed);
        }

        /// <summary>
        /// Quantos instantes de entrega foram escritos em <paramref name="deliverAtMs"/> (0, 1 ou 2), nas
        /// primeiras posições. Cada instante é o momento em que o pacote deve ser entregue, e não um
        /// atraso a decrementar.
        /// </summary>
        /// <param name="sentAtMs">Instante da entrada do pacote, na base do temporizador da simulação.</param>
        public int Schedule(double sentAtMs, Span<double> deliverAtMs)
        {
            // Checked on every call, even when only one slot would be written.
            if (deliverAtMs.Length < 2)
                throw new ArgumentException("The span must hold at least 2 delivery times.",
                    nameof(deliverAtMs));

            // Condição zero não toca no RNG: o pacote sai no instante em que entrou.
            if (!_conditions.IsActive)
            {
                deliverAtMs[0] = sentAtMs;
                return 1;
            }

            // NextDouble() * 100 lies in [0, 100), so LossPercent 0 never drops a packet and
            // LossPercent 10 drops about one in ten. A dropped packet consumes no further draws.
            if (_random.NextDouble() * 100 < _conditions.LossPercent)
                return 0;

            // For example, OneWayMs 50, JitterMs 10 and a draw of 0.75 give a delay of 50 + 0.5 ×
            // 10 = 55 ms, added to sentAtMs.
            deliverAtMs[0] = sentAtMs + NextDelay();

            // The copy gets its own independent delay, so it may arrive before the original.
            if (_random.NextDouble() * 100 < _conditions.DuplicatePercent)
            {
                deliverAtMs[1] = sentAtMs + NextDelay();
                return 2;
            }
            return 1;
        }

        /// <summary>Latência de um sentido, com o jitter sorteado em [-1, 1], nunca negativa.</summary>
        private double NextDelay() => Math.Max(0, _conditions.OneWayMs
            + (_random.NextDouble() * 2 - 1) * _conditions.JitterMs);
    }
}
