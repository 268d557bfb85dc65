using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

/// Memória da posição das janelas entre sessões: guarda onde cada janela foi arrastada e
/// volta lá ao reabri-la. Ficheiro best-effort.
public static class PosicaoDasJanelas
{
    private const string Ficheiro = "user://janelas.cfg";
    private static ConfigFile cfg;

    private static ConfigFile Cfg()
    {
        if (cfg != null) return cfg;
        cfg = new ConfigFile();
        // A missing file leaves an empty config.
        if (FileAccess.FileExists(Ficheiro)) cfg.Load(Ficheiro);
        return cfg;
    }

    /// Chamar no OnHidden — guarda a posição livre da janela.
    public static void Guardar(Control janela)
    {
        if (janela == null) return;
        // The key is the type name, so all instances of one class share a single position.
        Cfg().SetValue("pos", janela.GetType().Name, janela.Position);
        cfg.Save(Ficheiro);
    }

    /// Chamar no OnShown, depois do CentrarNoCliente — restaura se houver memória,
    /// dentro da área visível (a janela reabre onde foi fechada, mesmo que a resolução mude).
    public static void Aplicar(Control janela)
    {
        if (janela == null || !Cfg().HasSectionKey("pos", janela.GetType().Name)) return;
        Vector2 p = (Vector2)cfg.GetValue("pos", janela.GetType().Name);
        Vector2 vista = UiTheme.ViewSize(janela);
        // X may go negative but keeps at least 40 px on screen. Example: width 300, view 1280
        // gives a range of -260 to 1240.
        p.X = Mathf.Clamp(p.X, 40 - janela.Size.X, Mathf.Max(0, vista.X - 40));
        p.Y = Mathf.Clamp(p.Y, 0, Mathf.Max(0, vista.Y - 30));
        // garante um bocado sempre visível
        if (p.X + janela.Size.X / 2 > vista.X || p.X < -janela.Size.X / 2)
            p.X = Mathf.Clamp(p.X, 0, Mathf.Max(0, vista.X - janela.Size.X));
        if (p.Y + janela.Size.Y / 2 > vista.Y)
            p.Y = Mathf.Clamp(p.Y, 0, Mathf.Max(0, vista.Y - janela.Size.Y));
        janela.Position = p;
    }

    // —— qual janela estava aberta —— memória entre logins: ao reabrir reabrem as que estavam,
    // SÓ as janelas conhecidas (estas).
    private static readonly HashSet<string> Geridas = new()
        { "InventoryWindow", "CharacterWindow", "SkillWindow", "QuestWindow", "AchievementWindow", "EmojiWindow" };

    /// Chamar no fecho de cada janela — guarda a lista com a viewport ainda viva.
    public static void GuardarAbertas(Node raiz)
    {
        if (raiz == null) return;
        var lista = new List<string>();
        foreach (Node n in raiz.GetChildren())
            if (n is Control c && c.Visible && Geridas.Contains(c.GetType().Name))
                lista.Add(c.GetType().Name);
        // An empty list is stored as "", which ReabrirAbertas treats as nothing to reopen.
        Cfg().SetValue("abertas", "lista", string.Join(",", lista));
        cfg.Save(Ficheiro);
    }

    private static bool jaReaberto;
    /// Ao entrar no jogo (1.ª aparição) reabre as que estavam abertas, através do Toggle de cada uma.
    public static void ReabrirAbertas(Node raiz)
    {
        if (jaReaberto || raiz == null) return;
        // The flag is set before reading, so even an empty or failed list is never retried this
        // session.
        jaReaberto = true;                               // só no arranque da sessão, uma vez
        string lista = (string)Cfg().GetValue("abertas", "lista", "");
        if (lista.Length == 0) return;
        var setLista = new HashSet<string>(lista.Split(',', StringSplitOptions.RemoveEmptyEntries));
        foreach (Node n in raiz.GetChildren())
            if (n is Control c && !c.Visible && setLista.Contains(c.GetType().Name))
            {
                // Toggle is found by reflection with no parameters. A window without it is
                // skipped, and an exception is logged so the other windows still reopen.
                try { c.GetType().GetMethod("Toggle", Type.EmptyTypes)?.Invoke(c, null); }
                catch (Exception ex) { Log.Warn($"Reabrir {c.GetType().Name}: {ex.Message}"); }
            }
    }
}
