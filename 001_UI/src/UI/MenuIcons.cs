using System;
using System.Collections.Generic;
using System.IO;
using EvneVik.Core;

namespace EvneVik.UI;

/// <summary>Ícones do menu do topo em PNG (base64), um conjunto por tema, pelo nome do
///  arquivo: lidos de assets/interface/menu/claro|escuro/*.png da pasta do jogo. Sem o
///  ícone, o menu desenha o seu.</summary>
public static class MenuIcons
{
    private static Dictionary<string, string> _claro, _escuro;
    public static IReadOnlyDictionary<string, string> Claro => _claro ??= Ler("claro");
    public static IReadOnlyDictionary<string, string> Escuro => _escuro ??= Ler("escuro");

    private static Dictionary<string, string> Ler(string tema)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string pasta = ClientConfig.Fora("assets/interface/menu/" + tema);
        if (Directory.Exists(pasta))
            foreach (var f in Directory.GetFiles(pasta, "*.png"))
                d[Path.GetFileNameWithoutExtension(f)] = Convert.ToBase64String(File.ReadAllBytes(f));
        return d;
    }
}
