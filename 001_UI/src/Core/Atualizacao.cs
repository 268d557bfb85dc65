/*
 * Brings the game folder in line with a signed file list from an update server before the game
 * starts. Comecar runs Atualizar on a background thread. Atualizar fetches the manifest and its
 * signature and verifies them against the embedded RSA key. It then hashes local files, using a
 * size-and-timestamp cache to skip rehashing, and downloads mismatched files to .baixando
 * temporaries with resume and mirror fallback. Only after every download is verified does it swap
 * files in and prune leftovers. Progress and outcome reach the UI through the static status
 * fields, which another thread reads until Terminou is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace EvneVik.Core
{
    // Conserta a pasta do jogo antes de abrir o jogo. Roda de uma thread:
    // busca o manifesto no servidor, confronta com os arquivos desta maquina
    // e corrige so o que falta ou ficou defasado.
    public static class Atualizacao
    {
        // Servidor padrao; um atualizador.txt na pasta do jogo aponta outro.
        public const string Endereco = "https://valsalix.com/atualizacao";

        // Chave que identifica a administracao do servidor: o manifesto so e
        // seguido se vier com esta assinatura.
        private const string ChavePublica =
            "<RSAKeyValue><Modulus>qdf+3t74PuiMlBZnaOa3ouyQXs/hsoCtQ/U3E9Xb0GfzkZnYZdsVXQykfQd08U4w" +
            "vIQa8Sct0WydXD8QY/AazVWKEW3ZyJAcWAAmVro3pP33ZjauKPqcx+NLcrauJqyEUH167PFlyopEyTgqhecVT2KR" +
            "VXzkTqw4z1asO3PHIhatrcNtbgEKsAJDkfXR74K8G3rk0pAZBUJeFX9k8YRpHI3E6ioX5Ri6lSNK29djsUWUNEgi" +
            "5XhRiKkAMZ9BYfp86s+qvmsd2dlZHsgppiLp/81AUN0jSMFT5WXEf8o1bu7qUQSOela3oTkn/p0GogeHnIne5d9V" +
            "HVF52eTHwp25ool9iFBEj84qqIhOo+l3d7/nR0K3oA5GvahJaZ251aZFipUQXD+qXLg0jO0pfo3CTnVir2DEXvJV" +
            "So3xRPe7pB+JVilX+KNmQuHV8+am1YQsgD6rNDFSfU/qlSPmJdytXS15xQwiAdwuaxKZgL5MyC3Tu4xF08sTqG59" +
            "762lLt2N</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // Pasta de dados do build Windows.
        private const string PastaDadosWindows = "data_RagnarokClient_windows_x86_64";

        /// <summary>
        /// Status written by the update thread and read by another thread: title, detail line and
        /// progress.
        /// </summary>
        public static volatile string Titulo = "Procurando atualizacoes...";
        public static volatile string Detalhe = "";
        /// <summary>
        /// A progress value of -1 means indeterminate and 1 means finished; values in between are
        /// fractions of the work done.
        /// </summary>
        public static double Progresso = -1;
        public static volatile bool Terminou;
        /// <summary>
        /// Reabrir is true when a file belonging to the executable was replaced, so the caller must
        /// relaunch for it to take effect.
        /// </summary>
        public static volatile bool Reabrir;
        public static volatile bool PodeJogar;
        public static volatile bool OutraJanela;
        /// <summary>
        /// Erro stays null on success; otherwise it holds the message of the Partida or of the
        /// unexpected exception.
        /// </summary>
        public static volatile string Erro;

        // Pastas em que sobra de versao antiga e apagada.
        private static readonly string[] PastasConferidas =
        {
            "jogo/assets",
            "jogo/models",
            "jogo/client",
            "jogo/hd",
            PastaDadosWindows,
        };

        /// <summary>
        /// A single client is shared by every request. The infinite timeout leaves timing to
        /// Baixar, which gives each request 20 seconds to return headers and each read 30 seconds.
        /// A total-duration limit would otherwise cut off large downloads.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
        })
        {
            Timeout = Timeout.InfiniteTimeSpan,
            DefaultRequestHeaders = { { "User-Agent", "ValsaLix" } },
        };

        /// <summary>
        /// Every local path in this class, including manifest paths, the cache and the override
        /// files, is resolved against this folder.
        /// </summary>
        private static string Raiz
        {
            get { return ClientConfig.AoLadoDoJogo; }
        }

        public static bool Ativa
        {
            get
            {
                // Updating runs only in an exported Windows build, where Godot reports the
                // "template" feature. It is also skipped when ClientConfig.NoCelular is set and
                // when there is no jogo folder under Raiz.
                return Godot.OS.HasFeature("template") && Godot.OS.HasFeature("windows") &&
                       !ClientConfig.NoCelular &&
                       System.IO.Directory.Exists(System.IO.Path.Combine(
                           Raiz, "jogo"));
            }
        }

        public static void Comecar()
        {
            // Every flag is reset before the thread starts, so a retry never shows the previous
            // run's result while the new one is working.
            Terminou = Reabrir = PodeJogar = OutraJanela = false;
            Erro = null;
            Mostrar("Procurando atualizacoes...", "", -1);
            // No exception escapes the thread: both catch blocks turn failures into Erro, Detalhe
            // and the flags, and Terminou is written only after them.
            var fio = new Thread(delegate()
            {
                try
                {
                    Reabrir = Atualizar();
                }
                catch (Partida e)
                {
                    Erro = e.Message;
                    Detalhe = e.Dica;
                    PodeJogar = e.Jogavel;
                    OutraJanela = e.EmOutraJanela;
                }
                catch (Exception e)
                {
                    // Anything that is not a Partida, such as a manifest entry missing a required
                    // property, is treated as recoverable, so the installed version stays
                    // playable.
                    Erro = "A atualizacao parou por um erro.";
                    Detalhe = e.Message;
                    PodeJogar = true;
                    Log.Warn("Atualizacao: " + e);
                }
                Terminou = true;
            });
            // As a background thread it does not keep the process alive if the game closes
            // mid-update.
            fio.IsBackground = true;
            fio.Name = "atualizacao";
            fio.Start();
        }

        /// <summary>
        /// Sets the title, the detail and the progress together, with the same -1/fraction/1
        /// convention as Progresso.
        /// </summary>
        private static void Mostrar(string d, string e, double f)
        {
            Titulo = d;
            Detalhe = e;
            Progresso = f;
        }

        // Uma partida de atualizacao perdida, com a dica que a tela mostra e
        // se ainda da para jogar com a versao que ja esta instalada.
        private sealed class Partida : Exception
        {
            /// <summary>
            /// Dica becomes the detail line, and Jogavel becomes PodeJogar when the exception is
            /// caught in Comecar.
            /// </summary>
            public readonly string Dica;
            public readonly bool Jogavel;
            /// <summary>
            /// EmOutraJanela is not readonly, so that the single throw that needs it can set it in
            /// an object initializer.
            /// </summary>
            public bool EmOutraJanela;

            public Partida(string d, string e, bool f) : base(d)
            {
                Dica = e;
                Jogavel = f;
            }
        }

        // Um arquivo do manifesto.
        private sealed class Arquivo
        {
            /// <summary>
            /// Caminho is relative to Raiz with forward slashes. Sha is lowercased so it compares
            /// equal to the lowercase hex from Sha256.
            /// </summary>
            public string Caminho;
            public string Sha;
            public long Tamanho;
            /// <summary>
            /// SeFaltar installs the file only when it is missing and never overwrites an existing
            /// copy. SoSeTiver updates the file only when a copy already exists.
            /// </summary>
            public bool SeFaltar;
            public bool SoSeTiver;
        }

        // Devolve true quando chegou um arquivo do executavel, entao quem
        // abriu precisa abrir de novo para ele rodar.
        private static bool Atualizar()
        {
            // Leftover .antigo files from a previous swap are cleared first, before this run may
            // create new ones.
            ApagarSobras();
            var servidor = EnderecoDoServidor();
            byte[] bruto, assinatura;
            try
            {
                // With a null destination Baixar returns the body in memory. A failure in either
                // request ends the update with the installed version still playable.
                bruto = Baixar(servidor + "/manifesto.json", null, 0, 0, null);
                // The signature arrives as base64 text. Trimming removes surrounding whitespace
                // and the trailing newline before it is decoded.
                assinatura = Convert.FromBase64String(Encoding.ASCII.GetString(
                    Baixar(servidor + "/manifesto.sig", null, 0, 0, null)).Trim());
            }
            catch (Exception e)
            {
                Log.Warn("Atualizacao: sem resposta do servidor de atualizacao: " + e.Message);
                throw new Partida("Nao consegui falar com o servidor de atualizacao.",
                    "Confira a internet. Voce pode jogar com a versao que ja tem.", true);
            }
            // Verification happens on the raw bytes before any parsing, so an unsigned list never
            // drives any download or deletion.
            if (!ListaAssinada(bruto, assinatura))
            {
                throw new Partida("Esta atualizacao nao foi assinada por quem publica o jogo.",
                    "Nada foi baixado. Avise a administracao do servidor.", true);
            }
            using (var doc = JsonDocument.Parse(bruto))
            {
                var r = doc.RootElement;
                var arquivos = new List<Arquivo>();
                foreach (var item in r.GetProperty("arquivos").EnumerateArray())
                {
                    var arq = new Arquivo
                    {
                        Caminho = item.GetProperty("caminho").GetString(),
                        Tamanho = item.GetProperty("tamanho").GetInt64(),
                        Sha = item.GetProperty("sha256").GetString().ToLowerInvariant(),
                        SeFaltar = item.TryGetProperty("seFaltar", out var sf) &&
                                   sf.ValueKind == JsonValueKind.True,
                        SoSeTiver = item.TryGetProperty("soSeTiver", out var st) &&
                                    st.ValueKind == JsonValueKind.True,
                    };
                    // Every path is validated before anything is downloaded, so one bad entry
                    // rejects the whole manifest.
                    if (CaminhoSeguro(arq.Caminho) == null)
                    {
                        throw new Partida("A lista de arquivos do servidor e invalida.",
                            "Nada foi baixado. Avise a administracao do servidor.", true);
                    }
                    arquivos.Add(arq);
                }

                var espelhos = new List<string>();
                // The optional "arquivos_em" mirror is accepted only with an http or https scheme
                // and is tried first. The server's own /arquivos is always appended as the last
                // source.
                if (r.TryGetProperty("arquivos_em", out var em))
                {
                    var url = em.GetString();
                    if (url != null &&
                        (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                         url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                    {
                        espelhos.Add(url.Trim().TrimEnd('/'));
                    }
                }
                espelhos.Add(servidor + "/arquivos");

                // Cache values have the form "length|ticks|sha". For example, a 1000-byte file
                // cached as "1000|638000|ab12…" reuses ab12… only while its length is 1000 and its
                // write time is still 638000 ticks; any change forces a rehash.
                var cache = LerCache();
                // Only files looked at in this run go into the new cache, so entries for files no
                // longer listed drop out when it is written.
                var novoCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var baixar = new List<Arquivo>();
                long total = 0;
                for (int i = 0; i < arquivos.Count; i++)
                {
                    var arq = arquivos[i];
                    // The display is refreshed every 12 files. With 30 files, that happens at i =
                    // 0, 12 and 24, showing "1 / 30", "13 / 30" and "25 / 30".
                    if (i % 12 == 0)
                    {
                        Mostrar("Conferindo os arquivos do jogo...",
                            (i + 1) + " / " + arquivos.Count, i / (double)arquivos.Count);
                    }
                    var local = CaminhoSeguro(arq.Caminho);
                    var info = new FileInfo(local);
                    if (arq.SeFaltar && info.Exists)
                    {
                        continue;
                    }
                    if (arq.SoSeTiver && !info.Exists)
                    {
                        continue;
                    }
                    var igual = false;
                    // A missing file or a file with the wrong size is queued without being hashed.
                    // It gets a cache entry only after it is installed.
                    if (info.Exists && info.Length == arq.Tamanho)
                    {
                        var marca = info.Length + "|" + info.LastWriteTimeUtc.Ticks;
                        string sha = null;
                        if (cache.TryGetValue(arq.Caminho, out var guardado) &&
                            guardado.StartsWith(marca + "|"))
                        {
                            sha = guardado.Substring(marca.Length + 1);
                        }
                        if (sha == null)
                        {
                            sha = Sha256(local);
                        }
                        igual = sha == arq.Sha;
                        // Hashes are cached even when they do not match, so an unchanged wrong
                        // file is not rehashed if the run stops before installing.
                        novoCache[arq.Caminho] = marca + "|" + sha;
                    }
                    if (!igual)
                    {
                        baixar.Add(arq);
                        total += arq.Tamanho;
                    }
                }

                var houveTroca = false;
                if (baixar.Count > 0)
                {
                    // Other running instances are checked only when something must change. This
                    // prevents swapping files out from under another running game.
                    if (OutrasJanelas() > 0)
                    {
                        throw new Partida("Tem atualizacao nova, mas o jogo ja esta aberto em outra janela.",
                            "Feche as outras janelas para atualizar, ou jogue assim nesta versao.", true)
                        {
                            EmOutraJanela = true,
                        };
                    }
                    long feito = 0;
                    for (int i = 0; i < baixar.Count; i++)
                    {
                        var arq = baixar[i];
                        var local = CaminhoSeguro(arq.Caminho);
                        Directory.CreateDirectory(Path.GetDirectoryName(local));
                        // Each path segment is URL-escaped separately so the slashes survive. The
                        // "?v=" part uses the first 16 hex digits of the hash, so a new file
                        // content always gets a new URL.
                        var rota = string.Join("/", arq.Caminho.Split('/')
                            .Select(p => Uri.EscapeDataString(p))) + "?v=" + arq.Sha.Substring(0, 16);
                        var origens = espelhos;
                        var temp = local + ".baixando";
                        var prefixo = "Arquivo " + (i + 1) + " / " + baixar.Count + "  -  ";
                        // A complete, verified temporary from an interrupted earlier run is reused
                        // without a download. It is still counted in feito so the byte progress
                        // stays right.
                        if (File.Exists(temp) && new FileInfo(temp).Length == arq.Tamanho &&
                            Sha256(temp) == arq.Sha)
                        {
                            feito += arq.Tamanho;
                            continue;
                        }
                        var ok = false;
                        // There are up to four attempts. In each one, the sources are tried in
                        // order until one finishes without an exception. Baixar resumes from the
                        // temporary's current length, so a short file continues on the next
                        // attempt with a Range request.
                        for (int tentativa = 0; tentativa < 4 && !ok; tentativa++)
                        {
                            var veio = false;
                            foreach (var origem in origens)
                            {
                                try
                                {
                                    Baixar(origem + "/" + rota, temp, feito, total, prefixo);
                                    veio = true;
                                    break;
                                }
                                catch (Exception e)
                                {
                                    Log.Warn($"Atualizacao: {origem}/{rota}: {e.Message}");
                                }
                            }
                            // If every source failed in one attempt, the run stops at once. The
                            // temporary is kept, so a later run resumes it.
                            if (!veio)
                            {
                                throw new Partida("A conexao caiu no meio da atualizacao.",
                                    "Tente de novo: o que ja foi baixado nao se perde.", false);
                            }
                            var chegou = new FileInfo(temp).Length;
                            if (chegou < arq.Tamanho)
                            {
                                Log.Warn($"Atualizacao: {arq.Caminho} veio pela metade ({chegou} de {arq.Tamanho} bytes), continuando");
                                continue;
                            }
                            // Only an exact size plus a matching hash counts as success. A file
                            // that is too long or differs in content is discarded below.
                            if (chegou == arq.Tamanho && Sha256(temp) == arq.Sha)
                            {
                                ok = true;
                                break;
                            }
                            Log.Warn($"Atualizacao: {arq.Caminho} chegou diferente ({chegou} de {arq.Tamanho} bytes), baixando do zero pelo HTTPS");
                            try
                            {
                                File.Delete(temp);
                            }
                            catch
                            {
                            }
                            origens = espelhos.OrderByDescending(x =>
                                x.StartsWith("https://", StringComparison.OrdinalIgnoreCase)).ToList();
                        }
                        // After four attempts without a verified file, the partial temporary is
                        // removed so the next run starts from zero.
                        if (!ok)
                        {
                            try
                            {
                                File.Delete(temp);
                            }
                            catch
                            {
                            }
                            throw new Partida("Um arquivo chegou corrompido.",
                                "Tente de novo. (" + arq.Caminho + ")", false);
                        }
                        feito += arq.Tamanho;
                    }

                    // Installation starts only after every download has been verified, so a failed
                    // download leaves the installed files untouched.
                    Mostrar("Instalando a atualizacao...", "", -1);
                    foreach (var arq in baixar)
                    {
                        var local = CaminhoSeguro(arq.Caminho);
                        var temp = local + ".baixando";
                        try
                        {
                            // houveTroca depends only on whether the manifest path belongs to the
                            // executable. A non-executable file that Trocar had to rename aside
                            // does not require a relaunch.
                            if (Trocar(local, temp))
                            {
                                houveTroca |= EhDoExecutavel(arq.Caminho);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Warn("Atualizacao: nao troquei " + arq.Caminho + ": " + e.Message);
                            // The cache is saved before the throw, so the hashes of files already
                            // checked and installed are not lost.
                            GravarCache(novoCache);
                            throw new Partida("Nao consegui trocar um arquivo do jogo.",
                                "Feche o jogo (e o antivirus, se ele estiver segurando a pasta) e tente de novo.", false);
                        }
                        var info = new FileInfo(local);
                        // The installed file's new write time is stored with the manifest hash, so
                        // the next run skips hashing it.
                        novoCache[arq.Caminho] = info.Length + "|" + info.LastWriteTimeUtc.Ticks + "|" + arq.Sha;
                    }
                    // 1.048576e6 is 1024 × 1024, so the total is reported in mebibytes.
                    Log.Info($"Atualizacao: {baixar.Count} arquivos novos ({total / 1.048576e6:0.0} MB)");
                }
                // The cache is written even when nothing was downloaded, which refreshes the
                // entries with the current timestamps.
                GravarCache(novoCache);
                try
                {
                    // Copies of the verified manifest and its signature are stored under jogo. A
                    // failed write does not fail the update.
                    File.WriteAllBytes(
                        Path.Combine(Raiz, "jogo", "manifesto.json"), bruto);
                    File.WriteAllText(Path.Combine(Raiz, "jogo",
                        "manifesto.json.sig"), Convert.ToBase64String(assinatura));
                }
                catch
                {
                }
                // Pruning runs after installation and uses the full manifest list, not only the
                // files that changed.
                LimparPastas(arquivos);
                if (r.TryGetProperty("apagar", out var lixos))
                {
                    Apagar(lixos, arquivos);
                }

                // The optional "gerado" value is shown as the version label on the final screen.
                Mostrar("Tudo pronto!",
                    r.TryGetProperty("gerado", out var g)
                        ? "Versao de " + g.GetString()
                        : "",
                    1);
                return houveTroca;
            }
        }

        // A conferencia da administracao: verifica o manifesto contra a chave
        // publica que vai junto no executavel.
        public static bool ListaAssinada(byte[] bruto, byte[] assinatura)
        {
            // Checks an RSA PKCS#1 v1.5 signature over the SHA-256 of the raw manifest bytes,
            // using the public key in XML form. Any exception, such as a signature of the wrong
            // length, counts as not signed.
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(ChavePublica);
                    return rsa.VerifyData(bruto, assinatura,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool EhDoExecutavel(string d)
        {
            // Expects manifest-style paths with forward slashes. It matches three named root files
            // and anything under the Windows data folder.
            return d.Equals("ValsaLix.exe", StringComparison.OrdinalIgnoreCase) ||
                   d.Equals("ValsaLix.pck", StringComparison.OrdinalIgnoreCase) ||
                   d.Equals("godot_wry.dll", StringComparison.OrdinalIgnoreCase) ||
                   d.StartsWith(PastaDadosWindows + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces d with the verified temporary e. It returns true when a relaunch is needed:
        /// either d was in use and had to be renamed aside, or d belongs to the executable.
        /// </summary>
        private static bool Trocar(string d, string e)
        {
            var aguardando = false;
            if (File.Exists(d))
            {
                try
                {
                    // Clearing the read-only attribute first lets a read-only file be deleted.
                    File.SetAttributes(d, FileAttributes.Normal);
                    File.Delete(d);
                }
                catch (Exception)
                {
                    // Em uso: a instancia da partida anterior ainda nao soltou.
                    // Windows deixa renomear o que esta em uso e apagar nao.
                    var reserva = d + ".antigo";
                    // Finds a free backup name. If "x.antigo" exists and cannot be deleted, it
                    // tries "x.antigo2", then "x.antigo3", and so on. A backup that can be deleted
                    // is removed and its name reused.
                    var tentativa = 2;
                    while (File.Exists(reserva))
                    {
                        try
                        {
                            File.Delete(reserva);
                        }
                        catch
                        {
                            reserva = d + ".antigo" + tentativa;
                        }
                        tentativa++;
                    }
                    File.Move(d, reserva);
                    aguardando = true;
                }
            }
            // The target was deleted or renamed above, so this move does not collide with an
            // existing file.
            File.Move(e, d);
            // The path is converted back to the manifest's relative, forward-slash form so
            // EhDoExecutavel can match it.
            return aguardando || EhDoExecutavel(Path.GetRelativePath(Raiz, d).Replace('\\', '/'));
        }

        /// <summary>
        /// Searches only the top level of Raiz and of the Windows data folder. The "*.antigo*"
        /// pattern catches both "x.antigo" and numbered names such as "x.antigo2".
        /// </summary>
        private static void ApagarSobras()
        {
            foreach (var pasta in new[]
            {
                Raiz,
                Path.Combine(Raiz, PastaDadosWindows),
            })
            {
                if (!Directory.Exists(pasta))
                {
                    continue;
                }
                // Ficaram de uma partida em que o arquivo estava em uso e foi
                // renomeado para dar lugar ao novo.
                foreach (var sobra in Directory.GetFiles(pasta, "*.antigo*"))
                {
                    try
                    {
                        File.SetAttributes(sobra, FileAttributes.Normal);
                        File.Delete(sobra);
                    }
                    catch
                    {
                        // Ainda aberto: fica para a faxina da proxima vez
                    }
                }
            }
        }

        // Onde a administracao esta. Por padrao ela mesma. Um atualizador.txt
        // na pasta do jogo, ou na pasta jogo dentro dela, aponta um
        // espelho ou o servidor de atualizacao do teste: e como o time testa
        // uma versao nova sem tocar no da administracao.
        private static string EnderecoDoServidor()
        {
            // The copy in Raiz is read before the one in jogo. The first line that starts with
            // "http" wins, and its trailing slashes are trimmed so later "/manifesto.json" joins
            // do not double the slash. Read errors fall through to the default address.
            foreach (var ficha in new[]
            {
                Path.Combine(Raiz, "atualizador.txt"),
                Path.Combine(Raiz, "jogo", "atualizador.txt"),
            })
            {
                try
                {
                    if (File.Exists(ficha))
                    {
                        foreach (var linha in File.ReadAllLines(ficha))
                        {
                            if (linha.Trim().StartsWith("http",
                                StringComparison.OrdinalIgnoreCase))
                            {
                                return linha.Trim().TrimEnd('/');
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            return Endereco;
        }

        // Com destino, grava no arquivo continuando o que ele ja tem; sem
        // destino, devolve os bytes baixados.
        private static byte[] Baixar(string d, string e, long f, long g, string h)
        {
            long inicio = e != null && File.Exists(e) ? new FileInfo(e).Length : 0L;
            using (var pedido = new HttpRequestMessage(HttpMethod.Get, d))
            {
                if (inicio > 0)
                {
                    // Requests "bytes=inicio-", meaning everything from the first missing byte to
                    // the end.
                    pedido.Headers.Range = new RangeHeaderValue(inicio, null);
                }
                // The 20-second token covers sending the request and receiving headers; reading
                // the body is timed separately below.
                using (var prazo = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                using (var resposta = Http.Send(pedido, HttpCompletionOption.ResponseHeadersRead, prazo.Token))
                {
                    // A 416 response means the partial file is already at or past the server's
                    // length. It is deleted and the download restarts; the retry finds no file, so
                    // it cannot reach this branch again.
                    if (inicio > 0 && resposta.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        File.Delete(e);
                        return Baixar(d, e, f, g, h);
                    }
                    resposta.EnsureSuccessStatusCode();
                    // A server may ignore Range and answer 200 with the full body. In that case
                    // the file is recreated from empty and the byte count restarts at zero.
                    var continua = inicio > 0 && resposta.StatusCode == HttpStatusCode.PartialContent;
                    if (!continua)
                    {
                        inicio = 0;
                    }
                    using (var corpo = resposta.Content.ReadAsStream())
                    using (Stream saida = e != null
                        ? new FileStream(e, continua ? FileMode.Append : FileMode.Create,
                            FileAccess.Write, FileShare.None)
                        : new MemoryStream())
                    using (var parado = new CancellationTokenSource())
                    {
                        var buffer = new byte[65536];
                        long lidos = inicio;
                        long ultimo = Environment.TickCount64;
                        while (true)
                        {
                            // The timer is rearmed before every read, so the download fails only
                            // after 30 seconds with no data arriving, not after a fixed total
                            // time.
                            parado.CancelAfter(30000);
                            var n = corpo.ReadAsync(buffer.AsMemory(), parado.Token)
                                .AsTask().GetAwaiter().GetResult();
                            if (n <= 0)
                            {
                                break;
                            }
                            saida.Write(buffer, 0, n);
                            lidos += n;
                            // Progress is shown only when a total is known, which excludes the
                            // manifest requests, and at most about every 80 ms. Example: f = 10
                            // MB, lidos = 5 MB and g = 40 MB give 15/40 = 0.375.
                            if (g > 0 && Environment.TickCount64 - ultimo > 80)
                            {
                                ultimo = Environment.TickCount64;
                                Mostrar("Baixando a atualizacao...",
                                    h + FormatarTamanho(f + lidos) + " / " + FormatarTamanho(g),
                                    Math.Min(1.0, (f + lidos) / (double)g));
                            }
                        }
                        // With a file destination this returns null; callers use the file instead.
                        return (saida as MemoryStream)?.ToArray();
                    }
                }
            }
        }

        private static string FormatarTamanho(long d)
        {
            // Sizes below 1 GiB are shown in MB with one decimal, so 1,572,864 bytes shows as 1.5
            // MB. Larger sizes are shown in GB with two decimals.
            return d < 1024L * 1024 * 1024
                ? (d / 1.048576e6).ToString("0.0") + " MB"
                : (d / 1.073741824e9).ToString("0.00") + " GB";
        }

        // Abre com FileShare.Delete para conferir mesmo um arquivo que o jogo
        // mantem aberto.
        private static string Sha256(string d)
        {
            using (var s = new FileStream(d, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete, 64 * 1024))
            {
                // Lowercase hex, to match the lowercased hashes from the manifest and the cache.
                return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
            }
        }

        // Caminho do manifesto jogado dentro da pasta do jogo, e safe: nada de
        // barra no inicio, unidade nem subir pasta. Devolve null se o caminho
        // sair da pasta.
        private static string CaminhoSeguro(string d)
        {
            // Rejects empty paths, any colon (drive letters or stream names), a leading slash, and
            // any ".." or empty segment. An empty segment means "a//b" and a trailing slash are
            // refused.
            if (string.IsNullOrEmpty(d) || d.Contains(':') ||
                d.StartsWith('/') || d.StartsWith('\\') ||
                d.Split(new[] { '/', '\\' }).Any(a => a == ".." || a.Length == 0))
            {
                return null;
            }
            try
            {
                // The separator appended to the root means a sibling folder whose name merely
                // starts with the root name cannot pass the StartsWith check.
                var pasta = Path.GetFullPath(Raiz)
                    .TrimEnd('\\', '/') +
                    Path.DirectorySeparatorChar;
                var alvo = Path.GetFullPath(Path.Combine(pasta,
                    d.Replace('/', Path.DirectorySeparatorChar)));
                return alvo.StartsWith(pasta, StringComparison.OrdinalIgnoreCase)
                    ? alvo : null;
            }
            catch
            {
                return null;
            }
        }

        // Quantos clientes do jogo estao abertos agora, fora esta janela.
        private static int OutrasJanelas()
        {
            try
            {
                // Counts processes with the same name other than this one. Any failure counts as
                // zero, so the update is not blocked.
                var me = Process.GetCurrentProcess();
                try
                {
                    var todos = Process.GetProcessesByName(me.ProcessName);
                    var n = todos.Count(p => p.Id != me.Id);
                    foreach (var p in todos)
                    {
                        p.Dispose();
                    }
                    return n;
                }
                finally
                {
                    me.Dispose();
                }
            }
            catch
            {
                return 0;
            }
        }

        // Apaga das pastas conferidas o que nao esta mais no manifesto.
        private static void LimparPastas(List<Arquivo> arquivos)
        {
            var manter = new HashSet<string>(arquivos.Select(x => x.Caminho.Replace('\\', '/')),
                StringComparer.OrdinalIgnoreCase);
            foreach (var pasta in PastasConferidas)
            {
                // A folder is pruned only if the manifest lists at least one file inside it. A
                // manifest that omits a folder entirely leaves that folder alone.
                if (!manter.Any(x => x.StartsWith(pasta + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                var alvo = Path.Combine(Raiz, pasta.Replace('/',
                    Path.DirectorySeparatorChar));
                if (!Directory.Exists(alvo))
                {
                    continue;
                }
                foreach (var arq in Directory.GetFiles(alvo, "*",
                    SearchOption.AllDirectories))
                {
                    var chave = Path.GetRelativePath(Raiz, arq).Replace('\\', '/');
                    // Files ending in .baixando are spared so interrupted downloads can be
                    // resumed.
                    if (!manter.Contains(chave) && !chave.EndsWith(".baixando"))
                    {
                        try
                        {
                            File.SetAttributes(arq, FileAttributes.Normal);
                            File.Delete(arq);
                        }
                        catch
                        {
                        }
                    }
                }
                // Do filho para cima, e SO vazio: uma pasta com algo dentro
                // fica onde esta.
                try
                {
                    // Longer paths come first, so child folders are removed before their parents.
                    // The checked folder itself is not in the list and is never removed. Any
                    // exception ends the sweep for that folder.
                    foreach (var dir in Directory.GetDirectories(alvo, "*",
                        SearchOption.AllDirectories)
                        .OrderByDescending(d => d.Length))
                    {
                        if (Directory.GetFileSystemEntries(dir).Length == 0)
                        {
                            Directory.Delete(dir);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        // Sobras de versoes antigas que o manifesto manda apagar, fora o que
        // ele ainda lista; depois as pastas que ficaram vazias.
        private static void Apagar(JsonElement lixos, List<Arquivo> arquivos)
        {
            var manter = new HashSet<string>(arquivos.Select(x => x.Caminho.Replace('\\', '/')),
                StringComparer.OrdinalIgnoreCase);
            var pastas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in lixos.EnumerateArray())
            {
                // Paths are normalised to forward slashes so they compare correctly against the
                // manifest's list.
                var caminho = item.GetString()?.Replace('\\', '/');
                // A path that the manifest both lists and marks for deletion is kept.
                if (caminho == null || manter.Contains(caminho))
                {
                    continue;
                }
                var local = CaminhoSeguro(caminho);
                if (local != null && File.Exists(local))
                {
                    try
                    {
                        File.SetAttributes(local, FileAttributes.Normal);
                        File.Delete(local);
                        // The parent folder is recorded only when the delete succeeds, to be
                        // checked for emptiness below.
                        pastas.Add(Path.GetDirectoryName(local));
                    }
                    catch
                    {
                    }
                }
            }
            var raiz = Path.GetFullPath(Raiz).TrimEnd('\\', '/');
            foreach (var pasta in pastas)
            {
                // Climbs from each folder toward Raiz, removing it while empty. It stops at the
                // first folder that is missing, not empty or fails, and never reaches Raiz itself
                // because of the length check.
                for (var dir = pasta;
                     dir != null && dir.Length > raiz.Length &&
                     dir.StartsWith(raiz, StringComparison.OrdinalIgnoreCase);
                     dir = Path.GetDirectoryName(dir))
                {
                    try
                    {
                        if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                        {
                            Directory.Delete(dir);
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch
                    {
                        break;
                    }
                }
            }
        }

        private static string ArquivoCache
        {
            get { return Path.Combine(Raiz, "jogo", "atualizador.cache"); }
        }

        /// <summary>
        /// Each line reads "path&lt;TAB&gt;value". Lines with no tab, or with the tab first, are
        /// skipped, and a later duplicate replaces an earlier one. If the file cannot be read, the
        /// cache is empty and every file is hashed again.
        /// </summary>
        private static Dictionary<string, string> LerCache()
        {
            var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(ArquivoCache))
                {
                    foreach (var linha in File.ReadAllLines(ArquivoCache, Encoding.UTF8))
                    {
                        var tab = linha.IndexOf('\t');
                        if (tab > 0)
                        {
                            cache[linha.Substring(0, tab)] = linha.Substring(tab + 1);
                        }
                    }
                }
            }
            catch
            {
            }
            return cache;
        }

        /// <summary>
        /// Writes UTF-8 without a BOM and ends lines with "\n", in the format LerCache reads. A
        /// failed write only costs rehashing on the next run.
        /// </summary>
        private static void GravarCache(Dictionary<string, string> cache)
        {
            try
            {
                var texto = new StringBuilder();
                foreach (var par in cache)
                {
                    texto.Append(par.Key).Append('\t').Append(par.Value).Append('\n');
                }
                File.WriteAllText(ArquivoCache, texto.ToString(), new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
