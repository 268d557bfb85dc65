using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;

namespace EvneVik.Core;

public static class Teclas
{
    public static event Action Mudou;

    // Catalogo das acoes. Cada uma guarda a tecla padrao e a tecla em uso.
    // As abas dao a ordem na tela.
    public static readonly string[] Abas = { "Barra de Skills", "Interface", "Macros" };

    public sealed class Acao
    {
        public string Id, Nome;
        public int Aba;
        public Key PadraoTecla; public bool PadraoAlt, PadraoCtrl, PadraoShift;
        public Key Tecla; public bool Alt, Ctrl, Shift;
        public bool NoPadrao => Tecla == PadraoTecla && Alt == PadraoAlt && Ctrl == PadraoCtrl && Shift == PadraoShift;
    }

    public static readonly List<Acao> Todas = new();
    /// <summary>
    /// Ids must be unique. A repeated id would replace the dictionary entry but leave both actions
    /// in Todas.
    /// </summary>
    static readonly Dictionary<string, Acao> _por_id = new();

    static void Registrar(int aba, string id, string nome, Key tecla, bool alt = false, bool ctrl = false, bool shift = false)
    {
        var a = new Acao { Id = id, Nome = nome, Aba = aba, PadraoTecla = tecla, PadraoAlt = alt, PadraoCtrl = ctrl, PadraoShift = shift,
            Tecla = tecla, Alt = alt, Ctrl = ctrl, Shift = shift };
        Todas.Add(a); _por_id[id] = a;
    }

    const string _ARQ = "user://teclas.cfg";

