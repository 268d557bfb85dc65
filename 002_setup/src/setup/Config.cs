using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace QuameVio
{
    internal sealed class ArquivoCfg
    {
        private readonly string _caminho;
        private readonly List<string> _linhas = new List<string>();
        private string _nl = "\n";
        public readonly bool Existia;

        public ArquivoCfg(string caminho)
        {
            _caminho = caminho;
            if (!File.Exists(caminho))
                return;

            Existia = true;
            string txt = File.ReadAllText(caminho, Encoding.UTF8);
            if (txt.Length > 0 && txt[0] == '\uFEFF')
                txt = txt.Substring(1);
            if (txt.Contains("\r\n"))
                _nl = "\r\n";
            txt = txt.Replace("\r\n", "\n");
            if (txt.EndsWith("\n"))
                txt = txt.Substring(0, txt.Length - 1);
            if (txt.Length > 0)
                _linhas.AddRange(txt.Split('\n'));
        }

        private static bool Cabecalho(string linha, out string nome)
        {
            nome = null;
            string t = linha.Trim();
            if (t.Length < 3 || t[0] != '[' || t[t.Length - 1] != ']')
                return false;

            string n = t.Substring(1, t.Length - 2);
            foreach (char c in n)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '.' && c != '/' && c != '-' && c != ' ')
                    return false;
            }
            nome = n;
            return true;
        }

        private int Secao(string secao)
        {
            string nome;
            for (int i = 0; i < _linhas.Count; i++)
            {
                if (Cabecalho(_linhas[i], out nome) && nome == secao)
                    return i;
            }
            return -1;
        }

        private int FimDaSecao(int inicio)
        {
            string nome;
            for (int i = inicio + 1; i < _linhas.Count; i++)
            {
                if (Cabecalho(_linhas[i], out nome))
                    return i;
            }
            return _linhas.Count;
        }

        private int Chave(string secao, string chave)
        {
            int inicio = Secao(secao);
            if (inicio < 0)
                return -1;

            int fim = FimDaSecao(inicio);
            for (int i = inicio + 1; i < fim; i++)
            {
                string linha = _linhas[i];
                int eq = linha.IndexOf('=');
                if (eq > 0 && linha.Substring(0, eq).Trim() == chave)
                    return i;
            }
            return -1;
        }

        public string Valor(string secao, string chave)
        {
            int i = Chave(secao, chave);
            if (i < 0)
                return null;

            string linha = _linhas[i];
            int eq = linha.IndexOf('=');
            return linha.Substring(eq + 1).Trim();
        }

        public void Gravar(string secao, string chave, string valor)
        {
            int i = Chave(secao, chave);
            if (i >= 0)
            {
                _linhas[i] = chave + "=" + valor;
                return;
            }

            int inicio = Secao(secao);
            if (inicio < 0)
            {
                if (_linhas.Count > 0 && _linhas[_linhas.Count - 1].Trim() != "")
                    _linhas.Add("");
                _linhas.Add("[" + secao + "]");
                _linhas.Add("");
                _linhas.Add(chave + "=" + valor);
                return;
            }

            int fim = FimDaSecao(inicio) - 1;
            while (fim > inicio && _linhas[fim].Trim() == "")
                fim--;
            _linhas.Insert(fim + 1, chave + "=" + valor);
        }

        public void Salvar()
        {
            string txt = string.Join(_nl, _linhas.ToArray()) + _nl;
            File.WriteAllText(_caminho, txt, new UTF8Encoding(false));
        }
    }

    internal static class ConfigValues
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string BoolToText(bool v) { return v ? "true" : "false"; }
        public static string IntToText(int v) { return v.ToString(Inv); }
        public static string DoubleToText(double v) { return v.ToString("0.0###", Inv); }
        public static string QuoteText(string v) { return "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        public static bool ParseBool(string t, bool padrao)
        {
            if (t == null)
                return padrao;
            if (t == "true") return true;
            if (t == "false") return false;
            double d;
            if (!double.TryParse(t, NumberStyles.Float, Inv, out d))
                return padrao;
            return d != 0;
        }

        public static double ParseDouble(string t, double padrao)
        {
            double d;
            return (t != null && double.TryParse(t, NumberStyles.Float, Inv, out d)) ? d : padrao;
        }

        public static int ParseInt(string t, int padrao) { return (int)ParseDouble(t, padrao); }

        public static string ParseQuoted(string t, string padrao)
        {
            if (t == null || t.Length < 2 || t[0] != '"' || t[t.Length - 1] != '"')
                return padrao;
            return t.Substring(1, t.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }

    internal sealed class Opcoes
    {
        // Qualidade
        public int Sprites = 1;
        public int Antialias = 1;
        public int Visual = 1;
        public int Reflexos = 0;
        public int Clima = 1;
        public int Cursor = 10;
        public string Tamanho = "";
        public double Escala3D = 1.0;
        public double Brilho = 1.0;
        public bool Luzes = true;
        public bool Ciclo = true;
        public bool Sombra = true;
        // Desempenho
        public int MaxFps = 0;
        public bool VSync = false;
        public int ModoTela = 0;
        public bool MostrarFps = false;
        // Leve
        public bool MapasHd = false;
        public bool Passos = true;
        public bool SonsUi = true;
        public bool Neblina = true;
        public bool LuzChao = true;
        public bool IconesHd = true;
        public bool EfeitoMorte = true;
        public bool UltraLeve = false;
        public bool Classico = false;
        public bool Comprimir = false;
        public bool EfeitosLeves = false;
        // Modo de gráfico: bonito, leve, leve_dx, leve_vk
        public string Modo = "";
        // Som
        public double Geral = 0.5;
        public double Efeitos = 0.6;
        public double ClimaVol = 0.4;
        public double Musica = 0.5;
        public bool Mudo = false;
        // Interface
        public double Interface = 1.0;
        public string Tema = "claro"; // claro ou escuro

        private static int Faixa(int v, int a, int b) { return Math.Max(a, Math.Min(b, v)); }
        private static double Faixa(double v, double a, double b) { return Math.Max(a, Math.Min(b, v)); }

        public void Ler(ArquivoCfg c)
        {
            string sprites2 = c.Valor("graphics", "sprites2");
            string sprites = c.Valor("graphics", "sprites");
            if (sprites2 != null)
                Sprites = Faixa(ConfigValues.ParseInt(sprites2, Sprites), 0, 4);
            else if (sprites != null)
            {
                int v = ConfigValues.ParseInt(sprites, 1);
                Sprites = v <= 0 ? 0 : (v == 7 ? 4 : (v == 6 ? 3 : (v == 1 ? 1 : 2)));
            }
            Antialias = Faixa(ConfigValues.ParseInt(c.Valor("graphics", "antialias"), Antialias), 0, 3);
            Escala3D = Faixa(ConfigValues.ParseDouble(c.Valor("graphics", "render_scale"), Escala3D), 0.5, 2.0);
            Visual = Faixa(ConfigValues.ParseInt(c.Valor("graphics", "visual"), Visual), 0, 2);
            Modo = ConfigValues.ParseQuoted(c.Valor("graphics", "modo_grafico"), Modo);
            Reflexos = Faixa(ConfigValues.ParseInt(c.Valor("graphics", "reflections"), Reflexos), 0, 2);
            Passos = ConfigValues.ParseBool(c.Valor("graphics", "passos_som"), Passos);
            SonsUi = ConfigValues.ParseBool(c.Valor("graphics", "ui_sounds"), SonsUi);
            Sombra = ConfigValues.ParseBool(c.Valor("graphics", "sombra_desenhada"), Sombra);
            MapasHd = ConfigValues.ParseBool(c.Valor("graphics", "mapas_hd"), MapasHd);
            Ciclo = ConfigValues.ParseBool(c.Valor("graphics", "ciclo_dia_noite"), Ciclo);
            Luzes = ConfigValues.ParseBool(c.Valor("graphics", "luzes_do_mapa"), Luzes);
            MostrarFps = ConfigValues.ParseBool(c.Valor("graphics", "mostrar_fps"), MostrarFps);
            Cursor = Faixa(ConfigValues.ParseInt(c.Valor("graphics", "cursor_growth"), Cursor), 0, 100);
            Brilho = Faixa(ConfigValues.ParseDouble(c.Valor("graphics", "brightness"), Brilho), 0.6, 1.5);
            Clima = Faixa(ConfigValues.ParseInt(c.Valor("graphics", "weather_quality"), Clima), 0, 2);
            MaxFps = Math.Max(0, ConfigValues.ParseInt(c.Valor("graphics", "max_fps"), MaxFps));
            VSync = ConfigValues.ParseBool(c.Valor("graphics", "vsync"), VSync);
            ModoTela = Faixa(ConfigValues.ParseInt(c.Valor("graphics", "window_mode"), ModoTela), 0, 1);
            Tamanho = ConfigValues.ParseQuoted(c.Valor("graphics", "janela_tamanho"), Tamanho);
            UltraLeve = ConfigValues.ParseBool(c.Valor("graphics", "ultra_leve"), UltraLeve);
            Classico = ConfigValues.ParseBool(c.Valor("graphics", "modo_classico"), Classico);
            Comprimir = ConfigValues.ParseBool(c.Valor("graphics", "comprimir_texturas"), Comprimir);
            EfeitosLeves = ConfigValues.ParseBool(c.Valor("graphics", "efeitos_minimos"), EfeitosLeves);
            Neblina = ConfigValues.ParseBool(c.Valor("graphics", "neblina_oficial"), Neblina);
            LuzChao = ConfigValues.ParseBool(c.Valor("graphics", "luz_do_chao_personagens"), LuzChao);
            IconesHd = ConfigValues.ParseBool(c.Valor("graphics", "icones_hd"), IconesHd);
            EfeitoMorte = ConfigValues.ParseBool(c.Valor("graphics", "efeito_morte"), EfeitoMorte);
            Geral = ConfigValues.ParseDouble(c.Valor("audio", "master"), Geral);
            Efeitos = ConfigValues.ParseDouble(c.Valor("audio", "effects"), Efeitos);
            ClimaVol = ConfigValues.ParseDouble(c.Valor("audio", "weather"), ClimaVol);
            Musica = ConfigValues.ParseDouble(c.Valor("audio", "music"), Musica);
            Mudo = ConfigValues.ParseBool(c.Valor("audio", "muted"), Mudo);
            Interface = Faixa(ConfigValues.ParseDouble(c.Valor("ui", "scale"), Interface), 0.6, 1.6);
            Tema = ConfigValues.ParseQuoted(c.Valor("ui", "tema"), Tema) == "escuro" ? "escuro" : "claro";
        }

        public Dictionary<string, string> Texto()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            d["graphics/sprites2"] = ConfigValues.IntToText(Sprites);
            d["graphics/antialias"] = ConfigValues.IntToText(Antialias);
            d["graphics/render_scale"] = ConfigValues.DoubleToText(Escala3D);
            d["graphics/visual"] = ConfigValues.IntToText(Visual);
            if (ModoValido(Modo)) d["graphics/modo_grafico"] = ConfigValues.QuoteText(Modo);
            d["graphics/reflections"] = ConfigValues.IntToText(Reflexos);
            d["graphics/passos_som"] = ConfigValues.BoolToText(Passos);
            d["graphics/ui_sounds"] = ConfigValues.BoolToText(SonsUi);
            d["graphics/sombra_desenhada"] = ConfigValues.BoolToText(Sombra);
            d["graphics/mapas_hd"] = ConfigValues.BoolToText(MapasHd);
            d["graphics/ciclo_dia_noite"] = ConfigValues.BoolToText(Ciclo);
            d["graphics/luzes_do_mapa"] = ConfigValues.BoolToText(Luzes);
            d["graphics/mostrar_fps"] = ConfigValues.BoolToText(MostrarFps);
            d["graphics/cursor_growth"] = ConfigValues.IntToText(Cursor);
            d["graphics/brightness"] = ConfigValues.DoubleToText(Brilho);
            d["graphics/weather_quality"] = ConfigValues.IntToText(Clima);
            d["graphics/max_fps"] = ConfigValues.IntToText(MaxFps);
            d["graphics/vsync"] = ConfigValues.BoolToText(VSync);
            d["graphics/window_mode"] = ConfigValues.IntToText(ModoTela);
            d["graphics/janela_tamanho"] = ConfigValues.QuoteText(Tamanho);
            d["graphics/ultra_leve"] = ConfigValues.BoolToText(UltraLeve);
            d["graphics/modo_classico"] = ConfigValues.BoolToText(Classico);
            d["graphics/comprimir_texturas"] = ConfigValues.BoolToText(Comprimir);
            d["graphics/efeitos_minimos"] = ConfigValues.BoolToText(EfeitosLeves);
            d["graphics/neblina_oficial"] = ConfigValues.BoolToText(Neblina);
            d["graphics/luz_do_chao_personagens"] = ConfigValues.BoolToText(LuzChao);
            d["graphics/icones_hd"] = ConfigValues.BoolToText(IconesHd);
            d["graphics/efeito_morte"] = ConfigValues.BoolToText(EfeitoMorte);
            d["graphics/ultra_leve_auto"] = ConfigValues.BoolToText(true);
            d["audio/master"] = ConfigValues.DoubleToText(Geral);
            d["audio/effects"] = ConfigValues.DoubleToText(Efeitos);
            d["audio/weather"] = ConfigValues.DoubleToText(ClimaVol);
            d["audio/music"] = ConfigValues.DoubleToText(Musica);
            d["audio/muted"] = ConfigValues.BoolToText(Mudo);
            d["ui/scale"] = ConfigValues.DoubleToText(Interface);
            d["ui/tema"] = ConfigValues.QuoteText(Tema);
            return d;
        }

        public static bool ModoValido(string m) { return m == "bonito" || m == "leve" || m == "leve_dx" || m == "leve_vk"; }

        public void Perfil(int p)
        {
            UltraLeve = (p == 0);
            if (p != 0)
            {
                Comprimir = false;
                EfeitosLeves = false;
            }
            switch (p)
            {
                case 0: Visual = 0; Reflexos = 0; Antialias = 0; Escala3D = 0.5; Clima = 0; Sprites = 0;
                    Luzes = Ciclo = Sombra = false; MapasHd = false; IconesHd = false; EfeitoMorte = false;
                    Neblina = LuzChao = false; Comprimir = true; EfeitosLeves = true; MaxFps = 30; break;
                case 1: Visual = 0; Reflexos = 0; Antialias = 0; Escala3D = 0.75; Clima = 0; Sprites = 0;
                    Luzes = Ciclo = Sombra = false; MapasHd = false; break;
                case 2: Visual = 0; Reflexos = 0; Antialias = 1; Escala3D = 1.0; Clima = 0; Sprites = 1; break;
                case 3: Visual = 1; Reflexos = 0; Antialias = 1; Escala3D = 1.0; Clima = 1; Sprites = 2; break;
                default: Visual = 2; Reflexos = 2; Antialias = 0; Escala3D = 2.0; Clima = 2; Sprites = 4;
                    Luzes = Ciclo = Sombra = true; MapasHd = false; IconesHd = true; EfeitoMorte = true; break;
            }
        }

        public int PerfilAtual()
        {
            for (int p = 4; p >= 0; p--)
            {
                Opcoes modelo = (Opcoes)this.MemberwiseClone();
                modelo.Perfil(p);
                if (modelo.Visual == Visual && modelo.Reflexos == Reflexos && modelo.Antialias == Antialias && modelo.Escala3D == Escala3D
                    && modelo.Clima == Clima && modelo.Sprites == Sprites && modelo.Luzes == Luzes && modelo.Ciclo == Ciclo
                    && modelo.Sombra == Sombra && modelo.MapasHd == MapasHd && modelo.UltraLeve == UltraLeve)
                    return p;
            }
            return -1;
        }

        public Opcoes Copia()
        {
            return (Opcoes)this.MemberwiseClone();
        }
    }
}
