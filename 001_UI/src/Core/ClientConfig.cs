using System;
using System.IO;
using Godot;

namespace EvneVik.Core;

using System.Collections.Generic;
using System.Text;

/// <summary>Configuração do cliente — persiste em client.cfg na pasta do jogo.</summary>
public static class ClientConfig
{
    /// <summary>
    /// Relative paths are resolved by ResolveFolder against the game folder; an empty or whitespace
    /// value there becomes "client".
    /// </summary>
    public static string DataFolder = "client";   // pasta dos arquivos (.grf) do RO
    /// <summary>Pasta de sistema, separada dos dados do RO pra não misturar arquivos.</summary>
    public static string SystemFolder = "client/sistema";
    /// <summary>Caminho absoluto da pasta de dados.</summary>
    public static string ClientPath => ResolveFolder(DataFolder);
    /// <summary>Caminho absoluto da pasta de sistema.</summary>
    public static string SystemDir => ResolveFolder(SystemFolder);
    /// <summary>Arquivo da pasta de sistema; se não estiver lá e houver um nome antigo, usa
    /// &lt;pasta de dados&gt;/System/&lt;nome antigo&gt; quando esse existir.</summary>
    public static string SystemFile(string name, string oldName = null)
    {
        // The new location wins whenever it exists or no old name is given. If neither file
        // exists, the new path is returned anyway, so callers create files in the system folder.
        string p = Path.Combine(SystemDir, name);
        if (File.Exists(p) || oldName == null) return p;
        string alt = Path.Combine(ClientPath, "System", oldName);
        return File.Exists(alt) ? alt : p;
    }
    public static string LoginHost = "127.0.0.1";   // = login_host do Configs/System_conf.lua
    /// <summary>Endereço do login oficial — vem ofuscado no DLL.</summary>
    internal const string EnderecoOficialOfuscado = "vFpmBK2KkbfB5sfEKKgrBLtpq6X/kp2aazGTNfzycGcCzwiN3iGIDHM9PMjZ";
    /// <summary>
    /// Null until first read. After that it is cached for the whole run, including the fallback
    /// after a failure, so decoding runs only once.
    /// </summary>
    private static (string host, int port)? _enderecoOficial;
    private static (string host, int port) EnderecoOficial
    {
        get
        {
            if (_enderecoOficial is {} e) return e;
            // Any failure here (bad Base64, Decifrar output, missing colon or non-numeric port)
            // logs a warning and caches the local fallback host with port 6900.
            try
            {
                string texto = System.Text.Encoding.ASCII.GetString(EvneVik.Resources.PacoteValviria.Decifrar(Convert.FromBase64String(EnderecoOficialOfuscado)));
                // LastIndexOf splits on the final colon only, so everything before it is the host.
                // A text with no colon gives -1, and the slice below throws into the catch.
                int sep = texto.LastIndexOf(':');
                _enderecoOficial = (texto[..sep], int.Parse(texto[(sep + 1)..]));
            }
            catch (Exception erro) { Log.Warn("[cfg] endereco oficial nao abriu (chave do pacote?): " + erro.Message); _enderecoOficial = ("127.0.0.1", 6900); }
            return _enderecoOficial.Value;
        }
    }
    /// <summary>Fora do celular e apontando pro servidor oficial.</summary>
    public static bool NoOficial => !NoCelular && LoginHost == EnderecoOficial.host;
    public static int LoginPort = 6900;
    public static string LastUser = "";
    /// <summary>Vaga lembrada por conta (seção ultima_vaga, chave = código da conta).</summary>
    public static readonly Dictionary<uint, int> UltimaVaga = new();
    public static bool ReadFolderFirst = true;
    public static bool CollectFromGrf = true;
    public static string TextEncoding = "windows-1252";
    public static int PacketVer = 20260219;