    /// <summary>
    /// Registration order is the order of Todas and of each tab on screen. _ler must run last so
    /// saved keys overwrite the defaults just registered.
    /// </summary>
    static Teclas()
    {
        // Starts the idle clock when the class loads, so SegundosParado is measured from then
        // until the first press.
        _ultimo_input = Time.GetTicksMsec();
        // 0 is Key.None, so this action starts with no key.
        Registrar(0, "clique_mouse", "Andar ate o mouse (como o botao esquerdo)", 0);
        // barra de skills, 4 fileiras x 9. Fileira 1 = F1..F9;
        // fileira 2 = 1..9; 3 e 4 nao tem tecla padrao.
        for (int i = 0; i < 9; i++) Registrar(0, "barra1_" + (i + 1), "Fileira 1 - posicao " + (i + 1), Key.F1 + i);
        for (int i = 0; i < 9; i++) Registrar(0, "barra2_" + (i + 1), "Fileira 2 - posicao " + (i + 1), Key.Key1 + i);
        for (int i = 0; i < 9; i++) Registrar(0, "barra3_" + (i + 1), "Fileira 3 - posicao " + (i + 1), Key.None);
        for (int i = 0; i < 9; i++) Registrar(0, "barra4_" + (i + 1), "Fileira 4 - posicao " + (i + 1), Key.None);

        Registrar(1, "inventario", "Inventario", Key.E, alt: true);
        Registrar(1, "personagem", "Personagem e equipamentos", Key.Q, alt: true);
        Registrar(1, "skills", "Habilidades", Key.S, alt: true);
        Registrar(1, "missoes", "Missoes", Key.U, alt: true);
        Registrar(1, "grupo", "Grupo", Key.Z, alt: true);
        Registrar(1, "guilda", "Guilda", Key.G, alt: true);
        Registrar(1, "amigos", "Amigos", Key.H, alt: true);
        Registrar(1, "carrinho", "Carrinho", Key.W, alt: true);
        Registrar(1, "mascote", "Mascote", Key.J, alt: true);
        Registrar(1, "homunculo", "Homunculo", Key.R, alt: true);
        Registrar(1, "mercenario", "Mercenario", Key.R, ctrl: true);
        Registrar(1, "conquistas", "Conquistas", Key.Y, alt: true);
        Registrar(1, "mapa", "Mapa do mundo", Key.W, ctrl: true);
        Registrar(1, "navegacao", "Navegacao", Key.N, alt: true);
        Registrar(1, "minimapa", "Mostrar / esconder o minimapa", Key.Tab);
        Registrar(1, "sala", "Sala de chat", Key.C, alt: true);
        Registrar(1, "atributos", "Atributos do personagem", Key.A, alt: true);
        Registrar(1, "bonus_equip", "Bonus de Equip (soma dos bonus dos equipamentos)", Key.Q, ctrl: true);
        Registrar(1, "assistente", "Assistente", Key.T, alt: true);
        Registrar(1, "andar_cima", "Andar para cima", Key.W);
        Registrar(1, "andar_baixo", "Andar para baixo", Key.S);
        Registrar(1, "andar_esquerda", "Andar para a esquerda", Key.A);
        Registrar(1, "andar_direita", "Andar para a direita", Key.D);
        Registrar(1, "andar_cima_esq", "Andar na diagonal (cima e esquerda)", Key.Q);
        Registrar(1, "andar_cima_dir", "Andar na diagonal (cima e direita)", Key.E);
        Registrar(1, "andar_baixo_esq", "Andar na diagonal (baixo e esquerda)", Key.Z);
        Registrar(1, "andar_baixo_dir", "Andar na diagonal (baixo e direita)", Key.C);
        Registrar(1, "frases", "Janela de frases de atalho", Key.M, alt: true);
        Registrar(1, "emotes", "Janela de emotes", Key.L, alt: true);
        Registrar(1, "sentar", "Sentar / levantar", Key.Insert);
        Registrar(1, "config", "Configuracoes", Key.O, alt: true);
        Registrar(1, "ajuda", "Atalhos e comandos (ajuda)", Key.F1, alt: true);
        Registrar(1, "chat_tamanho", "Tamanho do chat", Key.F10);
        Registrar(1, "chat_mostrar", "Mostrar / esconder o chat", Key.F10, alt: true);
        Registrar(1, "barra_atalhos", "Mostrar / esconder a barra de atalhos", Key.F12);
        Registrar(1, "barras_vida", "Mostrar / esconder as barras de HP e SP", Key.End, alt: true);
        Registrar(1, "cursor_chao", "Mostrar / esconder o cursor no chao", Key.Home, alt: true);
        Registrar(1, "status_mini", "Mostrar / esconder o painel do personagem", Key.V, alt: true);
        Registrar(1, "memorial", "Masmorra Memorial", Key.B, alt: true);
        Registrar(1, "inventario2", "Inventario (segunda tecla)", Key.I, alt: true);
        Registrar(1, "grupo2", "Grupo (segunda tecla)", Key.P, alt: true);
        Registrar(1, "mudo", "Ligar / desligar o som", Key.M, ctrl: true);
        Registrar(1, "foto", "Tirar foto da tela", Key.Print);
        Registrar(1, "telacheia", "Tela cheia / janela", Key.Enter, alt: true);

        // frases de atalho (a "Janela de frases" - ALT+M - e a que as edita)
        for (int i = 0; i < 10; i++)
            Registrar(2, "frase" + (i + 1), "Frase " + (i + 1), i == 9 ? Key.Key0 : Key.Key1 + i, alt: true);

        _ler();
    }

    public static Acao De(string id) => _por_id.TryGetValue(id, out var a) ? a : null;

    // A tecla da acao bate com o que apertaram? (modificadores exatos dela)
    public static bool Bate(string id, InputEventKey k)
    {
        if (!_por_id.TryGetValue(id, out var a) || a.Tecla == Key.None) return false;
        // Keypad Enter counts as Enter, the same way Definir stores it. Modifiers must match
        // exactly, so Alt+Shift+E does not trigger an action bound to Alt+E.
        return (k.Keycode == Key.KpEnter ? Key.Enter : k.Keycode) == a.Tecla
            && k.AltPressed == a.Alt && k.CtrlPressed == a.Ctrl && k.ShiftPressed == a.Shift;
    }

