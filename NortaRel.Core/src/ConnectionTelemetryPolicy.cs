/*
 * Filters connection telemetry before it is recorded: Admit checks an event name against a fixed
 * allowlist and spends a per-instance budget, while the two static helpers clean a free-text
 * reason and parse a space-separated key=value string into allowlisted fields. Admit keeps its
 * counters behind a lock, so it can be called from several threads; the helpers keep no state.
 * Nothing in the class resets the counters, so one instance's budget covers its whole lifetime.
 */
using System.Collections.Generic;
using System.Linq;

namespace NortaRel.Core;

/// <summary>
/// Allowlists and bounds connection telemetry: only known events and fields
/// pass, with per-class event budgets and bounded field values.
/// </summary>
internal sealed class ConnectionTelemetryPolicy
{
    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive, so "Connection_Sample" is not admitted.
    /// </summary>
    private static readonly HashSet<string> Events = new(new[]
    {
        "video_recovery_requested", "video_recovery_result", "input_ack_recovery", "connection_log_link", "stale_ice_state_ignored", "stale_peer_state_ignored",
        "connection_attempt_start", "connection_attempt_end", "connection_exception", "connection_cancelled", "peer_connection_create_start", "peer_connection_created", "path_selection", "well_known_port_bind", "well_known_port_fallback", "sticky_port_bind", "sticky_port_fallback",
        "fork_incoming_prepare", "incoming_transport_ready", "incoming_transport_prepare_failed", "incoming_transport_reused",
        "incoming_transport_stale",
        "offer_create_start", "offer_local_description_set", "offer_post_start", "offer_post_end", "invite_end",
        "answer_wait_start", "answer_wait_grace_start", "answer_wait_end", "answer_create_start", "answer_local_description_set", "answer_post_start", "answer_post_end",
        "remote_description_set_start", "remote_description_set", "signaling_state", "ice_gathering_state", "ice_connection_state", "peer_connection_state", "ice_gathering_wait_start", "ice_gathering_wait_end",
        "ice_candidate_local", "ice_candidate_remote", "prewarmed_candidates_replayed", "nat_mapping_start", "nat_mapping_reused", "nat_mapping_end", "nat_mapping_release", "udp_punch_start", "udp_mapping", "udp_plan", "udp_punch_end",
        "tcp_ice_window_start", "tcp_ice_window_end", "tcp_punch_scheduled", "tcp_punch_start", "tcp_punch_end", "tcp_plan", "tcp_socket_end", "tcp_mapping_released", "ice_check_snapshot", "dtls_connected", "dtls_failed",
        "ice_path_nominated", "transport_selected", "relay_path_rejected", "datachannel_wait_end", "transport_terminal_deferred", "datachannel_opened", "control_channel_ready",
        "ice_restart_start", "ice_restart_end", "ice_restart_skipped", "terminal_path_recovery", "route_migration_requested", "ice_disconnected_probe_sent", "ice_disconnected_recovered", "ice_disconnected_grace_extended", "ice_disconnected_terminal",
        "disconnect_fired", "active_path_changed", "tcp_black_hole_teardown", "early_dead_path_teardown", "ghost_session_teardown", "terminal_transport_snapshot", "nat_behavior", "first_video_rtp_packet", "first_video_render_ack",
        "connection_sample"
    }, StringComparer.Ordinal);

    /// <summary>
    /// Keys accepted by SanitizeFields; any detail key outside this set is dropped without notice.
    /// </summary>
    private static readonly HashSet<string> Fields = new(new[]
    {
        "armed","socket_ready","tx_frame_age_ms","reinitialized","probes","sockets","responses","conn_uuid","generation","stale_epoch","current_epoch","age_ms","gather","max_ms","reason","result","state","type","family","protocol","priority","action","address","port","related_address","related_port","tcptype","local_type","remote_type","local_family","remote_family","route_family","pair_priority","pair","checks_sent","nominated","cand_local","cand_remote","pairs","waiting","in_progress","succeeded","failed","pairs_udp","pairs_tcp","req_received","pairs_v4","pairs_v6","nominated_proto","pairs_ok_udp","pairs_ok_tcp","local_host","local_srflx","local_prflx","local_relay","local_v4","local_v6","remote_host","remote_srflx","remote_prflx","remote_relay","remote_v4","remote_v6","remote_queued","remote_applied","remote_flushed","success","last_stage","total_ms","elapsed_ms","timeout_ms","timeout_s","deadline_ms","grace_ms","grace_s","dtls_ms","since_ice_ms","sdp_bytes",
        "attempt","preferred_count","bind","tcp_bind","tcp_bind_family","remote_local_family","remote_public_family","transport","method","local_port","ext_port","candidate_injected","ip_source","external_family","external_ip","router_ip","well_known_port","udp_port","tcp_port","prewarmed","count","sticky_port","calm_pacing","prefer_tcp","hedge_ms","nat_type","nat_mapping","nat_filtering","remote_nat_type","remote_mapping","remote_filtering","mapping","filtering","port_primary","port_alternate","mode","listener","mapped","local_endpoint","peer_endpoint","public_endpoint","register_ms","plan_ms","sync_ms","socket_ms","origin","fallback_delay_ms",
        "role","control","label","direct_p2p","ice_type","network_available","rtt_ms","pc","ice","control_dc","input_move_dc","input_high_dc","file_dc","tcp_queue_bytes","tcp_queue_age_ms","tcp_dropped","tcp_send_failures","health",
        "local_ip","remote_ip","local_udp_port","local_tcp_port","ice_connected_ms","dtls_connected_ms","control_open_ms","first_rtp_ms",
        "inbound_rtp_age_ms","inbound_data_age_ms","pong_age_ms",
        "rtp_age_ms","data_age_ms","control_open_age_ms","inbound_age_ms","connected_age_ms","probe_age_ms","timeouts","inflight","retrans","pacer_ms","pacer_packets","pacer_drop_stale","pacer_drop_full","tcp_priority_bytes","trigger","proactive","control_alive","media_fresh","sample",
        "tcp_send_timeout_ms","direct_tcp_close_reason","direct_tcp_close_error","tcp_state","tcp_mss","tcp_rtt_ms","tcp_inflight_bytes","tcp_cwnd_bytes","tcp_snd_wnd_bytes","tcp_rcv_wnd_bytes","tcp_bytes_out","tcp_bytes_in","tcp_retrans_bytes","tcp_fast_retrans","tcp_dup_acks","tcp_timeout_episodes","tcp_syn_retrans"
    }, StringComparer.Ordinal);

