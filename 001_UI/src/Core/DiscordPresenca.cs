/*
 * Publishes the player's status to the local Discord client as Rich Presence over a named pipe.
 * Iniciar reads the config and starts one background loop; Definir can be called from any thread
 * to change the two status lines. The loop reconnects whenever the pipe is missing or dropped, and
 * wakes every two seconds to call EnviarPresencaAsync, which throttles the actual sends. Each
 * message is an 8-byte header (opcode, then body length) followed by a UTF-8 JSON body. Encerrar
 * cancels the loop and disposes the pipe.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Godot;

namespace EvneVik.Core;

/// Presença no Discord (Rich Presence). Conversa com o Discord pelo cano local IPC.
/// Configurada por `discord.json` na pasta de configuração do sistema (id do aplicativo,
/// imagem, texto e botão opcional).
public static class DiscordPresenca
{
    /// <summary>
    /// INTERVALO is the minimum gap between sends when the text changed, RAMO_PARADO is the refresh
    /// period for unchanged text, and RECUPERA is the wait after a failed connect or a dropped
    /// link.
    /// </summary>
    private static readonly TimeSpan INTERVALO = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RAMO_PARADO = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RECUPERA = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The lock guards only linha1 and linha2, which are written by callers of Definir and read by
    /// the background loop.
    /// </summary>
    private static readonly object trava = new();
    private static string linha1 = "";
    private static string linha2 = "";
    /// <summary>
    /// Captured once when the class is initialised, so the elapsed timer shown in Discord does not
    /// restart on reconnects.
    /// </summary>
    private static readonly long iniciouEm = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static DiscordConfig? config;
    private static CancellationTokenSource? cancelamento;
    private static NamedPipeClientStream? canoEmUso;

    private static string ultimoTexto = "";
    private static DateTime ultimoEnvio = DateTime.MinValue;

    /// <summary>
    /// Null members are dropped from the JSON, so a missing second line omits `state`, and a null
    /// activity omits `activity` itself.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    private static bool EhWindows => Godot.OS.GetName() == "Windows";

    public static void Definir(string linha1, string? linha2 = null)
    {
        lock (trava) { DiscordPresenca.linha1 = linha1 ?? ""; DiscordPresenca.linha2 = linha2 ?? ""; }
    }

    /// Inicia a presença (se configurada). Se já estiver rodando, não faz nada.
    public static void Iniciar()
    {
        // The loop counts as running while cancelamento is non-null; Encerrar sets it back to null
        // so Iniciar can start again.
        if (cancelamento is not null) return; // já rodando
        if (!EhWindows) return;                                  // o Discord local do jogo é Windows
        config = Carregar();
        // A missing file, a parse error or a blank ClientId leaves cancelamento null, so a later
        // call reloads the config.
        if (string.IsNullOrWhiteSpace(config?.ClientId)) return; // presença desativada
        cancelamento = new CancellationTokenSource();
        _ = Task.Run(() => RodarAsync(cancelamento.Token));     // roda em fundo, sem travar o jogo
    }

    public static void Encerrar()
    {
        cancelamento?.Cancel();
        cancelamento = null;
        FecharCano();
    }

    // ---------------------------------------------------------------- config

    private static DiscordConfig? Carregar()
    {
        try
        {
            var caminho = ClientConfig.SystemFile("discord.json");
            if (!File.Exists(caminho)) return null;
            return JsonSerializer.Deserialize<DiscordConfig>(File.ReadAllText(caminho),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex) { Log.Warn("Discord: nao consegui ler o discord.json: " + ex.Message); return null; }
    }

    private sealed class DiscordConfig
    {
        public string ClientId { get; set; } = "";
        public string ButtonLabel { get; set; } = "";
        public string ButtonUrl { get; set; } = "";
        public string LargeImage { get; set; } = "logo";
        public string LargeText { get; set; } = "Valviria Fable";
    }

    // ---------------------------------------------------------------- laço

    private static async Task RodarAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Cano fechou? Abre outro e apresenta-se.
                var atual = canoEmUso;
                if (atual is null || !atual.IsConnected)
                {
                    // A false result means no pipe answered or Discord refused the app id; either
                    // way it retries after RECUPERA.
                    if (!await AbrirCanoAsync(token)) { await Task.Delay(RECUPERA, token); continue; } // Discord fechado; tenta de novo
                }

                await EnviarPresencaAsync(token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // Timeouts, broken pipes and bad frames all drop the pipe, so the next iteration
                // reconnects after the wait.
                Log.Info("Discord: ligacao caiu (" + ex.Message + ")");
                FecharCano();
                try { await Task.Delay(RECUPERA, token); }
                catch (OperationCanceledException) { return; }
            }

            // Two-second tick; EnviarPresencaAsync decides whether anything is actually sent.
            try { await Task.Delay(2000, token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// Tenta canos 0..9 e apresenta-se no primeiro que conectar.
    private static async Task<bool> AbrirCanoAsync(CancellationToken token)
    {
        // Tries pipe names discord-ipc-0 to discord-ipc-9, each with a 300 ms connect timeout, and
        // keeps the first that connects and answers READY.
        for (int i = 0; i < 10 && !token.IsCancellationRequested; i++)
        {
            NamedPipeClientStream? cano = null;
            try
            {
                cano = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.Asynchronous);
                await cano.ConnectAsync(300, token);

                // The handshake is opcode 0 with protocol version 1 and the client id.
                await EscreverAsync(cano, 0, JsonSerializer.Serialize(new { v = 1, client_id = config!.ClientId }, JsonOpts), token);

                // Lê o "handshake" de volta (senão o Discord fecha o cano).
                var resposta = await LerQuadroAsync(cano, token);
                // A refusal ends the search at once without trying the remaining pipe numbers.
                if (resposta.Opcode != 1 || !resposta.Corpo.Contains("READY"))
                {
                    Log.Warn("Discord recusou o aplicativo (confira o id no discord.json): " + Trecho(resposta.Corpo));
                    cano.Dispose();
                    return false;
                }

                // Resetting the throttle state makes the first send on a new connection happen
                // immediately.
                canoEmUso = cano;
                ultimoTexto = "";
                ultimoEnvio = DateTime.MinValue;
                Log.Info("Discord: conectado (cano " + i + ")");
                return true;
            }
            catch (OperationCanceledException)
            {
                cano?.Dispose();
                throw;
            }
            catch
            {
                // Any other failure on this index disposes the pipe and moves on to the next
                // number.
                cano?.Dispose();
            }
        }
        return false;
    }

    /// Lê um quadro (8 bytes de cabeçalho + JSON).
    private static async Task<(int Opcode, string Corpo)> LerQuadroAsync(Stream stream, CancellationToken token)
    {
        var cabecalho = new byte[8];
        // Each read is limited to 5 seconds; a timeout throws, and RodarAsync catches it and
        // reconnects.
        await stream.ReadExactlyAsync(cabecalho, token).AsTask().WaitAsync(TimeSpan.FromSeconds(5), token);
        int opcode = BitConverter.ToInt32(cabecalho, 0);
        int tamanho = BitConverter.ToInt32(cabecalho, 4);
        // A negative length or one above 1 MiB is treated as a corrupt stream.
        if (tamanho is < 0 or > 1_048_576) throw new IOException("quadro de tamanho estranho: " + tamanho);
        var corpo = new byte[tamanho];
        if (tamanho > 0) await stream.ReadExactlyAsync(corpo, token).AsTask().WaitAsync(TimeSpan.FromSeconds(5), token);
        return (opcode, Encoding.UTF8.GetString(corpo));
    }

    // ------------------------------------------------------------- envio

    private static async Task EnviarPresencaAsync(CancellationToken token)
    {
        string l1, l2;
        lock (trava) { l1 = linha1; l2 = linha2; }
        // With the setting off, both lines become empty, which produces a null activity.
        if (!GraphicsSettings.DiscordPresenca) { l1 = ""; l2 = ""; }

        var texto = l1 + "\n" + l2;
        // Example: if the text is unchanged and the last send was 20 s ago, the 60 s interval
        // applies and nothing is sent; if the text changed, the 15 s interval applies and it is
        // sent.
        var intervalo = texto == ultimoTexto ? RAMO_PARADO : INTERVALO;
        if (DateTime.UtcNow - ultimoEnvio < intervalo) return;

        ultimoTexto = texto;
        ultimoEnvio = DateTime.UtcNow;

        object? atividade = null;
        // A first line shorter than 2 characters sends no activity at all, and a second line
        // shorter than 2 characters omits `state`.
        if (l1.Length >= 2)
        {
            atividade = new
            {
                details = l1,
                state = l2.Length >= 2 ? l2 : null,
                timestamps = new { start = iniciouEm },
                assets = new
                {
                    large_image = Vazio(config!.LargeImage),
                    large_text = Vazio(config.LargeText)
                },
                buttons = string.IsNullOrWhiteSpace(config.ButtonUrl) || string.IsNullOrWhiteSpace(config.ButtonLabel)
                    ? null
                    : new[] { new { label = config.ButtonLabel, url = config.ButtonUrl } }
            };
        }

        // Opcode 1 frame carrying SET_ACTIVITY, with a fresh nonce and this process id.
        var payload = JsonSerializer.Serialize(new
        {
            cmd = "SET_ACTIVITY",
            nonce = Guid.NewGuid().ToString(),
            args = new { pid = System.Environment.ProcessId, activity = atividade }
        }, JsonOpts);

        await EscreverAsync(canoEmUso!, 1, payload, token);

        var resposta = await LerQuadroAsync(canoEmUso!, token);
        // An error reply is only logged and does not drop the connection.
        if (resposta.Corpo.Contains("\"evt\":\"ERROR\""))
            Log.Warn($"Discord recusou o status: " + Trecho(resposta.Corpo));
    }

    private static async Task EscreverAsync(Stream stream, int opcode, string corpo, CancellationToken token)
    {
        var bytes = Encoding.UTF8.GetBytes(corpo);
        // The length field counts UTF-8 bytes, not characters; for example, "é" is one char but
        // adds 2 to the length.
        var quadro = new byte[8 + bytes.Length];
        BitConverter.TryWriteBytes(quadro.AsSpan(0, 4), opcode);
        BitConverter.TryWriteBytes(quadro.AsSpan(4, 4), bytes.Length);
        bytes.CopyTo(quadro, 8);
        await stream.WriteAsync(quadro, token);
        await stream.FlushAsync(token);
    }

    // ------------------------------------------------------------ utilidades

    private static string? Vazio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
    /// <summary>
    /// Keeps log lines short by cutting reply bodies to 200 characters.
    /// </summary>
    private static string Trecho(string s) => s.Length <= 200 ? s : s[..200];

    private static void FecharCano()
    {
        // Dispose errors are ignored so that FecharCano can always clear the field.
        try { canoEmUso?.Dispose(); } catch { }
        canoEmUso = null;
    }
}
