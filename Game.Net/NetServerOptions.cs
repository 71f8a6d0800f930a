using System.Net;

namespace Game.Net
{
    /// <summary>
    /// Opções do servidor UDP.
    /// <para>
    /// Com a simulação de rede ativa, os clientes ligam-se ao proxy de simulação, que escuta em
    /// <see cref="BindAddress"/>:<see cref="Port"/> e reencaminha para o socket real em loopback.
    /// </para>
    /// </summary>
    /// <param name="Port">Porta UDP pública; <c>0</c> deixa o sistema escolher.</param>
    /// <param name="BindAddress">Endereço em que se escuta (o socket real, ou o proxy com a simulação ativa);
    /// <c>null</c> escuta só em loopback.</param>
    /// <param name="PublicAddress">Endereço anunciado aos clientes e exigido nos tickets; <c>null</c> usa
    /// <c>127.0.0.1:porta</c>.</param>
    /// <param name="Simulation">Condições de rede simuladas; <c>null</c> ou inativas deixam o tráfego direto.</param>
    /// <param name="SimulationSeed">Semente da simulação de rede; travada, a simulação repete-se.</param>
    /// <param name="TimeoutMs">Desligar um par que se cala há tanto tempo.</param>
    /// <param name="MaxBadPackets">Limite de pacotes inválidos por sessão.</param>
    /// <param name="MaxReliableQueue">Mensagens de gameplay pendentes por jogador.</param>
    public sealed record NetServerOptions(int Port, IPAddress? BindAddress = null, string? PublicAddress = null,
        NetworkConditions? Simulation = null, int SimulationSeed = 1, int TimeoutMs = NetDefaults.TimeoutMs,
        int MaxBadPackets = NetDefaults.MaxBadPackets, int MaxReliableQueue = NetDefaults.MaxReliableQueue);
}