    private static string Path_ => OS.HasFeature("editor")
        ? ProjectSettings.GlobalizePath("res://client.cfg")
        : NoCelular ? ProjectSettings.GlobalizePath("user://client.cfg")
                    : System.IO.Path.Combine(PastaDoJogo, "client.cfg");

    /// <summary>Celular (Android/iOS): o servidor vem do data/celular.json embutido, não do client.cfg.</summary>
    public static bool NoCelular => OS.HasFeature("android") || OS.HasFeature("ios");

    /// <summary>Pasta do executável (no Mac, a pasta que contém o .app).</summary>
    public static string AoLadoDoJogo
    {
        get
        {
            string exe = OS.GetExecutablePath();
            // Inside a Mac bundle the executable lives in X.app/Contents/MacOS. Cutting at app + 4
            // keeps ".app", so "/Games/X.app/Contents/MacOS/X" yields "/Games". An index of 0 is
            // not treated as a bundle.
            int app = exe.IndexOf(".app/Contents/MacOS", StringComparison.OrdinalIgnoreCase);
            if (app > 0) return System.IO.Path.GetDirectoryName(exe[..(app + 4)]) ?? ".";
            return System.IO.Path.GetDirectoryName(exe) ?? ".";
        }
    }
    public static bool NoMac => OS.HasFeature("macos");
    /// <summary>Subpasta jogo/ ao lado do executável quando existe (fora do Mac); senão a própria pasta do executável.</summary>
    public static string PastaDoJogo
    {
        get
        {
            string jogo = System.IO.Path.Combine(AoLadoDoJogo, "jogo");
            // On the Mac the jogo subfolder is never used, even if it exists.
            return NoMac || !Directory.Exists(jogo) ? AoLadoDoJogo : jogo;
        }
    }

