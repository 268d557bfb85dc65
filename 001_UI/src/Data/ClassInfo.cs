/*
 * Turns a numeric job code into fixed text for display, with no shared state and no loading step.
 * Papel gives a one-line role and Descricao a longer block; both switch over the same six codes
 * (0, 4218, 4400, 4401, 4013 and 4402) and return an empty string for any other code. The long
 * texts carry [b]...[/b] tags, newlines and bullet characters inside the returned string itself.
 */
namespace EvneVik.Data;

/// <summary>
/// Nome e descricao de cada classe. Os numeros sao o codigo de job do RO.
/// </summary>
public static class ClassInfo
{
    /// <summary>
    /// Any code not listed, including negative ones, falls to the default arm and yields "" rather
    /// than null. For example, Papel(4401) returns "Forca e resistencia", while Papel(1) returns
    /// "".
    /// </summary>
    public static string Papel(int job) => job switch
    {
        4218 => "Raca Doram: magia e natureza",
        4400 => "Velocidade e clones",
        4401 => "Forca e resistencia",
        4013 => "Veneno e emboscada",
        4402 => "Armadura e espada",
        0    => "Humano: escolhe a classe depois",
        _    => "",
    };

    /// <summary>
    /// This switch is kept apart from the one in Papel. A code added to only one of them gets text
    /// from that method and "" from the other. Each entry starts with a bold label line, then three
    /// bullet lines, then a paragraph, with blank lines (\n\n) between the sections.
    /// </summary>
    public static string Descricao(int job) => job switch
    {
        0 =>
            "[b]Raca:[/b] Humano\n\n" +
            "  •  Comeca sem especialidade\n" +
            "  •  No nivel de classe 10 escolhe a primeira classe\n" +
            "  •  Pode chegar ate as classes 4 e ao Druid\n\n" +
            "O caminho classico do Ragnarok: Espadachim, Mago, Arqueiro, Novico, " +
            "Mercador, Gatuno e as classes expandidas.",

        4218 =>
            "[b]Raca:[/b] Doram (Invocador)\n\n" +
            "  •  Nasce em Lasagna, longe de Rune-Midgard\n" +
            "  •  Usa magias do mar, da terra e da vida\n" +
            "  •  Nao troca de classe: evolui para Spirit Handler\n\n" +
            "Um povo felino que luta com a ajuda da natureza. Tem habilidades " +
            "proprias de ataque fisico, magia e suporte.",

        4400 =>
            "[b]Papel:[/b] corpo a corpo rapido\n\n" +
            "  •  Anda e ataca depressa\n" +
            "  •  Cria clones para confundir o inimigo\n" +
            "  •  Aguenta pouco dano: depende de nao ser acertado\n\n" +
            "Formado na academia da vila, luta com o que aprendeu ali: velocidade, " +
            "kunais e tecnicas que enganam antes de machucar. Comeca fraco, mas quem " +
            "aprende a se esquivar chega longe.",

        4401 =>
            "[b]Papel:[/b] lutador pesado\n\n" +
            "  •  Golpes fortes, de perto\n" +
            "  •  Aguenta mais dano que o Genin\n" +
            "  •  Mais lento: erra o golpe e paga caro\n\n" +
            "Virou as costas para a vila e para as regras dela. Sem mestre e sem " +
            "companheiros, aprendeu a lutar com o que arrancou dos outros: armadura " +
            "remendada, faixa vermelha e nenhuma paciencia.",

        4013 =>
            "[b]Papel:[/b] assassino de emboscada\n\n" +
            "  •  Ataca com duas armas ou com a katar\n" +
            "  •  Envenena e some da vista do inimigo\n" +
            "  •  Aguenta pouco dano: vive de acertar primeiro\n\n" +
            "Vem da tradicao mais velha, de fora da vila: a de matar sem ser visto. " +
            "Nao disputa o golpe de frente - espera, escolhe a hora e acaba em um " +
            "movimento so.",

        4402 =>
            "[b]Papel:[/b] linha de frente\n\n" +
            "  •  Aguenta dano de perto, de armadura\n" +
            "  •  Golpe pesado com espada de uma ou duas maos\n" +
            "  •  Nao tem truque para escapar: entra e segura\n\n" +
            "Nao veio de vila nenhuma. Aprendeu a lutar com aco no corpo e espada no " +
            "cinto, do jeito antigo, e e quem fica na frente quando o resto recua.",

        _ => "",
    };
}
