/*
 * Immutable record struct describing one ICE path by local and remote address, port, candidate
 * types, protocol and family.
 */
namespace NortaRel.Services;

internal readonly record struct NominatedIcePathSnapshot(
    string LocalIp,
    int LocalPort,
    string RemoteIp,
    int RemotePort,
    string Protocol,
    string Family,
    string LocalType,
    string RemoteType);
