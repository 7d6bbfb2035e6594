namespace NortaRel.Core;

/// <summary>
/// Tamponamento de disco para a transferência de arquivos P2P. Sem um buffer maior
/// que o chunk do protocolo, cada chunk da rede viraria uma escrita pequena no disco.
///
/// 1 MiB foi escolhido como equilíbrio: grande bastante para escritas eficientes,
/// e ainda pequeno o suficiente para nunca pressionar a RAM.
/// </summary>
public static class FileTransferIo
{
    public const int StreamBufferBytes = 1024 * 1024;

    /// <summary>
    /// Async reads with sequential-scan hint; FileShare.Read still lets other readers open the
    /// source.
    /// </summary>
    public static FileStream OpenRead(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
               StreamBufferBytes, FileOptions.SequentialScan | FileOptions.Asynchronous);

    /// <summary>
    /// Create truncates an existing file; append resumes at its end. FileShare.None locks out other
    /// writers during the transfer.
    /// </summary>
    public static FileStream OpenWrite(string path, bool append = false)
        => new(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None,
               StreamBufferBytes, FileOptions.SequentialScan);

    /// <summary>
    /// CreateNew throws if the file exists, so a name race cannot overwrite another file.
    /// </summary>
    public static FileStream CreateNewWrite(string path)
        => new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
               StreamBufferBytes, FileOptions.SequentialScan);
}
