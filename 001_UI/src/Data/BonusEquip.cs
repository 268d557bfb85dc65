/*
 * Builds the equipment-effects sheet from the client's Lua tables for items, combos and refine
 * bonuses. Every global that item functions read becomes a native that records its name and
 * arguments in one shared list. Each equipped item's, card's and complete combo's OnStartEquip is
 * then run, and base stats and refine bonuses are added to the same list as AddExtParam calls.
 * Carregar loads everything once, and Calcular rebuilds the list and the position map for the
 * current inventory. Calcular then matches the recorded calls against each row of the order file
 * to produce value and text pairs per category. An optional server Lua file, run in MoonSharp,
 * overrides items by id and adds combos.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EvneVik.Core;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.Data;

/// <summary>Janela de efeitos de equipamento: roda as funcoes OnStartEquip dos itens equipados
/// contra nativas que registram as chamadas e monta o texto de cada categoria da ficha
/// (equipmentpropertiesorder).</summary>
public static class BonusEquip
{
    /// Cada linha da ficha: funcao, condicoes e formato do texto.
    public sealed class Linha
    {
        /// <summary>
        /// Label template: a '#' splits it into the short prefix text and the full text, and
        /// Preencher fills {sym}, {val} and {sep} in both.
        /// </summary>
        public string Modelo;
        /// <summary>
        /// With op 2 the maximum starts from 0, so a row whose values are all negative ends at 0
        /// and is skipped when printed.
        /// </summary>
        public int Op;                                   // 0 soma, 1 marca (vale 1), 2 pega o maior
        public string[] Func;                            // funcao (positiva) e a inversa (negativa)
        /// <summary>
        /// A call is not counted when it has fewer arguments than an index or the value differs;
        /// the comparison is exact double equality.
        /// </summary>
        public Dictionary<int, double> Cond = new();     // idx=valor (indices 1-based) para acionar
        /// <summary>
        /// If a call has fewer arguments than this index, it counts as the value 1.
        /// </summary>
        public int ValArg = 1;                            // indice do argumento do valor
        public string[] Sym = { "", "" };                 // simbolo para valor positivo e negativo
        /// <summary>
        /// Casas is the number of decimal places, and -1 means the format "0.##". SepArg is the
        /// 1-based index of the argument that splits the sum into separate lines, and 0 means no
        /// split.
        /// </summary>
        public int Casas = -1, SepArg;
        public string SepTipo;                           // tipo do separador (SkillName vira nome da habilidade)
        /// <summary>
        /// Filled from valOpt keys 2, 0 and 1; the divisor is applied first, then the minimum, then
        /// the maximum.
        /// </summary>
        public double? Min, Max, Div;
        /// <summary>
        /// When set, the summed random option with this id is added to the unsplit entry (key 0) of
        /// the row.
        /// </summary>
        public int OpcaoAleatoria;                       // id da opcao aleatoria
    }

    /// <summary>
    /// One tab of the sheet, with its rows kept in file order.
    /// </summary>
    public sealed class Categoria
    {
        public string Nome;
        public readonly List<Linha> Linhas = new();
    }

    /// <summary>
    /// Filled by CarregarOrdem; Calcular returns one result list per entry, at the same index.
    /// </summary>
    public static readonly List<Categoria> Categorias = new();
    /// <summary>
    /// Carregar does nothing once Pronto is true or Problema is set, so a failed load is not
    /// retried.
    /// </summary>
    public static bool Pronto { get; private set; }
    public static string Problema { get; private set; }

    /// <summary>
    /// Lua 5.1 VM holding the GRF tables and the recording and query natives; the GRF item
    /// functions run here.
    /// </summary>
    private static Lua51 vm;
    private static Lua51.Tabela tabelaItens;
    private static Lua51.Tabela tabelaCombos;
    private static Lua51.Tabela tabelaRefino;

    // Chamadas registradas pelas nativas (nome, argumentos).
    private static readonly List<(string Nome, double[] Args)> chamadas = new();
    /// <summary>
    /// Rebuilt on each Calcular and read by the natives that take a position as their first
    /// argument.
    /// </summary>
    private static readonly Dictionary<int, Game.InvItem> porPosicao = new(); // posicao -> item
    /// <summary>
    /// Replaced on each Calcular before any function runs; IsEquipped and both combo checks read
    /// it.
    /// </summary>
    static HashSet<int> equipadosIds = new(); // ids equipados (itens e cartas)
    /// <summary>Ficha propria do servidor, carregada do arquivo bonus_equip_nossos.lua:
    /// substitui a do GRF para o item que ela define.</summary>
    private static readonly Dictionary<int, ItemNosso> itensNossos = new();
    /// <summary>
    /// Stat uses the same indices as the GRF Stat table; entries with keys of 18 or more are
    /// dropped on load.
    /// </summary>
    private sealed class ItemNosso { public string Tipo; public double[] Stat = new double[18]; public MoonSharp.Interpreter.DynValue AoEquipar; }
    /// <summary>
    /// Each pair holds the required item ids and the OnStartEquip that runs when all of them are
    /// equipped.
    /// </summary>
    private static readonly List<(int[], MoonSharp.Interpreter.DynValue)> combosNossos = new();
    static MoonSharp.Interpreter.Script scriptNosso;
    // Percentual extra de ATK de refino por grade.
    private static readonly int[] creditoGrade = { 0, 10, 30, 50, 100 };
    /// <summary>
    /// Position of the item whose functions are running; GetLocation returns it.
    /// </summary>
    static int posicaoAtual;

    const string PastaLua = "data\\luafiles514\\lua files\\";

    /// <summary>
    /// Loaded lazily on the first Traducao call and kept for the rest of the run.
    /// </summary>
    private static Dictionary<string, string> traducoes;

    /// <summary>
    /// Reads the three files, runs two of them in the Lua 5.1 VM, installs natives, then parses the
    /// order file and the server file.
    /// </summary>
    public static void Carregar()
    {
        if (Pronto || Problema is not null) return; // uma vez so
        try
        {
            var enumvar = Vfs.Read(PastaLua + "datainfo\\enumvar.lub");
            var props = Vfs.Read(PastaLua + "equipmentproperties\\equipmentproperties.lub");
            var order = Vfs.Read(PastaLua + "equipmentproperties\\equipmentpropertiesorder.lub");
            // If any file is missing, Problema is set, so every later call returns at once.
            if (enumvar is null || props is null || order is null)
            {
                Problema = "arquivos da janela nao estao no data.grf";
                Log.Warn("Bonus de Equip: " + Problema);
                return;
            }
            vm = new Lua51();
            vm.Basico();
            vm.Chamar(vm.Carregar(enumvar));                       // EnumVAR
            // EnumVAR is read from the VM globals here and later copied into the separate script
            // that runs the order file.
            var enums = vm.G["EnumVAR"] as Lua51.Tabela;
            vm.Chamar(vm.Carregar(props));                        // Item, Combiitem, RefiningBonus
            tabelaItens = vm.G["Item"] as Lua51.Tabela;
            tabelaCombos = vm.G["Combiitem"] as Lua51.Tabela;
            tabelaRefino = vm.G["RefiningBonus"] as Lua51.Tabela;
            // Must run after the tables are loaded, because it scans their functions for the
            // globals to replace.
            RegistrarNativas();
            // EquipmentPropertiesOrder[i].order[j].{name,func,val{arg,op},cond{idx,val},sym,sep,valOpt,rndOpt}
            CarregarOrdem(order, enums);
            CarregarNossos();
            // Needs the item table and at least one category; otherwise Calcular only returns
            // empty lists.
            Pronto = tabelaItens is not null && Categorias.Count > 0;
            Log.Info($"Bonus de Equip: {tabelaItens?.D.Count ?? 0} itens, {tabelaCombos?.D.Count ?? 0} combos, {Categorias.Count} abas");
        }
        catch (Exception e) { Problema = e.Message; Log.Warn("Bonus de Equip nao carregou: " + e.Message); }
    }

    /// <summary>Ficha propria do servidor (bonus_equip_nossos.lua): itens e combos que
    /// substituem os do GRF.</summary>
    static void CarregarNossos()
    {
        // If the file is missing, both override collections stay empty and only GRF data is used.
        var caminho = EvneVik.Core.ClientConfig.SystemFile("bonus_equip_nossos.lua");
        if (!System.IO.File.Exists(caminho)) return;
        // The globals get a metatable whose __index resolves unknown names through
        // GlobalDoVisualizer, so the server file can call the same natives as the GRF functions.
        scriptNosso = new MoonSharp.Interpreter.Script(MoonSharp.Interpreter.CoreModules.Preset_SoftSandbox);
        var ambiente = new MoonSharp.Interpreter.Table(scriptNosso);
        ambiente["__index"] = MoonSharp.Interpreter.DynValue.NewCallback(GlobalDoVisualizer);
        scriptNosso.Globals.MetaTable = ambiente;
        scriptNosso.DoString(System.IO.File.ReadAllText(caminho), null, "bonus_equip_nossos.lua");
        if (scriptNosso.Globals.Get("ItemNosso").Table is { } nossos)
            foreach (var entrada in nossos.Pairs)
            {
                // Only numeric keys (item ids) with table values become entries.
                if (entrada.Key.Type != MoonSharp.Interpreter.DataType.Number || entrada.Value.Type != MoonSharp.Interpreter.DataType.Table) continue;
                var it = entrada.Value.Table;
                // Type defaults to armor, which AplicarBase treats as a non-weapon type.
                var n = new ItemNosso { Tipo = it.Get("Type").CastToString() ?? "armor", AoEquipar = it.Get("OnStartEquip") };
                if (it.Get("Stat").Table is { } ss)
                    foreach (var p in ss.Pairs)
                        if (p.Key.Type == MoonSharp.Interpreter.DataType.Number && (int)p.Key.Number < n.Stat.Length)
                            n.Stat[(int)p.Key.Number] = p.Value.Number;
                // If an id appears more than once, the entry read last replaces the earlier one.
                itensNossos[(int)entrada.Key.Number] = n;
            }
        if (scriptNosso.Globals.Get("ComboNosso").Table is { } combos)
            foreach (var p in combos.Pairs)
            {
                // Combos without an Item table are skipped.
                if (p.Value.Type != MoonSharp.Interpreter.DataType.Table || p.Value.Table.Get("Item").Table is not { } itens) continue;
                var lista = new List<int>();
                foreach (var it in itens.Values) lista.Add((int)it.Number);
                combosNossos.Add((lista.ToArray(), p.Value.Table.Get("OnStartEquip")));
            }
        EvneVik.Core.Log.Info($"Bonus de Equip: {itensNossos.Count} itens e {combosNossos.Count} combos do nosso servidor");
    }

    /// <summary>Global que falta na ficha nossa: vira a nativa do visualizer de mesmo nome,
    /// ou uma que so registra a chamada.</summary>
    static MoonSharp.Interpreter.DynValue GlobalDoVisualizer(MoonSharp.Interpreter.ScriptExecutionContext contexto, MoonSharp.Interpreter.CallbackArguments a)
    {
        // __index receives the table and then the key, so a[1] is the global name; non-string keys
        // resolve to nil.
        string nome = a.Count > 1 && a[1].Type == MoonSharp.Interpreter.DataType.String ? a[1].String : null;
        if (nome is null) return MoonSharp.Interpreter.DynValue.Nil;
        // An existing Lua 5.1 native, such as GetRefineLevel, is reused. Otherwise a new recorder
        // is built on each access, and each one appends to the same shared call list.
        var nativa = vm.G[nome] as Lua51.Nativa ?? Registrador(nome);
        return MoonSharp.Interpreter.DynValue.NewCallback((c, args) =>
        {
            // Only numbers and strings are passed through to the native; other argument types
            // become null.
            var valores = new object[args.Count];
            for (int k = 0; k < args.Count; k++)
                valores[k] = args[k].Type == MoonSharp.Interpreter.DataType.Number ? args[k].Number
                    : args[k].Type == MoonSharp.Interpreter.DataType.String ? args[k].String : null;
            var r = nativa(valores);
            // Only a numeric first result goes back to Lua; recorders return null, so the script
            // sees nil.
            return r is { Length: > 0 } && r[0] is double d ? MoonSharp.Interpreter.DynValue.NewNumber(d) : MoonSharp.Interpreter.DynValue.Nil;
        });
    }

    /// <summary>
    /// Runs the order file in MoonSharp with EnumVAR copied in, then walks EquipmentPropertiesOrder
    /// from index 1 until the first entry that is not a table.
    /// </summary>
    static void CarregarOrdem(byte[] capitulo, Lua51.Tabela enums)
    {
        var cap = new MoonSharp.Interpreter.Script(MoonSharp.Interpreter.CoreModules.Preset_SoftSandbox);
        // A EnumVAR lida pelo Lua 5.1 e copiada para o script (pares {escala, valor}).
        var enumVar = new MoonSharp.Interpreter.Table(cap);
        if (enums is not null)
            foreach (var e in enums.D)
                if (e.Key is string nome && e.Value is Lua51.Tabela par)
                {
                    var par2 = new MoonSharp.Interpreter.Table(cap);
                    // Only the first two entries of each pair are copied, converted to numbers.
                    par2[1] = Lua51.ComoNumero(par[1]);
                    par2[2] = Lua51.ComoNumero(par[2]);
                    enumVar[nome] = par2;
                }
        cap.Globals["EnumVAR"] = enumVar;
        // The chunk bytes are decoded as Latin-1 before they are run.
        cap.DoString(EvneVik.Core.Enc.Latin1.GetString(capitulo), null, "equipmentpropertiesorder.lub");
        if (cap.Globals.Get("EquipmentPropertiesOrder").Table is not { } order) return;
        for (int idx = 1; order.Get(idx).Type == MoonSharp.Interpreter.DataType.Table; idx++)
        {
            var area = order.Get(idx).Table;
            var cat = new Categoria { Nome = area.Get("name").CastToString() };
            var linhas = area.Get("order").Table;
            // Rows stop at the first non-table entry; a category with no order table keeps zero
            // rows but is still added.
            for (int j = 1; linhas is not null && linhas.Get(j).Type == MoonSharp.Interpreter.DataType.Table; j++)
            {
                var l = linhas.Get(j).Table;
                var lin = new Linha { Modelo = l.Get("name").CastToString() ?? "" };
                var f = l.Get("func").Table;
                // Rows without func are dropped, so Func is set on every stored row; Func[1] is
                // null when only one name is given.
                if (f is null) continue;
                lin.Func = new[] { f.Get(1).CastToString(), f.Get(2).CastToString() };
                var val = l.Get("val").Table;
                if (val is not null)
                    foreach (var pair in val.Pairs) { lin.ValArg = (int)pair.Key.Number; lin.Op = (int)pair.Value.Number; }
                var cond = l.Get("cond").Table;
                if (cond is not null)
                    foreach (var pair in cond.Pairs) lin.Cond[(int)pair.Key.Number] = pair.Value.Number;
                var sym = l.Get("sym").Table;
                if (sym is not null) lin.Sym = new[] { sym.Get(1).CastToString() ?? "", sym.Get(2).CastToString() ?? "" };
                var sep = l.Get("sep").Table;
                // Like val, only the last enumerated pair sets the argument index and the
                // separator type.
                if (sep is not null) foreach (var pair in sep.Pairs) { lin.SepArg = (int)pair.Key.Number; lin.SepTipo = pair.Value.CastToString(); }
                var opt = l.Get("valOpt").Table;
                if (opt is not null)
                    foreach (var pair in opt.Pairs)
                        switch ((int)pair.Key.Number) { case 0: lin.Min = pair.Value.Number; break; case 1: lin.Max = pair.Value.Number; break; case 2: lin.Div = pair.Value.Number; break; case 3: lin.Casas = (int)pair.Value.Number; break; }
                var rnd = l.Get("rndOpt");
                // rndOpt is used only when it is a number.
                if (rnd.Type == MoonSharp.Interpreter.DataType.Number) lin.OpcaoAleatoria = (int)rnd.Number;
                cat.Linhas.Add(lin);
            }
            Categorias.Add(cat);
        }
    }

    /// <summary>Registra como nativas os globais usados pelas funcoes dos itens e as
    /// consultas do personagem (GetRefineLevel, IsEquipped, GetSkillLevel...).</summary>
    static void RegistrarNativas()
    {
        var nomes = new HashSet<string>();
        foreach (var tabela in new[] { tabelaItens, tabelaCombos })
        {
            if (tabela is null) continue;
            // Scans each function found one level inside every item and combo entry.
            foreach (var candidato in tabela.D.Values)
                if (candidato is Lua51.Tabela contexto)
                    foreach (var bloco in contexto.D.Values)
                        if (bloco is Lua51.Funcao
                            f) ColetarGlobais(f.P, nomes);    // globais lidos pelas funcoes
        }
        foreach (var nome in nomes)
        {
            var n = nome;
            // Globals already defined by Basico or the loaded files are kept, and names starting
            // with temp (any case) are left undefined.
            if (vm.G[n] is null && !n.StartsWith("temp", StringComparison.OrdinalIgnoreCase))
                vm.G[n] = Registrador(n);
        }
        // consultas do item na posicao e do personagem; classe da arma, PC Cafe e pet valem zero.
        vm.G["GetRefineLevel"] = Alvo(h => ItemNaPosicao(h)?.Refine ?? 0);
        vm.G["GetEquipGradeLevel"] = Alvo(h => ItemNaPosicao(h)?.Grade ?? 0);
        vm.G["GetLocation"] = Alvo(h => posicaoAtual);
        // The first argument is the skill id; a skill not in the book gives level 0.
        vm.G["GetSkillLevel"] = Alvo(h => Game.SkillBook.Skills.TryGetValue((int)Lua51.ComoNumero(h.Length > 0 ? h[0] : null), out var s) ? s.Level : 0);
        vm.G["GetPureJob"] = Alvo(h => Game.CharStats.Job);
        vm.G["GetEquipWeaponLv"] = Alvo(h => NivelDoEquip(ItemNaPosicao(h)));
        vm.G["GetEquipArmorLv"] = Alvo(h => NivelDoEquip(ItemNaPosicao(h)));
        vm.G["GetItemIDLocation"] = Alvo(h => ItemNaPosicao(h)?.ItemId ?? 0);
        vm.G["GetWeaponClass"] = Alvo(h => 0);
        vm.G["IsPremiumPcCafe"] = Alvo(h => 0);
        vm.G["GetPetRelationship"] = Alvo(h => 0);
        vm.G["GetBaseLevel"] = Alvo(h => UI.Hud.Instance?.BaseLevel ?? 0);
        vm.G["IsEquipped"] = Alvo(h =>
        {
            // Returns 1 only when at least one id is given and every id is in equipadosIds;
            // IsEquipped() with no arguments gives 0.
            foreach (var candidato in h) if (!equipadosIds.Contains((int)Lua51.ComoNumero(candidato))) return 0d;
            return h.Length > 0 ? 1d : 0d;
        });
        vm.G["get"] = Alvo(h =>
        {
            int n = (int)Lua51.ComoNumero(h.Length > 0 ? h[0] : null);
            // Only 32..37 are answered, mapped to indices 0..5 as base plus bonus; for example,
            // get(34) returns Base[2] + Bonus[2]. Any other number gives 0.
            return n >= 32 && n <= 37 ? Game.CharStats.Base[n - 32] + Game.CharStats.Bonus[n - 32] : 0;
        });
    }

    /// <summary>Nomes de globais lidos (OP_GETGLOBAL) pela funcao e pelas funcoes internas.</summary>
    static void ColetarGlobais(Lua51.Proto proto, HashSet<string> nomes)
    {
        // In Lua 5.1 bytecode the opcode is the low 6 bits and Bx is the top 18 bits (shift 14);
        // opcode 5 reads the global named by constant Bx.
        foreach (uint instrucao in proto.Codigo)
            if ((instrucao & 63u) == 5u && proto.K[(int)(instrucao >> 14)] is string nome)
                nomes.Add(nome);
        // Nested function prototypes are scanned recursively, so globals used only in inner
        // functions are also collected.
        foreach (var filho in proto.Protos) ColetarGlobais(filho, nomes);
    }

    /// <summary>Nativa que so registra a chamada (nome e argumentos como numero).</summary>
    static Lua51.Nativa Registrador(string nome) => argumentos =>
    {
        // Every argument is converted with ComoNumero before it is stored; the null return gives
        // the Lua call no results.
        var valores = new double[argumentos.Length];
        for (int i = 0; i < argumentos.Length; i++) valores[i] = Lua51.ComoNumero(argumentos[i]);
        chamadas.Add((nome, valores));
        return null;
    };

    /// <summary>
    /// Wraps a function that returns a double into a native with one numeric result.
    /// </summary>
    internal static Lua51.Nativa Alvo(Func<object[], double> f) => new(argumentos => [f(argumentos)]);
    /// <summary>
    /// Returns null when no equipped item holds the position given as the first argument.
    /// </summary>
    static InvItem ItemNaPosicao(object[] h) => porPosicao.TryGetValue((int)Lua51.ComoNumero(h.Length > 0 ? h[0] : null), out var i) ? i : null;

    /// <summary>Nivel da arma/armadura (Stat[11]) do item nosso ou da ficha do GRF.</summary>
    static int NivelDoEquip(InvItem e) => e is not null && itensNossos.TryGetValue(e.ItemId, out var n) ? (int)n.Stat[11]
        : e is not null && tabelaItens?[(double)e.ItemId] is Lua51.Tabela f && f["Stat"] is Lua51.Tabela b ? (int)Lua51.ComoNumero(b[11.0])
        : 0;

    /// <summary>Converte o wearState no indice de posicao usado pela ficha.</summary>
    static int Posicao(int w) => (w & 2) != 0 ? 4 : (w & 32) != 0 ? 3 : (w & 16) != 0 ? 2 : (w & 4) != 0 ? 5
        : (w & 64) != 0 ? 6 : (w & 128) != 0 ? 7 : (w & 8) != 0 ? 8 : (w & 256) != 0 ? 10
        : (w & 512) != 0 ? 9 : (w & 1) != 0 ? 1 : (w & 65536) != 0 ? 30 : (w & 131072) != 0 ? 31
        : (w & 262144) != 0 ? 32 : (w & 524288) != 0 ? 33 : (w & 1048576) != 0 ? 34 : (w & 2097152) != 0 ? 35 : 0;

    /// <summary>Calcula as abas apenas para os itens que estao equipados.</summary>
    public static List<Resultado>[] Calcular()
    {
        // After a successful load this returns immediately; it is here so Calcular works without a
        // prior call.
        Carregar();
        // One list is made per category even when loading failed, so callers can always index by
        // category.
        var saida = new List<Resultado>[Categorias.Count];
        for (int i = 0; i < saida.Length; i++) saida[i] = new List<Resultado>();
        if (!Pronto) return saida;
        // The call list and the position map are shared statics and must be cleared before any
        // function runs.
        chamadas.Clear();
        porPosicao.Clear();
        var equipados = new List<InvItem>();
        foreach (var it in Inventory.Items.Values)
            if (it.IsEquipped && !it.EhVisualConvertido) equipados.Add(it);
        foreach (var it in equipados)
        {
            // Posicao tests the wearState bits in a fixed order and takes the first match. For
            // example, w = 2|1 maps to 4, not 1, and no matching bit gives 0, leaving the item out
            // of the map.
            int n = Posicao(it.WearState);
            // If two items map to the same position, the later one in inventory order wins.
            if (n != 0) porPosicao[n] = it;
        }
        // Built in full before any function runs, so IsEquipped sees every item and card from the
        // start.
        equipadosIds = new HashSet<int>();
        foreach (var it in equipados)
        {
            equipadosIds.Add(it.ItemId);
            // Cards are read only when there are at least four slots and the first slot holds none
            // of the three excluded values; ids of 0 or below are skipped.
            if (it.Cards.Length >= 4 && it.Cards[0] != 254 && it.Cards[0] != 255 && it.Cards[0] != -256)
                foreach (var pid in it.Cards) if (pid > 0) equipadosIds.Add(pid);
        }
        var opcoesRandomicas = new Dictionary<int, double>();
        foreach (var it in equipados)
        {
            // Set per item, so GetLocation inside the item's function and its cards' functions
            // returns this item's position.
            posicaoAtual = Posicao(it.WearState);
            equipadosIds.Add(it.ItemId);
            AplicarBase(it);                        // atributos base e refino
            RodarEquip(it.ItemId);                  // OnStartEquip do item equipado
            if (it.Cards.Length >= 4 && it.Cards[0] != 254 && it.Cards[0] != 255 && it.Cards[0] != -256)
                foreach (var pid in it.Cards)     // slots vazios (id 0) ficam de fora
                    if (pid > 0) { equipadosIds.Add(pid); RodarEquip(pid); }
            foreach (var (op, val) in it.Opcoes)    // opcoes aleatorias
                if (op > 0) opcoesRandomicas[op] = (opcoesRandomicas.TryGetValue(op, out var a) ? a : 0) + val;
        }
        // Combinacao completa: roda o OnStartEquip do combo.
        if (tabelaCombos is not null) foreach (var combo in tabelaCombos.D.Values)
                if (combo is Lua51.Tabela c && c["Item"] is Lua51.Tabela itens)
                {
                    // An empty Item list never counts as a complete combo.
                    bool todos = itens.D.Count > 0;
                    foreach (var idem in itens.D.Values) if (!equipadosIds.Contains((int)Lua51.ComoNumero(idem))) { todos = false; break; }
                    // Combos run after all items and add to the same call list.
                    if (todos && c["OnStartEquip"] is Lua51.Funcao oe) Rodar(oe);
                }
        // Combos da ficha nossa.
        foreach (var cb in combosNossos)
        {
            bool todos = cb.Item1.Length > 0;
            foreach (var idem in cb.Item1) if (!equipadosIds.Contains(idem)) { todos = false; break; }
            if (todos) Rodar(cb.Item2);
        }
        for (int ci = 0; ci < Categorias.Count; ci++)
            foreach (var conf in Categorias[ci].Linhas) AplicarLinha(conf, opcoesRandomicas, saida[ci]);
        return saida;
    }

    /// <summary>Atributos base do item e bonus de refino (RefiningBonus), do item nosso
    /// ou da ficha do GRF.</summary>
    static void AplicarBase(InvItem it)
    {
        var s = new double[18];
        string tipo;
        // A server entry takes precedence, and its Stat array is used directly.
        if (itensNossos.TryGetValue(it.ItemId, out var nosso)) { s = nosso.Stat; tipo = nosso.Tipo; }
        else if (tabelaItens[(double)it.ItemId] is Lua51.Tabela def && def["Stat"] is Lua51.Tabela stat)
        {
            // GRF Stat indices 1..17 are copied; index 0 stays 0.
            for (int i = 1; i < 18; i++) s[i] = Lua51.ComoNumero(stat[(double)i]);
            tipo = def["Type"] as string ?? "";
        }
        else return;
        // A Type ending in weapon selects the weapon path; a Type starting with uppercase R skips
        // the second refine ATK parameter.
        bool arma = tipo.EndsWith("weapon", StringComparison.OrdinalIgnoreCase);
        bool depois = tipo.StartsWith("R", StringComparison.Ordinal);
        // Stat[1] is added for every type; AdicionarExtParam drops zero values.
        AdicionarExtParam(45, Stat(1, s));
        if (arma)
        {
            AdicionarExtParam(41, Stat(3, s));
            AdicionarExtParam(200, Stat(4, s));
        }
        else
        {
            AdicionarExtParam(103, Stat(2, s));
            AdicionarExtParam(106, Stat(3, s));
            AdicionarExtParam(105, Stat(4, s));
            AdicionarExtParam(107, Stat(5, s));
            AdicionarExtParam(104, Stat(6, s));
            AdicionarExtParam(108, Stat(7, s));
        }
        if (it.Refine > 0 && tabelaRefino is not null)
        {
            int nivel = (int)Stat(11, s);
            // The refine is capped at 20 for the table lookup, but the per-refine extras below use
            // the uncapped refine.
            int r = Math.Min(it.Refine, 20);
            if (arma)
            {
                // The refine table is indexed first by equipment level (at least 1), then by
                // refine.
                if (tabelaRefino["WEAPON_ATK"] is Lua51.Tabela atk && atk[(double)Math.Max(1, nivel)] is Lua51.Tabela por)
                {
                    var ataque = Lua51.ComoNumero(por[(double)r]);
                    // For example, a table value of 40 at grade 3 gives 40 + floor(40 * 50 / 100)
                    // = 60.
                    ataque = ataque + Math.Floor(ataque * creditoGrade[Math.Clamp(it.Grade, 0, 4)] / 100.0);
                    AdicionarExtParam(41, ataque);
                    if (!depois) AdicionarExtParam(200, ataque);
                }
                // Level 5 weapons add 2 per refine to two more parameters; for example, +7 adds 14
                // to each.
                if (nivel == 5) { AdicionarExtParam(242, it.Refine * 2); AdicionarExtParam(243, it.Refine * 2); }
            }
            else
            {
                if (tabelaRefino["ARMOR_DEF"] is Lua51.Tabela def && def[(double)Math.Max(1, nivel)] is Lua51.Tabela por) AdicionarExtParam(45, Lua51.ComoNumero(por[(double)r]));
                // Level 2 armor adds 2 per refine to two more parameters, in the same way as level
                // 5 weapons.
                if (nivel == 2) { AdicionarExtParam(244, it.Refine * 2); AdicionarExtParam(245, it.Refine * 2); }
            }
        }
    }

    /// <summary>Roda o OnStartEquip do item ou carta (o nosso tem prioridade sobre o do GRF).</summary>
    static void RodarEquip(int itemId)
    {
        // A server entry stops the GRF lookup even when its OnStartEquip is missing.
        if (itensNossos.TryGetValue(itemId, out var nosso)) { Rodar(nosso.AoEquipar); return; }
        if (tabelaItens[(double)itemId] is Lua51.Tabela item && item["OnStartEquip"] is Lua51.Funcao f) Rodar(f);
    }

    static void Rodar(MoonSharp.Interpreter.DynValue fn)
    {
        // A missing or non-function OnStartEquip does nothing.
        if (fn is null || fn.Type != MoonSharp.Interpreter.DataType.Function) return;
        // Errors are only logged; calls recorded before the error stay in the list.
        try { scriptNosso.Call(fn); }
        catch (Exception e) { EvneVik.Core.Log.Info("Bonus de Equip: ficha nossa falhou: " + e.Message); }
    }

    /// <summary>Roda a funcao do item no visualizer, que chama as nativas registradoras.</summary>
    static void Rodar(Lua51.Funcao fn)
    {
        // Passos is set to 0 before every item function is called.
        try { vm.Passos = 0; vm.Chamar(fn); }
        catch (Exception e) { EvneVik.Core.Log.Info("Bonus de Equip: funcao de item falhou: " + e.Message); }
    }

    /// <summary>Traz a traducao pt-BR dos rotulos (bonus_equip_pt.txt); linhas sem
    /// traducao saem identicas.</summary>
    public static string Traducao(string s)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(s)) return s;
        if (traducoes is null)
        {
            traducoes = new Dictionary<string, string>();
            var tabela = EvneVik.Core.ClientConfig.SystemFile("bonus_equip_pt.txt");
            if (System.IO.File.Exists(tabela))
                foreach (var linha in System.IO.File.ReadAllLines(tabela, System.Text.Encoding.UTF8))
                {
                    int igual = linha.IndexOf('=');
                    // Lines with no '=', with '=' first, or starting with -- are skipped. For
                    // example, "a=b=c" maps a to "b=c"; keys and values are not trimmed, and later
                    // duplicates replace earlier ones.
                    if (igual > 0 && !linha.StartsWith("--")) traducoes[linha[..igual]] = linha[(igual + 1)..];
                }
        }
        return traducoes.TryGetValue(s, out var pt) ? pt : s;
    }

    /// <summary>
    /// Valor holds the short prefix text and Texto holds the full text, both filled from the row
    /// template.
    /// </summary>
    public readonly struct Resultado { public readonly string Valor, Texto; public Resultado(string v, string t) { Valor = v; Texto = t; } }

    private static double Stat(int f, double[] s) => s[f];

    /// <summary>
    /// Recorded as AddExtParam(0, id, value), the same shape as item calls, so rows can match the
    /// id through cond.
    /// </summary>
    internal static void AdicionarExtParam(double id, double valor)
    {
        // Zero values are never recorded, so a zero stat cannot activate a row.
        if (valor != 0) chamadas.Add(("AddExtParam", new[] { 0d, id, valor }));
    }

    /// <summary>Soma as chamadas registradas que batem com a linha e gera os textos.</summary>
    static void AplicarLinha(Linha conf, Dictionary<int, double> aleatoria, List<Resultado> saida)
    {
        // Sums are keyed by the separator argument; without a separator, every call goes to key 0.
        var soma = new Dictionary<double, double>();
        bool ativou = false;
        foreach (var (nome, args) in chamadas)
        {
            // The positive function name counts as +1 and the inverse name as -1; any other call
            // is ignored.
            int sinal = nome == conf.Func[0] ? 1 : (conf.Func[1] is not null && nome == conf.Func[1]) ? -1 : 0;
            if (sinal == 0) continue;
            bool passou = true;
            foreach (var c in conf.Cond)
                if (c.Key > args.Length || args[c.Key - 1] != c.Value) { passou = false; break; }
            if (!passou) continue;
            double valor = conf.ValArg <= args.Length ? args[conf.ValArg - 1] : 1;
            double sep = conf.SepArg > 0 && conf.SepArg <= args.Length ? args[conf.SepArg - 1] : 0;
            soma.TryGetValue(sep, out var atual);
            // For example, with Op 0, a call of 5 and an inverse call of 2 give 3. With Op 2,
            // calls of 5 and 8 give 8. With Op 1, any match stores 1.
            soma[sep] = conf.Op == 2 ? Math.Max(atual, valor * sinal)
                : conf.Op == 1 ? 1 : atual + valor * sinal;
            ativou = true;
        }
        if (conf.OpcaoAleatoria > 0 && aleatoria.TryGetValue(conf.OpcaoAleatoria, out var op))
        {
            // The random option is added to key 0, creating it if no call matched.
            soma.TryGetValue(0, out var atual); soma[0] = atual + op; ativou = true;
        }
        // With no matching call and no random option, the row produces no output.
        if (!ativou) return;
        foreach (var par in soma)
        {
            var v = par.Key; var valor = par.Value;
            // A zero sum is skipped except for marks, which always print.
            if (valor == 0 && conf.Op != 1) continue;          // valor 0 = sem efeito
            // For example, a sum of 150 with Div 10 and Max 10 gives 10, because the maximum is
            // applied after dividing.
            if (conf.Div is { } d && d != 0) valor /= d;
            if (conf.Min is { } mi) valor = Math.Max(mi, valor);
            if (conf.Max is { } ma) valor = Math.Min(ma, valor);
            string simbolo = valor >= 0 ? conf.Sym[0] : conf.Sym[1];
            // The sign only picks the symbol, and the number prints without it in pt-BR style; for
            // example, -2.5 with Casas -1 prints 2,5 with Sym[1].
            string val = Math.Abs(valor).ToString(conf.Casas >= 0 ? "F" + conf.Casas : "0.##", CultureInfo.GetCultureInfo("pt-BR"));
            // A SkillName separator turns the key into the skill name, with a fallback text. Any
            // other separator type prints the number, and no separator type gives an empty string.
            string sep = conf.SepTipo is not null && conf.SepTipo.Contains("SkillName") ? SkillDb.Name((int)v, "Habilidade " + (int)v)
                : conf.SepTipo is not null ? FormatarNumero(v) : "";
            string modelo = Traducao(conf.Modelo);
            int pos = modelo.IndexOf('#');                // "status_pre#status_complete"
            // Without '#', the short text is empty and the whole label is the full template.
            string pre = pos >= 0 ? modelo[..pos] : "", complete = pos >= 0 ? modelo[(pos + 1)..] : modelo;
            saida.Add(new Resultado(Preencher(pre, simbolo, val, sep), Preencher(complete, simbolo, val, sep)));
        }
    }

    private static string FormatarNumero(double v) => v.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// The symbol is also translated, and trimming removes edge spaces left by empty placeholders.
    /// </summary>
    private static string Preencher(string modelo, string simbolo, string valor, string sep) => modelo.Replace("{sym}", Traducao(simbolo)).Replace("{val}", valor).Replace("{sep}", sep).Trim();
}