    /// <summary>Resolve a pasta relativa à pasta do jogo (res:// no editor, user:// no celular). Caminho
    /// absoluto é usado como está. Se a pasta não existir ali, tenta um nível acima.</summary>
    public static string ResolveFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) folder = "client";
        if (System.IO.Path.IsPathRooted(folder)) return folder;
        string pastaDoJogo = OS.HasFeature("editor") ? ProjectSettings.GlobalizePath("res://")
            : NoCelular ? ProjectSettings.GlobalizePath("user://") : PastaDoJogo;
        string usuario = System.IO.Path.GetFullPath(System.IO.Path.Combine(pastaDoJogo, folder));
        // A file counts too, so a setting that names a file rather than a folder also resolves.
        if (!Directory.Exists(usuario) && !File.Exists(usuario))
        {
            // The trailing separator is trimmed first, because GetParent of "dir/" returns "dir"
            // itself instead of its parent.
            var pai = Directory.GetParent(pastaDoJogo.TrimEnd('/', '\\'));
            if (pai != null)
            {
                string acima = System.IO.Path.GetFullPath(System.IO.Path.Combine(pai.FullName, folder));
                if (Directory.Exists(acima) || File.Exists(acima)) return acima;
            }
        }
        // When neither location exists, the game-folder path is returned, not the one above it.
        return usuario;
    }
    /// <summary>Extras (Papeis, Shortcuts, personagens.db) — irmãos de data/, nunca filhos.
    /// No editor ficam em res://, no celular em user://, no PC na pasta do jogo.</summary>
    public static string Fora(string subpasta)
    {
        if (OS.HasFeature("editor") || NoCelular)
            return ProjectSettings.GlobalizePath((NoCelular && !OS.HasFeature("editor") ? "user://" : "res://") + subpasta);
        return System.IO.Path.Combine(PastaDoJogo, subpasta);
    }

    /// <summary>Lembra a vaga escolhida da conta (só salva se mudou).</summary>
    public static void LembrarVaga(uint conta, int vaga)
    {
        // && binds tighter than ||. Account 0 is never stored, and an unchanged slot skips
        // rewriting the whole file.
        if (conta == 0 || UltimaVaga.TryGetValue(conta, out int atual) && atual == vaga) return;
        UltimaVaga[conta] = vaga;
        Save();
    }
    /// <summary>Vaga lembrada da conta, ou -1.</summary>
    public static int VagaLembrada(uint conta) => UltimaVaga.TryGetValue(conta, out int vaga) ? vaga : -1;

    /// <summary>Host/porta do res://data/celular.json, quando existe.</summary>
    private static void LerCelulaJson()
    {
        // A missing file, invalid JSON or a non-dictionary root leaves the current host and port.
        // An empty host or a port of 0 or less keeps the previous value.
        if (!Godot.FileAccess.FileExists("res://data/celular.json")) return;
        Variant json = Json.ParseString(Godot.FileAccess.GetFileAsString("res://data/celular.json"));
        if (json.VariantType != Variant.Type.Dictionary) return;
        var dados = json.AsGodotDictionary();
        if (dados.TryGetValue("host", out Variant host) && host.AsString() is { Length: > 0 } h) LoginHost = h;
        if (dados.TryGetValue("port", out Variant port) && port.AsInt32() > 0) LoginPort = port.AsInt32();
    }

    /// <summary>Lê o client.cfg; se não existe, cria com os padrões.</summary>
    public static void Load()
    {
        ConfigFile cfg = new();
        // Any load error, not only a missing file, takes this path and overwrites client.cfg with
        // defaults.
        if (cfg.Load(Path_) != Error.Ok)
        { // primeira execução (exe não traz client.cfg): cria o arquivo com os padrões já definidos
            // Mobile takes its server from celular.json; desktop takes the decoded built-in
            // address.
            if (NoCelular) LerCelulaJson();
            else { var (h, p) = EnderecoOficial; LoginHost = h; LoginPort = p; }
            Translator.Load(cfg);   // sem client.cfg: o serviço padrão e a pasta do cache
            // Apply runs before Save. The Save writes the file, so the next run takes the full
            // read path below.
            AudioSettings.Apply(); Save(); return;
        }
        DataFolder = (string)cfg.GetValue("client", "path", DataFolder);
        SystemFolder = (string)cfg.GetValue("client", "sistema", SystemFolder);
        ReadFolderFirst = (bool)cfg.GetValue("client", "read_folder_first", ReadFolderFirst);
        CollectFromGrf = (bool)cfg.GetValue("client", "coletar_da_grf", CollectFromGrf);
        TextEncoding = (string)cfg.GetValue("client", "text_encoding", TextEncoding);
        // host vazio ou o oficial → volta pro padrão do DLL.
        string host = ((string)cfg.GetValue("server", "host", "")).Trim();
        // A saved host equal to the built-in one counts as empty. It then gets the built-in port
        // too, which pairs with Save leaving the host out in that case.
        bool semHost = host.Length == 0 || host == EnderecoOficial.host;
        // On mobile the server keys in client.cfg are ignored. celular.json is read at the end of
        // Load and can override this.
        if (NoCelular) { var (h, p) = EnderecoOficial; LoginHost = h; LoginPort = p; }   // celular: client.cfg não vale ali
        else if (semHost) { var (h, p) = EnderecoOficial; LoginHost = h; LoginPort = p; }
        else { LoginHost = host; LoginPort = (int)cfg.GetValue("server", "port", LoginPort); }
        PacketVer = (int)cfg.GetValue("server", "packetver", PacketVer);
        LastUser = (string)cfg.GetValue("login", "last_user", LastUser);
        // Cleared first so a second Load drops accounts no longer in the file. Keys that are not
        // numbers are skipped.
        UltimaVaga.Clear();
        if (cfg.HasSection("ultima_vaga"))
            foreach (string chave in cfg.GetSectionKeys("ultima_vaga"))
                if (uint.TryParse(chave, out uint conta)) UltimaVaga[conta] = (int)cfg.GetValue("ultima_vaga", chave, 0);

        AudioSettings.Load(cfg);
        GraphicsSettings.Load(cfg);
        Lang.Load(cfg);
        Translator.Load(cfg);
        EvneVik.UI.UiTheme.Aplicar((string)cfg.GetValue("ui", "tema", "claro"));
        // Godot Variants hold floats as double, hence the double unbox before narrowing.
        EvneVik.UI.UiTheme.SetScale((float)(double)cfg.GetValue("ui", "scale", 1.0));
        EvneVik.UI.TopMenu.Expanded = (bool)cfg.GetValue("ui", "menu_expanded", true);
        EvneVik.UI.TopMenu.PosSalva = (Vector2)cfg.GetValue("ui", "menu_pos", EvneVik.UI.TopMenu.PosSalva);
        EvneVik.UI.StatusPanel.PosSalva = (Vector2)cfg.GetValue("ui", "status_pos", EvneVik.UI.StatusPanel.PosSalva);
        EvneVik.UI.HotBar.PosSalva = (Vector2)cfg.GetValue("ui", "atalhos_pos", EvneVik.UI.HotBar.PosSalva);
        EvneVik.UI.HotBar.Linhas = Mathf.Clamp((int)cfg.GetValue("ui", "atalhos_linhas", EvneVik.UI.HotBar.Linhas), 1, 4);
        EvneVik.Effects.EffectManager.Desligados = (bool)cfg.GetValue("graphics", "efeitos_desligados", false);
        // Opacity is kept at 0.1 or above. Turning effects off entirely goes through Desligados.
        EvneVik.Effects.EffectManager.OpacidadeMinha = Mathf.Clamp((float)(double)cfg.GetValue("graphics", "efeitos_meus", 1.0), 0.1f, 1f);
        EvneVik.Effects.EffectManager.OpacidadeAlheia = Mathf.Clamp((float)(double)cfg.GetValue("graphics", "efeitos_dos_outros", 1.0), 0.1f, 1f);
        EvneVik.World.CameraRig.SemTremor = (bool)cfg.GetValue("graphics", "tremor_desligado", false);
        EvneVik.UI.QuestTracker.Recolhido = (bool)cfg.GetValue("ui", "missoes_recolhidas", false);
        EvneVik.UI.QuestTracker.PosSalva = (Vector2)cfg.GetValue("ui", "missoes_pos", EvneVik.UI.QuestTracker.PosSalva);
        EvneVik.UI.BuffBar.PosSalva = (Vector2)cfg.GetValue("ui", "buffs_pos", EvneVik.UI.BuffBar.PosSalva);
        EvneVik.UI.ChatBox.TamanhoSalvo = (Vector2)cfg.GetValue("ui", "chat_tamanho", EvneVik.UI.ChatBox.TamanhoSalvo);
        EvneVik.UI.PmWindow.TamanhoSalvo = (Vector2)cfg.GetValue("ui", "pm_tamanho", EvneVik.UI.PmWindow.TamanhoSalvo);
        // Cleared before reading. Each factor is clamped to 0.6..1.6, so an edited file cannot
        // shrink or blow up a window.
        EvneVik.UI.TamanhoDasJanelas.Fatores.Clear();
        if (cfg.HasSection("escala_janelas"))
            foreach (string chave in cfg.GetSectionKeys("escala_janelas"))
                EvneVik.UI.TamanhoDasJanelas.Fatores[chave] = Mathf.Clamp((float)(double)cfg.GetValue("escala_janelas", chave, 1.0), 0.6f, 1.6f);
        EvneVik.Game.SkillBook.NivelEscolhido.Clear();
        if (cfg.HasSection("nivel_das_skills"))
            foreach (string chave in cfg.GetSectionKeys("nivel_das_skills"))
                if (int.TryParse(chave, out int skill)) EvneVik.Game.SkillBook.NivelEscolhido[skill] = (int)cfg.GetValue("nivel_das_skills", chave, 0);
        // Read last so the mobile server from celular.json overrides the built-in address set
        // above.
        if (NoCelular) LerCelulaJson();
        AudioSettings.Apply();
    }

    /// <summary>Grava o client.cfg inteiro.</summary>
    public static void Save()
    {
        // The file is rebuilt from scratch. Any key not written here or by the sub-Saves below is
        // dropped from client.cfg.
        ConfigFile cfg = new();
        cfg.SetValue("client", "path", DataFolder);
        cfg.SetValue("client", "sistema", SystemFolder);
        cfg.SetValue("client", "read_folder_first", ReadFolderFirst);
        cfg.SetValue("client", "coletar_da_grf", CollectFromGrf);
        cfg.SetValue("client", "text_encoding", TextEncoding);
        if (!NoOficial)   // no servidor oficial o host não é gravado: na leitura volta pro padrão do DLL
        {
            cfg.SetValue("server", "host", LoginHost);
            cfg.SetValue("server", "port", LoginPort);
        }
        cfg.SetValue("server", "packetver", PacketVer);
        cfg.SetValue("login", "last_user", LastUser);
        // Account codes are written as decimal strings, matching the uint.TryParse on load.
        foreach (var (conta, vaga) in UltimaVaga) cfg.SetValue("ultima_vaga", conta.ToString(), vaga);
        AudioSettings.Save(cfg);
        GraphicsSettings.Save(cfg);
        Lang.Save(cfg);
        Translator.Save(cfg);
        cfg.SetValue("ui", "scale", EvneVik.UI.UiTheme.Scale);
        cfg.SetValue("ui", "tema", EvneVik.UI.UiTheme.TemaEscolhido);
        cfg.SetValue("ui", "menu_expanded", EvneVik.UI.TopMenu.Expanded);
        cfg.SetValue("ui", "menu_pos", EvneVik.UI.TopMenu.PosSalva);
        cfg.SetValue("ui", "status_pos", EvneVik.UI.StatusPanel.PosSalva);
        cfg.SetValue("ui", "atalhos_pos", EvneVik.UI.HotBar.PosSalva);
        cfg.SetValue("ui", "atalhos_linhas", EvneVik.UI.HotBar.Linhas);
        cfg.SetValue("graphics", "efeitos_desligados", EvneVik.Effects.EffectManager.Desligados);
        cfg.SetValue("graphics", "efeitos_meus", (double)EvneVik.Effects.EffectManager.OpacidadeMinha);
        cfg.SetValue("graphics", "efeitos_dos_outros", (double)EvneVik.Effects.EffectManager.OpacidadeAlheia);
        cfg.SetValue("graphics", "tremor_desligado", EvneVik.World.CameraRig.SemTremor);
        cfg.SetValue("ui", "missoes_recolhidas", EvneVik.UI.QuestTracker.Recolhido);
        cfg.SetValue("ui", "missoes_pos", EvneVik.UI.QuestTracker.PosSalva);
        cfg.SetValue("ui", "buffs_pos", EvneVik.UI.BuffBar.PosSalva);
        // Tamanho das janelas: chat/PM em pixels; as janelas comuns salvam o FATOR de escala.
        cfg.SetValue("ui", "chat_tamanho", EvneVik.UI.ChatBox.TamanhoSalvo);
        cfg.SetValue("ui", "pm_tamanho", EvneVik.UI.PmWindow.TamanhoSalvo);
        foreach (var (chave, fator) in EvneVik.UI.TamanhoDasJanelas.Fatores)
            cfg.SetValue("escala_janelas", chave, (double)fator);
        // Nível escolhido de cada skill.
        if (cfg.HasSection("nivel_das_skills")) cfg.EraseSection("nivel_das_skills");
        foreach (var (skill, nivel) in EvneVik.Game.SkillBook.NivelEscolhido)
            cfg.SetValue("nivel_das_skills", skill.ToString(), nivel);
        cfg.Save(Path_);
    }
}