    // Connection samples are admitted at most once every 30 s.
    private long _lastSampleMs = -30_000;
    /// <summary>
    /// Admitted events outside the critical set; capped at 160.
    /// </summary>
    private int _normal;
    /// <summary>
    /// Admitted critical events; capped at 32, which with the 160 normal ones makes up
    /// MaximumEvents.
    /// </summary>
    private int _critical;
    private readonly object _sync = new();

    internal const int MaximumEvents = 192;

    internal bool Admit(string name, long elapsedMs)
    {
        // Unknown names return before the lock and consume no budget.
        if (!Events.Contains(name))
            return false;

        lock (_sync)
        {
            if (name == "connection_sample")
            {
                // Because _lastSampleMs starts at -30,000, a first sample at elapsed 0 passes (0 -
                // (-30,000) = 30,000). Samples at 0, 20,000 and 30,000 ms admit the first and
                // third.
                if (elapsedMs - _lastSampleMs < 30_000)
                    return false;
                // The timestamp is stored before the budget check below, so a sample turned away
                // by the normal budget still starts a new 30 s window.
                _lastSampleMs = elapsedMs;
            }

            // Critical events draw on their own budget, so a flood of routine events cannot crowd
            // out records of recovery and teardown outcomes.
            bool critical = name is "video_recovery_requested" or
                "video_recovery_result" or "input_ack_recovery" or "ice_check_snapshot" or "tcp_ice_window_end" or
                "connection_attempt_end" or "terminal_path_recovery" or "udp_punch_end" or
                "tcp_punch_end" or "tcp_socket_end" or "dtls_failed" or "disconnect_fired" or
                "terminal_transport_snapshot" or "ice_restart_end";
            if (critical)
            {
                if (_critical >= 32)
                    return false;
                _critical++;
            }
            else if (_normal >= 160)
            {
                return false;
            }
            else
            {
                _normal++;
            }
            return true;
        }
    }

    /// <summary>
    /// Keeps at most the first 96 characters and maps each character outside ASCII letters, digits
    /// and "_.:/+,-[]" to '_', so "ice failed!" becomes "ice_failed_" with its length unchanged.
    /// </summary>
    internal static string NormalizeReason(string reason) =>
        new(reason.Take(96).Select(c =>
            char.IsAsciiLetterOrDigit(c) || "_.:/+,-[]".Contains(c, StringComparison.Ordinal) ? c : '_').ToArray());

    internal static Dictionary<string, string> SanitizeFields(string? details)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(details))
            return fields;

        foreach (var part in details.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit counts accepted fields only; skipped parts do not use up any of the 48
            // slots.
            if (fields.Count >= 48)
                break;
            int equals = part.IndexOf('=', StringComparison.Ordinal);
            // Skips parts with no '=' and parts whose key is empty, such as "=5".
            if (equals <= 0)
                continue;
            // Splits at the first '='; a value holding another '=' is then rejected by the
            // character check.
            string key = part[..equals];
            string value = part[(equals + 1)..];
            // Empty values and values longer than 96 characters are dropped rather than truncated.
            if (!Fields.Contains(key) || value.Length is > 96 or 0)
                continue;
            // Unlike NormalizeReason, a value with any disallowed character is discarded whole.
            // Example: "rtt_ms=42 foo=1 reason=a b" keeps rtt_ms=42 and reason=a, drops foo as
            // unknown, and skips "b" for lacking '='.
            if (value.Any(c => !char.IsAsciiLetterOrDigit(c) && !"_.:/+,-[]".Contains(c, StringComparison.Ordinal)))
                continue;
            // A repeated key overwrites the earlier value without taking another slot.
            fields[key] = value;
        }

        return fields;
    }
}