    // Indice 0-based (prefixo1 + n = barra1_n...) da acao que bate, ou -1.
    public static int Indice(string prefixo, int quantas, InputEventKey k)
    {
        // Ids are prefix plus 1..quantas, but the result is 0-based. For example, "barra1_" with
        // F3 returns 2.
        for (int i = 0; i < quantas; i++) if (Bate(prefixo + (i + 1), k)) return i;
        return -1;
    }

    // Segurando a acao: a tecla da acao E os modificadores que a compoem estao
    // pressionados NESTE momento (e nenhum outro modificador).
    public static bool Segurando(string id)
    {
        if (!_por_id.TryGetValue(id, out var a) || a.Tecla == Key.None) return false;
        // Windows: o estado real do hardware pelo user32, com a janela em foco.
        if (OperatingSystem.IsWindows())
            return DisplayServer.WindowIsFocused() && Apertada(a.Tecla)
                   && Apertada(Key.Alt) == a.Alt && Apertada(Key.Ctrl) == a.Ctrl && Apertada(Key.Shift) == a.Shift;
        // Outros SOs: o estado do Godot e os modificadores do ultimo evento.
        return Input.IsKeyPressed(a.Tecla) && _alt == a.Alt && _ctrl == a.Ctrl && _shift == a.Shift;
    }

    // O estado REAL do hardware (user32) no Windows, nao o do Godot. Fora do
    // Windows (ou tecla sem codigo VK), usa o Godot.
    public static bool Apertada(Key t)
    {
        int vk = OperatingSystem.IsWindows() ? _vk(t) : 0;
        // Bit 0x8000 is set while the key is down at the moment of the call.
        return vk != 0 ? (GetAsyncKeyState(vk) & 0x8000) != 0 : Input.IsKeyPressed(t);
    }

    // Key -> VK_* do Windows, onde as letras sao as MAIUSCULAS (0x41-0x5A).
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    static extern Int16 GetAsyncKeyState(Int32 virtualKey);

    static Int32 _vk(Key t) {
        // Relies on F1..F24 and Kp0..Kp9 being contiguous in Key. For example, F5 gives 0x74 and
        // Kp3 gives 0x63. Keys not listed return 0 and fall back to Godot.
        if ((int)t >= (int)Key.F1 && (int)t <= (int)Key.F24) return 0x70 + ((int)t - (int)Key.F1);    // VK_F1..F24
        if ((int)t >= (int)Key.Kp0 && (int)t <= (int)Key.Kp9) return 0x60 + ((int)t - (int)Key.Kp0);  // numpad
        return t switch {
            >= (Key)'0' and <= (Key)'9' => 0x30 + ((int)t - (int)Key.Key0),
            >= (Key)'A' and <= (Key)'Z' => 0x41 + ((int)t - (int)Key.A),
            Key.Alt => 0x12, Key.Ctrl => 0x11, Key.Shift => 0x10, Key.Space => 0x20, Key.Tab => 0x09,
            Key.Insert => 0x2D, Key.Delete => 0x2E, Key.Home => 0x24, Key.End => 0x23, Key.Pageup => 0x21, Key.Pagedown => 0x22,
            _ => 0
        };
    }

    // Segundos desde a ultima tecla/clique no jogo.
    public static double SegundosParado() => (Time.GetTicksMsec() - _ultimo_input) / 1000.0;

    // Observado no _Input global so de olhar: ticks da ultima tecla/clique, e
    // os modificadores como chegaram no evento. Nao consome nada.
    static ulong _ultimo_input;
    static bool _alt, _ctrl, _shift;

