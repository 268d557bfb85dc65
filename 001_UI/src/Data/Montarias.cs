namespace EvneVik.Data;

/// <summary>
/// O visual montado de cada classe: a classe que o cliente desenha quando o bit de montaria da
/// opção (EffectState) está ligado - peco peco e grifo (0x20), dragão, lobo e mado gear.
/// </summary>
public static class Montarias
{
    /// <summary>
    /// The Peco bit also mounts the Grifo and "Montaria" rows in Tabela.
    /// </summary>
    const int Peco = 0x20, Lobo = 0x200000, Mado = 0x400000;
    /// <summary>
    /// Any one of these five bits counts as the dragon mount.
    /// </summary>
    const int Dragao = 0x80000 | 0x800000 | 0x1000000 | 0x2000000 | 0x4000000;

    /// <summary>Classe, classe montada, bits da opção que a montam e o nome da montaria.</summary>
    public static readonly (int Job, int Montado, int Opcao, string Nome)[] Tabela =
    {
        (7, 13, Peco, "Peco Peco"), (14, 21, Peco, "Peco Peco"), (4008, 4014, Peco, "Peco Peco"),
        (4015, 4022, Peco, "Peco Peco"), (4030, 4036, Peco, "Peco Peco"), (4037, 4044, Peco, "Peco Peco"),
        (4066, 4082, Peco, "Grifo"), (4073, 4083, Peco, "Grifo"), (4102, 4112, Peco, "Grifo"), (4258, 4281, Peco, "Grifo"),
        (4054, 4080, Dragao, "Dragao"), (4060, 4081, Dragao, "Dragao"), (4096, 4109, Dragao, "Dragao"), (4252, 4280, Dragao, "Dragao"),
        (4056, 4084, Lobo, "Lobo"), (4062, 4085, Lobo, "Lobo"), (4098, 4111, Lobo, "Lobo"), (4257, 4278, Lobo, "Lobo"),
        (4058, 4086, Mado, "Mado Gear"), (4064, 4087, Mado, "Mado Gear"), (4100, 4110, Mado, "Mado Gear"), (4253, 4279, Mado, "Mado Gear"),
        (4351, 4358, Peco, "Montaria"), (4353, 4359, Peco, "Montaria"), (4355, 4360, Peco, "Montaria"),
    };

    /// <summary>
    /// Linear search that returns the first row for the job, or -1. Each Job appears once in
    /// Tabela, so the first row is the only row.
    /// </summary>
    static int Achar(int job) => Array.FindIndex(Tabela, t => t.Job == job);

    /// <summary>A classe montada da classe, qualquer que seja a opção; null se ela não monta.</summary>
    public static int? De(int job) => Achar(job) is int i and >= 0 ? Tabela[i].Montado : null;

    /// <summary>A classe a desenhar com a opção dada: a montada quando o bit da montaria está ligado, senão a própria.</summary>
    public static int PelaOpcao(int job, int opcao)
        => Achar(job) is int i and >= 0 && (opcao & Tabela[i].Opcao) != 0 ? Tabela[i].Montado : job;

    /// <summary>Nome da montaria em uso com a opção dada; null sem montaria.</summary>
    public static string NomeDaOpcao(int job, int opcao)
        => Achar(job) is int i and >= 0 && (opcao & Tabela[i].Opcao) != 0 ? Tabela[i].Nome : null;
}
