// =====================================================
// gaviao.cs
//
// Os numeros do voo do gaviao. Relidos de gaviao.json
// sempre que o arquivo muda, e gravados de volta quando
// alguem mexe neles dentro do jogo.
// =====================================================
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using EvneVik.Core;

namespace EvneVik.Data
{
    /// <summary>
    /// Holds the flight values as mutable static fields. Conferir pulls them from gaviao.json and
    /// Gravar pushes them back. Both share the timestamp fields below, so a file that Gravar has
    /// just written is not read again as if it had changed.
    /// </summary>
    public static class AjustesGaviao
    {
        /// <summary>
        /// Tick count in milliseconds of the last time Conferir actually went to disk; it limits
        /// disk checks to one per second.
        /// </summary>
        private static ulong ultimaConferencia;
        /// <summary>
        /// UTC write time seen on the last check or after the last save; default(DateTime) marks a
        /// missing file.
        /// </summary>
        private static DateTime ultimaEscrita;
        /// <summary>
        /// False until the first check or save, so the first Conferir call always reaches the disk
        /// whatever the throttle says.
        /// </summary>
        private static bool conferido;

        /// <summary>
        /// These defaults stay until the file supplies a value; a key that is missing or not a
        /// number keeps the field's current value.
        /// </summary>
        public static float Giro = 270f;
        public static float Altura = 4.15f;
        public static float Tamanho = 1.37f;
        public static float VelocidadeAsa = 0.55f;
        public static float Balanco = 0.16f;
        public static float Ritmo = 1.7f;

        // Sobe a cada leitura ou gravacao do arquivo
        public static int Versao { get; private set; }

        /// <summary>
        /// Cheap to call every frame: within 1000 ms of the last real check it returns at once.
        /// After a check at tick 0, a call at 500 does nothing, while a call at 1200 reads the
        /// file's write time and parses only if that time differs.
        /// </summary>
        public static void Conferir()
        {
            ulong agora = Godot.Time.GetTicksMsec();

            if (conferido && agora - ultimaConferencia < 1000UL)
                return;

            ultimaConferencia = agora;
            string caminho = ClientConfig.SystemFile("gaviao.json", null);
            DateTime escrita = File.Exists(caminho) ? File.GetLastWriteTimeUtc(caminho) : default(DateTime);

            if (conferido && escrita == ultimaEscrita)
                return;

            // Recorded before parsing, so a broken file is not tried again until its write time
            // changes.
            ultimaEscrita = escrita;
            conferido = true;

            // No file: the current values stay and Versao does not rise.
            if (escrita == default(DateTime))
                return;

            try
            {
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(caminho)))
                {
                    JsonElement raiz = doc.RootElement;
                    Giro = Ler(raiz, "giro", Giro);
                    Altura = Ler(raiz, "altura", Altura);
                    Tamanho = Ler(raiz, "tamanho", Tamanho);
                    VelocidadeAsa = Ler(raiz, "velocidade_asa", VelocidadeAsa);
                    Balanco = Ler(raiz, "balanco", Balanco);
                    Ritmo = Ler(raiz, "ritmo", Ritmo);
                    // Rises only after a successful parse, so consumers can compare it with a
                    // stored number to know when to refresh.
                    Versao++;
                    Log.Info($"gaviao.json: giro={Giro} altura={Altura} tamanho={Tamanho} asa={VelocidadeAsa}");
                }
            }
            catch (Exception e)
            {
                // A read or parse failure is only logged; the fields keep the values they already
                // had.
                Log.Warn("gaviao.json: " + e.Message);
            }
        }

        private static float Ler(JsonElement raiz, string nome, float padrao)
        {
            // Falls back to padrao when the key is absent or is not a JSON number, so "giro":
            // "300" written as a string is ignored.
            return !raiz.TryGetProperty(nome, out var v) || v.ValueKind != JsonValueKind.Number ? padrao : v.GetSingle();
        }

        /// <summary>
        /// Stores the new write time after saving, so the next Conferir sees no change and does not
        /// reparse what was just saved; Versao still rises so consumers refresh.
        /// </summary>
        public static void Gravar()
        {
            string caminho = ClientConfig.SystemFile("gaviao.json", null);
            try
            {
                // The parent folder is created first because WriteAllText needs it to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(caminho));
                File.WriteAllText(caminho, Json());
                ultimaEscrita = File.GetLastWriteTimeUtc(caminho);
                conferido = true;
                Versao++;
            }
            catch (Exception e)
            {
                Log.Warn("gaviao.json: nao consegui gravar - " + e.Message);
            }
        }

        private static string Json()
        {
            // Invariant culture keeps a dot as the decimal separator, so 4.15 is written as 4.15
            // and never 4,15 under a comma locale, which the JSON parser would reject.
            CultureInfo inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine("{");
            // "leia" is a note for people who edit the file; Ler never reads it, since it is not
            // one of the numeric keys.
            Linha(sb, "leia", Aspas("Da para mexer nestes numeros dentro do jogo: F11 > Gaviao. O arquivo e relido sozinho, nao precisa fechar o jogo."), true);
            Linha(sb, "giro", Giro.ToString(inv), true);
            Linha(sb, "altura", Altura.ToString(inv), true);
            Linha(sb, "tamanho", Tamanho.ToString(inv), true);
            Linha(sb, "velocidade_asa", VelocidadeAsa.ToString(inv), true);
            Linha(sb, "balanco", Balanco.ToString(inv), true);
            // The last entry passes false so that no trailing comma is written, which JSON does
            // not allow.
            Linha(sb, "ritmo", Ritmo.ToString(inv), false);
            sb.AppendLine("}");
            return sb.ToString();
        }

        private static void Linha(StringBuilder sb, string nome, string valor, bool virgula)
        {
            sb.AppendLine("  " + Aspas(nome) + ": " + valor + (virgula ? "," : ""));
        }

        private static string Aspas(string texto)
        {
            // Wraps the text in double quotes exactly as given.
            return "\"" + texto + "\"";
        }
    }
}
