// Os peixes do Album de Peixes. Job eh o id do sprite de cada peixe.
namespace EvneVik.Data
{
    /// <summary>
    /// Static catalogue of the album's fish. Lista holds every entry in rarity order, and Inicio
    /// and Quantos give where each rarity's run starts and how long it is, so rarity r covers
    /// Lista[Inicio[r]] to Lista[Inicio[r] + Quantos[r] - 1].
    /// </summary>
    public static class PeixesDoAlbum
    {
        /// <summary>
        /// Must equal Lista's length: the 7 + 7 + 6 + 6 ranked fish plus the single Rei do Mar give
        /// 27.
        /// </summary>
        public const int Total = 27;
        /// <summary>
        /// Index right after the last ranked run: Inicio[3] + Quantos[3] = 20 + 6 = 26.
        /// </summary>
        public const int ReiDoMar = 26;    // o ultimo da Lista
        // inicio e quantidade de cada raridade na Lista (o Rei do Mar fica de fora)
        public static readonly int[] Inicio = { 0, 7, 14, 20 };
        /// <summary>
        /// Each start is the previous start plus the previous count (0 + 7 = 7, 7 + 7 = 14, 14 + 6
        /// = 20), so these two arrays and the order of Lista must change together.
        /// </summary>
        public static readonly int[] Quantos = { 7, 7, 6, 6 };
        /// <summary>
        /// Indexed by Peixe.Raridade. Entries 0 to 3 match the runs in Inicio and Quantos, and 4
        /// ("Especial") is used only by the Rei do Mar, which has no run of its own.
        /// </summary>
        public static readonly string[] Raridades = { "Comum", "Incomum", "Raro", "Lendario", "Especial" };
        /// <summary>
        /// Entries are grouped by rarity in the order Inicio expects. A fish's position here is its
        /// index, so inserting one shifts ReiDoMar and every later run start.
        /// </summary>
        public static readonly Peixe[] Lista =
        {
            new("Estrela-do-mar", 1266, 0, "Gruda nas pedras da beira e nunca tem pressa."),
            new("Molusco",        1074, 0, "Fecha a concha ao menor barulho."),
            new("Vadon",          1066, 0, "Caranguejo bravo: anda de lado e belisca."),
            new("Kukre",          1070, 0, "Pequeno, ligeiro e sempre com fome."),
            new("Caranguejo",     1073, 0, "Esconde-se na areia e so mostra as garras."),
            new("Cornutus",       1067, 0, "Concha cheia de espinhos: pegue com cuidado."),
            new("Alga Marinha",   2191, 0, "Nao tem nada de peixe, mas vive enroscando no anzol.", "Dizem que enrosca mais no anzol de quem usa isca simples."),

            new("Piranha",        2082, 1, "Dentes afiados. Cuidado com os dedos!"),
            new("Peixe Escaldado",20645, 1, "Nada tao rapido que a agua em volta ferve."),
            new("Phen",           1158, 1, "Some no meio do cardume num piscar de olhos."),
            new("Marse",          1144, 1, "Pequena lula que solta tinta quando foge."),
            new("Iara",           2069, 1, "Dizem que encanta os pescadores com o seu canto.", "A mais rara dos peixes incomuns. Dizem que poucos a viram."),
            new("Polvinho",       2192, 1, "Pequeno, curioso e cheio de bracos."),
            new("Tentaculo de Polvo", 2193, 1, "Um polvo gigante deve estar procurando por ele."),

            new("Garoupa Glaciflor",  21521, 2, "Flores de gelo crescem nas suas escamas."),
            new("Garoupa Cavernosa",  21541, 2, "Mora nas cavernas do fundo do mar."),
            new("Obeaune",        1044, 2, "Dizem que canta nas noites de lua cheia.", "Dizem que so aparece de noite."),
            new("Eruma Vermelho", 2197, 2, "Brilha vermelho no escuro do fundo do mar."),
            new("Sropho",         2201, 2, "Solta faiscas quando alguem chega perto.", "Dizem que gosta das aguas do pier do meio."),
            new("Dofle",          2203, 2, "Mora dentro de um pote no fundo do mar.", "Dizem que so sai do pote nos fins de semana."),

            new("Megalodon Caido",    3018, 3, "Um gigante antigo que voltou do fundo escuro."),
            new("Celacanto Violento", 2190, 3, "Peixe de antes do tempo, bravo e cheio de espinhos."),
            new("Celacanto Cruel",    2188, 3, "Vive nas fendas mais escuras do oceano.", "So morde a isca de pescador de nivel 12 ou mais."),
            new("Rei Dramoh",         2198, 3, "O rei dos caranguejos do Tunel Submarino.", "Dizem que so respeita varas refinadas +7 ou mais."),
            new("Tentaculo de Kraken",2206, 3, "So um pedaco do Kraken ja assusta qualquer barco.", "So pescador de nivel 15 ou mais... e com muita sorte."),
            new("Phen da Agua Fervente", 20643, 3, "Vive nas fontes quentes e nao sente calor.", "Dizem que so morde a Isca Perolada."),

            new("Rei do Mar",         19922, 4, "O maior de todos. Quando aparece, o servidor inteiro fica sabendo.",
                "Aparece 1 ou 2 vezes por dia, com aviso para todos, e so fica 5 minutos."),
        };


        /// <summary>
        /// Raridade indexes Raridades. Dica is an optional extra hint and stays null for fish that
        /// have none.
        /// </summary>
        public sealed record Peixe(string Nome, int Job, int Raridade, string Descricao, string? Dica = null);
    }
}
