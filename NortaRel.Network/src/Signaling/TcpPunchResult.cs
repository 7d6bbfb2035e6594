using System.Net.Sockets;
using NortaRel.Network.Nat;

namespace NortaRel.Network.Signaling;

/// <summary>
/// Resultado do TCP simultaneous open hole punch.
/// </summary>
/// <param name="Success">Sucesso do punch.</param>
/// <param name="Reason">Motivo da falha/sucesso.</param>
/// <param name="ElapsedMs">Ms decorridos até o evento final (connect OK ou falha).</param>
/// <param name="LocalEndPoint">Endpoint local do socket que venceu (incluindo o NAT-mapped port se aplicável).</param>
/// <param name="PublicEndPoint">Endpoint público resolvido via STUN.</param>
/// <param name="PeerEndPoint">Endpoint remoto alcançado.</param>
internal readonly record struct TcpPunchResult(
    bool Success,
    string Reason,
    int ElapsedMs,
    string LocalEndPoint,
    string PublicEndPoint,
    string PeerEndPoint,
    TcpPunchPhases Phases,
    NatPortMapping.Result? NatMapping = null,
    int NatMappedLocalPort = 0,              // 0 = porta aleatória do socket
    int Attempt = 0,                         // índice da tentativa no ciclo retry
    string Mode = "");                       // modo do plano de punch (ex.: "sequential")
