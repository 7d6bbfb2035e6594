namespace NortaRel.Network.Signaling;

/// <summary>
/// Control-channel message that asks the peer to move the session to a new network route
/// (answerer side after a network change). Serialised as
/// <c>{"type":"route_migration_request","reason":...,"epoch":...}</c>; the receiver dispatches on
/// <c>type</c> and reads <c>reason</c>.
/// </summary>
internal sealed record RouteMigrationRequestMessage<TType, TReason, TEpoch>(TType type, TReason reason, TEpoch epoch);
