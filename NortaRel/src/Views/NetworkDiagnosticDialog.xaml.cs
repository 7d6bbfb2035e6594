/*
 * Shows a text report of the network state in a window and lets the user copy it. The constructor
 * renders the result it is given at once. If that result is missing or lacks both public
 * endpoints, it starts a background detection that caches the fresh result and renders again.
 * Every render goes through Refresh, which rebuilds the report from the fields and stores it for
 * copying. Closing the window cancels a pending detection.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Controls = System.Windows.Controls;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using MediaColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
using JsonSerializer = System.Text.Json.JsonSerializer;
using SerialJsonElement = System.Text.Json.JsonElement;
using FileSystemInfo = System.IO.FileSystemInfo;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaBrush = System.Windows.Media.Brush;

namespace NortaRel.Views
{
    /// <summary>
    /// Modal simples que mostra um resumo do estado atual da rede (NAT,
    /// IP publico, ID local) e oferece "Copiar" pra colar em uma
    /// mensagem de suporte.
    /// </summary>
    internal sealed partial class NetworkDiagnosticDialog : Window
    {
        private readonly string _myId;
        private readonly string _mapping;
        private readonly string _filtering;
        /// <summary>
        /// Starts as the result passed in and is replaced once by the background detection when it
        /// completes.
        /// </summary>
        private global::NortaRel.Network.Nat.NatProbeResult _result;
        /// <summary>
        /// Only created when a background detection is started and stays null otherwise, hence the
        /// null-conditional calls in OnClosed.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Last rendered report, kept so the copy handler copies exactly the text shown in DiagBox.
        /// </summary>
        private string _diagText = "";

        internal NetworkDiagnosticDialog(
            global::NortaRel.Network.Nat.NatProbeResult lastResult,
            string myId,
            string mapping = null,
            string filtering = null)
        {
            InitializeComponent();
            Services.WindowIconService.Apply(this);
            _myId = myId;
            _mapping = mapping;
            _filtering = filtering;
            _result = lastResult;
            // Renders immediately with whatever was passed, so a null result shows the in-progress
            // text until detection finishes.
            this.Refresh();

            if (NeedsRedetect(_result))
            {
                _cts = new CancellationTokenSource();
                _ = DetectInBackgroundAsync(_cts.Token);
            }
        }

        /// <summary>
        /// Re-detects when there is no result or when neither public endpoint is known; a result
        /// with only PublicA set, for example, is kept as is.
        /// </summary>
        private static bool NeedsRedetect(global::NortaRel.Network.Nat.NatProbeResult r)
            => r is null || (r.PublicA is null && r.PublicB is null);

        private async Task DetectInBackgroundAsync(CancellationToken ct)
        {
            try
            {
                // ConfigureAwait(true) resumes on the window's dispatcher, which Refresh needs
                // because it writes to DiagBox.
                var fresh = await global::NortaRel.Network.Nat.NatTypeDetector.DetectAsync(ct).ConfigureAwait(true);
                global::NortaRel.Network.Nat.NatTypeDetector.SaveCached(fresh);

                // The fresh result is cached even if the window closed in the meantime; only the
                // on-screen update is skipped, since OnClosed has cancelled the token.
                if (ct.IsCancellationRequested)
                    return;

                _result = fresh;
                this.Refresh();
            }
            catch (OperationCanceledException)
            {
                // A janela pode ter sido fechada antes do probe terminar.
            }
        }

        private void Refresh()
        {
            _diagText = BuildDiagnosticText(_result, _myId, _mapping, _filtering);
            DiagBox.Text = _diagText;
        }

        private static string BuildDiagnosticText(
            global::NortaRel.Network.Nat.NatProbeResult r,
            string myId,
            string mapping,
            string filtering)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== NortaRel - Diagnostico de Rede ===");
            sb.AppendLine($"Data: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"App:  v{AppVersion()}");
            sb.AppendLine($"OS:   {Environment.OSVersion.VersionString}");
            sb.AppendLine($"ID:   {myId ?? "-"}");
            sb.AppendLine();

            // A null result means detection is still pending, so the report stops after the header
            // with a waiting notice.
            if (r is null)
            {
                sb.AppendLine("Status: verificacao de rede em andamento...");
                sb.AppendLine();
                sb.AppendLine("Aguarde alguns segundos.");
                return sb.ToString();
            }

            sb.AppendLine($"Tipo de NAT:    {r.Type}");
            sb.AppendLine($"Detalhe:        {r.Detail}");
            sb.AppendLine($"IP publico A:   {FormatEndpoint(r.PublicA)}");
            sb.AppendLine($"IP publico B:   {FormatEndpoint(r.PublicB)}");
            if (!string.IsNullOrWhiteSpace(mapping))
                sb.AppendLine($"Mapping RFC 5780: {mapping}");
            if (!string.IsNullOrWhiteSpace(filtering))
                sb.AppendLine($"Filtering RFC 5780: {filtering}");

            // When the detector says Symmetric but the RFC 5780 mapping evidence makes the
            // effective type Cone, a note flags the disagreement; the interpretation below still
            // follows r.Type.
            if (r.Type == global::NortaRel.Network.Nat.NatType.Symmetric)
            {
                if (global::NortaRel.Core.NatMappingEvidencePolicy.EffectiveNatType(r.Type.ToString(), mapping) == "Cone")
                    sb.AppendLine("Testes divergentes: RFC 5780 indica mapeamento independente do destino.");
            }
            sb.AppendLine();
            sb.AppendLine("Interpretacao:");
            sb.AppendLine(InterpretationFor(r.Type));

            return sb.ToString();
        }

        private static string FormatEndpoint(IPEndPoint ep)
            => ep is null ? "(verificando...)" : ep.ToString();

        /// <summary>
        /// Four types share the same positive text, and any value not listed gets the unknown text.
        /// </summary>
        private static string InterpretationFor(global::NortaRel.Network.Nat.NatType type) => type switch
        {
            global::NortaRel.Network.Nat.NatType.OpenInternet => Services.Strings.NatInterpOk,
            global::NortaRel.Network.Nat.NatType.ConeNat => Services.Strings.NatInterpOk,
            global::NortaRel.Network.Nat.NatType.FullCone => Services.Strings.NatInterpOk,
            global::NortaRel.Network.Nat.NatType.Restricted => Services.Strings.NatInterpOk,
            global::NortaRel.Network.Nat.NatType.Symmetric => Services.Strings.NatInterpSymmetric,
            global::NortaRel.Network.Nat.NatType.UdpBlocked => Services.Strings.NatInterpUdpBlocked,
            _ => Services.Strings.NatInterpUnknown
        };

        private static string AppVersion()
        {
            // Falls back to "?" when the assembly has no version or when reading it throws one of
            // the two caught exceptions.
            try { return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?"; }
            catch (InvalidOperationException) { return "?"; }
            catch (System.Security.SecurityException) { return "?"; }
        }

        private void OnCopy(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(_diagText);
                CopyBtn.Content = Services.Strings.NetDiagCopiedMsg;
                // A successful copy disables the button so its confirmation text stays; a failed
                // copy leaves it enabled.
                CopyBtn.IsEnabled = false;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Clipboard pode falhar em sessões headless/RDP — silencia.
            }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling lets a detection that is still running skip its final Refresh on the
            // closed window.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            base.OnClosed(e);
        }
    }
}