    public static void Observar(InputEvent e)
    {
        // Only presses reset the idle time. Releases and mouse motion do not.
        if ((e is InputEventKey tk && tk.Pressed) || (e is InputEventMouseButton mb && mb.Pressed)) _ultimo_input = Time.GetTicksMsec();
        // Any event with modifiers refreshes them, releases and mouse motion included.
        if (e is InputEventWithModifiers im) { _alt = im.AltPressed; _ctrl = im.CtrlPressed; _shift = im.ShiftPressed; }
    }

    // Nome legivel da tecla ("Bracket Left" -> "[").
    public static string NomeDaTecla(Key t) => t switch
    {
        Key.None => "-",
        >= Key.Key0 and <= Key.Key9 => ((int)(t - Key.Key0)).ToString(),
        >= Key.Kp0 and <= Key.Kp9 => "Num" + (int)(t - Key.Kp0),
        Key.Insert => "Insert", Key.Delete => "Delete", Key.Home => "Home", Key.End => "End",
        Key.Pageup => "PgUp", Key.Pagedown => "PgDn", Key.Tab => "Tab", Key.Space => "Espaco",
        Key.Enter => "Enter", Key.Quoteleft => "'", Key.Minus => "-", Key.Equal => "=",
        Key.Comma => ",", Key.Period => ".", Key.Slash => "/", Key.Semicolon => ";", Key.Apostrophe => "~",
        Key.Bracketleft => "[", Key.Bracketright => "]", Key.Backslash => "\\",
        _ => OS.GetKeycodeString(t)
    };

    // A combinacao por extenso: "Alt+I" (ou "-" se sem tecla).
    public static string Texto(string id)
    {
        // An unknown id gives "", while a known action with no key gives "-".
        if (!_por_id.TryGetValue(id, out var a)) return "";
        return Texto(a.Tecla, a.Alt, a.Ctrl, a.Shift);
    }

