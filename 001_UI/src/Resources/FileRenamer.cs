using System;
using System.IO;
using System.Linq;
using System.Text;
using EvneVik.Core;

namespace EvneVik.Resources;

/// <summary>Acerta os nomes ilegíveis da pasta data\ do client (bytes CP949 lidos como
/// Windows-1252, como saem de extratores de GRF) para o nome em coreano.</summary>
public static class FileRenamer
{
    private static readonly Encoding Cp1252Estrito = Encoding.GetEncoding(Enc.Display.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

    /// <summary>Renomeia, das pastas mais fundas para cima, e reindexa o FileNames. Devolve
    /// quantos nomes mudaram; um nome cujo destino já existe fica como está.</summary>
    public static int Run(string clientDir)
    {
        int total = 0;
        foreach (var data in Directory.EnumerateDirectories(clientDir).Where(d => Path.GetFileName(d).Equals("data", StringComparison.OrdinalIgnoreCase)))
            foreach (var p in Directory.EnumerateFileSystemEntries(data, "*", SearchOption.AllDirectories).OrderByDescending(p => p.Length).ToList())
            {
                string nome = Path.GetFileName(p), coreano;
                if (nome.All(char.IsAscii)) continue;
                try { coreano = FileNames.Cp949Estrito.GetString(Cp1252Estrito.GetBytes(nome)); }
                catch (ArgumentException) { continue; }
                string destino = Path.Combine(Path.GetDirectoryName(p)!, coreano);
                if (coreano == nome || coreano.Any(char.IsControl) || File.Exists(destino) || Directory.Exists(destino)) continue;
                if (Directory.Exists(p)) Directory.Move(p, destino); else File.Move(p, destino);
                total++;
            }
        FileNames.Load(clientDir);
        return total;
    }
}
