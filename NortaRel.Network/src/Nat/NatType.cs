namespace NortaRel.Network.Nat;

/// <summary>
/// Verdict of the NAT type probe. FullCone and Restricted are the cone kinds the classic probe
/// tells apart, ConeNat a cone whose filtering was not told apart; Symmetric maps each destination
/// to its own public port; SymmetricUdpFw is a symmetric firewall without NAT; UdpBlocked means no
/// STUN reply came back at all.
/// </summary>
internal enum NatType
{
    Unknown,
    OpenInternet,
    FullCone,
    Restricted,
    ConeNat,
    Symmetric,
    SymmetricUdpFw,
    UdpBlocked,
}