    /// <summary>
    /// The order is always Ctrl, Alt, Shift. For example, Alt with F10 gives "Alt+F10".
    /// </summary>
    public static string Texto(Key t, bool alt, bool ctrl, bool shift) =>
        t == Key.None ? "-" : (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (shift ? "Shift+" : "") + NomeDaTecla(t);

    // A combinacao curta pra caber em botao: "A+I" / "C+D" ("" se sem tecla).
    public static string Curto(string id)
    {
        if (!_por_id.TryGetValue(id, out var a) || a.Tecla == Key.None) return "";
        return (a.Ctrl ? "C+" : "") + (a.Alt ? "A+" : "") + (a.Shift ? "S+" : "") + NomeDaTecla(a.Tecla);
    }

    // Uma combinacao proibida: Esc, Print, os modificadores e travas soltos,
    // Enter sem modificador, Backspace, as setas e Alt+F4.
    public static bool Proibida(Key t, bool alt, bool ctrl, bool shift)
    {
        // The Shift..Scrolllock range depends on Key keeping the modifiers and locks contiguous.
        // Key.None is reported as forbidden here too.
        if (t == Key.None || t == Key.Escape || t == Key.Print
            || (t >= Key.Shift && t <= Key.Scrolllock)) return true;
        // Enter with any modifier is allowed, as in the Alt+Enter default.
        if ((t == Key.Enter || t == Key.KpEnter) && !alt && !ctrl && !shift) return true;
        if (t == Key.Backspace || t == Key.Left || t == Key.Up || t == Key.Right || t == Key.Down) return true;
        return t == Key.F4 && alt;
    }

    // Define a tecla da acao. Retorna a acao que ficou sem tecla por causa da
    // troca (pra avisar quem chamou), ou null.
    public static Acao Definir(Acao a, Key tecla, bool alt, bool ctrl, bool shift)
    {
        if (tecla == Key.KpEnter) tecla = Key.Enter;
        Acao conflitada = null;
        // Whoever held the same combination loses it. Every match is cleared, and the last one
        // found is returned.
        if (tecla != Key.None)
            foreach (var o in Todas)
                if (o != a && o.Tecla == tecla && o.Alt == alt && o.Ctrl == ctrl && o.Shift == shift)
                { o.Tecla = Key.None; o.Alt = o.Ctrl = o.Shift = false; conflitada = o; }
        // With no key, the modifiers are forced off, so a cleared action is always saved as
        // "0,0,0,0".
        a.Tecla = tecla; a.Alt = tecla != Key.None && alt; a.Ctrl = tecla != Key.None && ctrl; a.Shift = tecla != Key.None && shift;
        _gravar();
        Mudou?.Invoke();
        return conflitada;
    }

    // Volta ao padrao de fabrica. aba -1 = tudo; senao so a aba dada. Onde o
    // padrao colidiria com uma tecla que ficou em outra aba, anula a que
    // ficou fora.
    public static void Padrao(int aba = -1)
    {
        // Restoring everything skips the collision pass. Restoring one tab lets that tab win over
        // keys moved into other tabs.
        foreach (var a in Todas) if (aba < 0 || a.Aba == aba)
            { a.Tecla = a.PadraoTecla; a.Alt = a.PadraoAlt; a.Ctrl = a.PadraoCtrl; a.Shift = a.PadraoShift; }
        if (aba >= 0)
            foreach (var a in Todas) if (a.Aba == aba)
                foreach (var o in Todas) if (o.Aba != aba && o.Tecla != Key.None && o.Tecla == a.Tecla && o.Alt == a.Alt && o.Ctrl == a.Ctrl && o.Shift == a.Shift)
                    { o.Tecla = Key.None; o.Alt = o.Ctrl = o.Shift = false; }
        _gravar();
        Mudou?.Invoke();
    }

    static void _ler()
    {
        var cf = new ConfigFile();
        // A missing or unreadable file leaves every action on its default.
        if (cf.Load(_ARQ) != Error.Ok) return;
        var lidas = new HashSet<Acao>();
        foreach (var a in Todas)
        {
            if (!cf.HasSectionKey("teclas", a.Id)) continue;
            // The format is "keycode,alt,ctrl,shift", for example "69,1,0,0" for Alt+E. Malformed
            // entries are skipped and keep the default.
            var p = ((string)cf.GetValue("teclas", a.Id, "")).Split(',');
            if (p.Length == 4 && long.TryParse(p[0], out long t))
            { a.Tecla = (Key)t; a.Alt = p[1] == "1"; a.Ctrl = p[2] == "1"; a.Shift = p[3] == "1"; lidas.Add(a); }
        }
        bool mudou_algo = false;
        // The file only holds changed actions, so a default can collide with a key the user moved
        // onto another action. The loaded one wins.
        foreach (var a in Todas)
        {
            if (lidas.Contains(a) || a.Tecla == Key.None) continue;
            foreach (var o in lidas)
                if (o.Tecla == a.Tecla && o.Alt == a.Alt && o.Ctrl == a.Ctrl && o.Shift == a.Shift)
                { Log.Info($"teclas: \"{a.Id}\" sem tecla ({NomeDaTecla(a.Tecla)} e de \"{o.Id}\")"); a.Tecla = Key.None; a.Alt = a.Ctrl = a.Shift = false; mudou_algo = true; break; }
        }
        // Saves so that the clearing survives. A cleared action is no longer on its default and is
        // therefore written.
        if (mudou_algo) _gravar();
    }

    static void _gravar()
    {
        var cf = new ConfigFile();
        // Only changed actions are written, so editing a default in Registrar also moves users who
        // never customized it.
        foreach (var a in Todas) if (!a.NoPadrao) cf.SetValue("teclas", a.Id, $"{(long)a.Tecla},{(a.Alt ? 1 : 0)},{(a.Ctrl ? 1 : 0)},{(a.Shift ? 1 : 0)}");
        cf.Save(_ARQ);
    }

}
