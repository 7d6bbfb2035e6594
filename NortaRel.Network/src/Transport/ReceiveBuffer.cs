using System.Security.Cryptography;
using NortaRel.Core;

namespace NortaRel.Network.Transport;

/// <summary>
/// Grava os chunks de um transfer recebido em <path>.part e renomeia para <path> ao concluir.
/// Sem buffering em memoria do arquivo inteiro.
/// </summary>
internal sealed class ReceiveBuffer : IDisposable
{
    private long _written;
    private uint _nextChunkIndex;
    private AtomicUploadTarget? _target;
    private bool _closed;
    private bool _committed;

    public string Path { get; }
    public long Expected { get; }

    /// <summary>Instante UTC do último chunk gravado ou partida da transferência. Usado pelo watchdog para expirar rendezvous que gotejam indefinidamente.</summary>
    public DateTime LastActivityUtc { get; private set; } = DateTime.UtcNow;

    private IncrementalHash? _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly object _lock = new();

    public ReceiveBuffer(string path, long size)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(size);
        Path = path;
        Expected = size;
        _target = AtomicUploadTarget.Create(path);
    }

    /// <summary>Bytes recebidos e confirmados (fechados) pelo buffer.</summary>
    public long Written { get { lock (_lock) return _written; } }

    /// <summary>True quando todos os <c>Expected</c> bytes foram recebidos.</summary>
    public bool IsComplete { get { lock (_lock) return _written == Expected; } }

    /// <summary>Escreve um chunk em ordem sequencial. Lança <see cref="InvalidDataException"/> se o chunk chegar fora de ordem (protocolo TCP garante ordem, mas o guard é defensivo).</summary>
    public void Write(uint chunkIndex, byte[] buf, int offset, int count)
    {
        lock (_lock) WriteLocked(chunkIndex, buf, offset, count);
    }

    /// <summary>Compatibilidade para testes/chamadas internas que já garantiram ordem pelo caller.</summary>
    public void Write(byte[] buf, int offset, int count)
    {
        // Uses the expected index, so the ordering check always passes and only the size check
        // applies.
        lock (_lock) WriteLocked(_nextChunkIndex, buf, offset, count);
    }

    private void WriteLocked(uint chunkIndex, byte[] buf, int offset, int count)
    {
        // Writes after finalize, abort or close are silently dropped instead of throwing.
        if (_closed || _target == null) return;
        // An out-of-order chunk aborts the whole transfer and deletes the temp file, so later
        // writes are ignored because _closed is set.
        if (chunkIndex != _nextChunkIndex)
        {
            AbortLocked();
            throw new InvalidDataException($"chunk fora de ordem: recebido={chunkIndex} esperado={_nextChunkIndex}");
        }
        // Written as _written > Expected - count so the bound check cannot overflow; e.g. Expected
        // 100, _written 90, count 20 gives 90 > 80 and aborts.
        if (count < 0 || _written > Expected - count)
        {
            AbortLocked();
            throw new InvalidDataException("transferencia excedeu o tamanho anunciado");
        }
        _target.Write(buf, offset, count);
        _hash!.AppendData(buf, offset, count);
        _written += count;
        _nextChunkIndex++;
        // Updated only on a successful write, so rejected or dropped chunks do not keep a transfer
        // alive.
        LastActivityUtc = DateTime.UtcNow;
    }

    /// <summary>Fecha o handle, valida checksum/tamanho e renomeia .part para o nome final. Retorna <c>true</c> somente se a validação completa passar.</summary>
    public bool FinalizeTransfer(string? expectedSha256 = null)
    {
        lock (_lock)
        {
            // Repeat calls return the first outcome without touching the file again.
            if (_closed) return _committed;
            _closed = true;
            var target = _target;
            // Fields are cleared before validation so a later Close or AbortLocked cannot abort a
            // committed target.
            _target = null;
            var hash = _hash;
            _hash = null;
            if (target == null || hash == null) return false;
            try
            {
                var bytesOnDisk = target.CloseForValidation();
                var actualSha256 = Convert.ToHexString(hash.GetHashAndReset());
                // The hash is disposed here on the normal path; the catch blocks dispose it
                // themselves because an exception can come before this line.
                hash.Dispose();
                // Both the disk size and the counted bytes must equal Expected; a zero-size
                // transfer passes when nothing was written.
                var sizeOk = bytesOnDisk == Expected && _written == Expected;
                // A blank expected hash skips the SHA check; any other value must be 64 hex
                // characters and match case-insensitively.
                var shaOk = string.IsNullOrWhiteSpace(expectedSha256) ||
                            (expectedSha256.Length == 64 && string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase));
                if (!sizeOk || !shaOk)
                {
                    target.Abort();
                    return false;
                }
                target.Commit();
                _committed = true;
                return true;
            }
            catch (IOException)
            {
                target.Abort();
                hash.Dispose();
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                target.Abort();
                hash.Dispose();
                return false;
            }
        }
    }

    private void AbortLocked()
    {
        // Idempotent; once finalized or aborted, the target is already null and is never aborted
        // twice.
        if (_closed) return;
        _closed = true;
        var target = _target;
        _target = null;
        if (target != null) target.Abort();
        _hash?.Dispose();
        _hash = null;
    }

    /// <summary>Fecha os recursos do job e apaga temp em caso de erro/cancelamento. <b>Não</b> remove o arquivo final se já commitado.</summary>
    public void Close()
    {
        lock (_lock) AbortLocked();
    }

    public void Dispose() => Close();
}
