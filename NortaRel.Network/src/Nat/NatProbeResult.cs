using System.Net;

namespace NortaRel.Network.Nat;

/// <summary>
/// Outcome of <see cref="NatTypeDetector"/>: the verdict, a one-line account of the evidence, and
/// the public endpoints the first and second STUN destinations saw (null when one did not answer).
/// </summary>
internal sealed record NatProbeResult(NatType Type, string Detail, IPEndPoint? PublicA, IPEndPoint? PublicB);
