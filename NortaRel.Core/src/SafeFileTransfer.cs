using System;
using System.Collections.Generic;
using System.IO;

namespace NortaRel.Core;

public readonly record struct FileTreeItem(string FullPath, string RelativePath);

/// <summary>
/// Coleta árvores de arquivos para transferência. O padrão original
/// usava <c>DirectoryInfo.GetDirectories("*", AllDirectories)</c>, que desce links
/// simbólicos em pontos de junção e, num cenário adversarial, aponta para fora do
/// escopo escolhido pelo usuário (ex.: <c>C:\link → C:\Windows</c>). O coletor
/// seguro descarta reparse points explicitamente e protege contra ciclos via
/// caminho canônico visitado + limite de profundidade.
/// </summary>
public static class SafeFileTreeCollector
{
    public const int DefaultMaxDepth = 64;

    public static IReadOnlyList<FileTreeItem> Collect(
        string rootDirectory,
        string relativeRoot,
        int maxDepth = DefaultMaxDepth)
    {
        // Zero is allowed and lists only the files directly in the root.
        ArgumentOutOfRangeException.ThrowIfNegative(maxDepth);
        var output = new List<FileTreeItem>();
        // Path comparison follows the platform: case-insensitive on Windows, exact elsewhere.
        var visited = new HashSet<string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);
        CollectCore(rootDirectory, relativeRoot, 0, maxDepth, visited, output);
        return output;
    }

    private static void CollectCore(
        string directory,
        string relative,
        int depth,
        int maxDepth,
        HashSet<string> visited,
        List<FileTreeItem> output)
    {
        if (depth > maxDepth)
            return;

        try
        {
            string full = Path.GetFullPath(directory);
            var info = new DirectoryInfo(full);
            // A root that is itself a link is rejected too, not only links found inside it.
            if (!info.Exists || IsReparsePoint(info.Attributes))
                return;

            // Sem links simbólicos o grafo do sistema de arquivos é, na prática,
            // uma árvore pela raiz escolhida. Visitar cada path canônico evita
            // processar o mesmo diretório por outro caminho relativo e encerra
            // imediatamente caso um ponto de junção reapareça mais fundo.
            if (!visited.Add(full))
                return;

            foreach (var file in info.EnumerateFiles())
            {
                try
                {
                    if (IsReparsePoint(file.Attributes))
                        continue;
                    output.Add(new FileTreeItem(file.FullName, Path.Combine(relative, file.Name)));
                }
                catch (IOException) { /* causa transitória; descarte o item */ }
                catch (UnauthorizedAccessException) { }
            }

            // Files are added before subdirectories, so each directory's own files come before its
            // descendants in the output.
            foreach (var child in info.EnumerateDirectories())
            {
                // A failure in one child skips only that subtree, and the rest of the tree is
                // still collected.
                try
                {
                    if (IsReparsePoint(child.Attributes))
                        continue;
                    CollectCore(
                        child.FullName,
                        Path.Combine(relative, child.Name),
                        depth + 1,
                        maxDepth,
                        visited,
                        output);
                }
                catch (IOException) { /* caminho sumiu enquanto o OS enumerava; seguir em frente */ }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static bool IsReparsePoint(FileAttributes attributes)
        => (attributes & FileAttributes.ReparsePoint) != 0;
}
