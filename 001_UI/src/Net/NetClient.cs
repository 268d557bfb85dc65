using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace EvneVik.Net;

/// <summary>
/// Uma conexão TCP com um servidor do jogo (login, personagens ou mapa). Uma tarefa de fundo lê o que
/// chega, separa em pacotes pelos tamanhos do <see cref="PacketCatalog"/> e enfileira; o jogo tira da fila
/// no seu _Process (<see cref="TryDequeue"/>). Não usa nada do motor.
/// </summary>
public sealed class NetClient : IDisposable
{
    /// <summary>Teste (?atrasorede=): todo pacote enviado sai só depois destes milissegundos.</summary>
    public static int AtrasoTesteMs;

    public string Name { get; }
    /// <summary>Conta e personagem desta conexão de mapa, para a <see cref="Guarda"/>.</summary>
    public uint GuardaConta { get; init; }
    public uint GuardaPersonagem { get; init; }

    public bool Connected => _conectado;
    /// <summary>Motivo do fecho pedido por <see cref="Close"/> ou pelo cliente; null se o servidor fechou.</summary>
    public string CloseReason { get; private set; }
    public bool TemPacote => !_fila.IsEmpty;
    /// <summary>Segundos desde o último byte recebido (ou desde <see cref="ZerarVigia"/>).</summary>
    public double SegundosSemReceber => (double)(Stopwatch.GetTimestamp() - Interlocked.Read(ref _ultimo)) / Stopwatch.Frequency;

    private readonly ConcurrentQueue<Packet> _fila = new();
    private readonly object _envio = new();
    private volatile bool _conectado;
    private TcpClient _tcp;
    private NetworkStream _stream;
    private byte[] _buf = new byte[8192];
    private int _cheio;
    private int _brutos;
    private long _ultimo = Stopwatch.GetTimestamp();

    public NetClient(string name) { Name = name; }

    public async Task ConnectAsync(string host, int port)
    {
        _tcp = new TcpClient { NoDelay = true };
        await _tcp.ConnectAsync(host, port);
        _stream = _tcp.GetStream();
        _conectado = true;
        // The silence timer starts at connect, not at object creation.
        ZerarVigia();
        _ = Task.Run(Ler);
    }

    /// <summary>O servidor de personagens manda antes de tudo o id da conta, 4 bytes sem cabeçalho:
    /// chegam como um pacote de id 0xFFFF.</summary>
    public void ExpectRawAccountId() => _brutos = 4;

    public void ZerarVigia() => Interlocked.Exchange(ref _ultimo, Stopwatch.GetTimestamp());

    /// <summary>Envia o pacote; <paramref name="writeLength"/> grava o tamanho total no u16 do offset 2 (pacotes variáveis).</summary>
    public void Send(PacketWriter w, bool writeLength = false)
    {
        if (!Connected) return;
        byte[] bytes = w.ToArray(writeLength);
        // A delayed send runs on the thread pool after the delay, possibly after the connection
        // has closed.
        if (AtrasoTesteMs > 0) Task.Delay(AtrasoTesteMs).ContinueWith(_ => Escrever(bytes));
        else Escrever(bytes);
    }

    private void Escrever(byte[] bytes)
    {
        // Holding the same lock as Fechar means the stream cannot be nulled mid-write. ?. covers a
        // send that runs after the close, such as a delayed test send.
        try { lock (_envio) _stream?.Write(bytes); }
        catch (Exception) { Fechar(null); }
    }

    public bool TryDequeue(out Packet pkt) => _fila.TryDequeue(out pkt);

    public void Close(string reason) => Fechar(reason);

    public void Dispose() => Fechar(null);

    private void Fechar(string motivo)
    {
        lock (_envio)
        {
            // Only the first reason is kept, and only while still connected. A close that follows
            // a server-side close leaves CloseReason null.
            if (_conectado) CloseReason ??= motivo;
            _conectado = false;
            _tcp?.Close();
            _tcp = null;
            _stream = null;
        }
    }

    private async Task Ler()
    {
        var bloco = new byte[16384];
        try
        {
            NetworkStream s;
            // _stream is re-read on each pass, so the loop stops once Fechar has nulled it.
            while ((s = _stream) != null)
            {
                int n = await s.ReadAsync(bloco);
                // A read of 0 bytes means the peer closed the connection.
                if (n <= 0) break;
                ZerarVigia();
                Receber(bloco.AsSpan(0, n));
            }
        }
        catch (Exception) { }
        // Every way out of the read loop closes with a null reason, so CloseReason is set only if
        // a reason was given earlier.
        Fechar(null);
    }

    /// <summary>
    /// Junta os bytes recebidos ao que sobrou da leitura anterior e enfileira cada pacote completo:
    /// tamanho fixo do catálogo, ou o u16 do offset 2 nos variáveis. Um id fora do catálogo fecha a conexão
    /// (não há como achar onde ele termina).
    /// </summary>
    public void Receber(ReadOnlySpan<byte> dados)
    {
        // The buffer grows to at least double its size and never shrinks. Not locked: _buf and
        // _cheio expect one caller at a time, the read task.
        if (_cheio + dados.Length > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _cheio + dados.Length));
        dados.CopyTo(_buf.AsSpan(_cheio));
        _cheio += dados.Length;
        int ini = 0;
        while (true)
        {
            int resta = _cheio - ini;
            ushort id;
            int len;
            if (_brutos > 0)
            {
                (id, len) = (0xFFFF, _brutos);
                if (resta < len) break;
                _brutos = 0;
            }
            else
            {
                if (resta < 2) break;
                id = BinaryPrimitives.ReadUInt16LittleEndian(_buf.AsSpan(ini));
                len = PacketCatalog.Tamanho(id);
                // With an unknown id the end of the packet cannot be found, so the buffered bytes
                // are dropped along with the connection.
                if (len == 0) { Fechar($"[{Name}] pacote desconhecido 0x{id:X4}"); _cheio = 0; return; }
                if (len < 0)
                {
                    if (resta < 4) break;
                    len = BinaryPrimitives.ReadUInt16LittleEndian(_buf.AsSpan(ini + 2));
                    // The length counts the whole packet including its 4-byte header. A length of
                    // 0 would never advance ini.
                    if (len < 4) { Fechar($"[{Name}] tamanho invalido ({len}) no pacote 0x{id:X4}"); _cheio = 0; return; }
                }
                if (resta < len) break;
            }
            // The bytes are copied so the packet survives the compaction below.
            _fila.Enqueue(new Packet(id, _buf.AsSpan(ini, len).ToArray()));
            ini += len;
        }
        _cheio -= ini;
        // The partial packet is moved to the front. With _cheio 100 and ini 90, the 10 leftover
        // bytes go to offset 0.
        if (ini > 0 && _cheio > 0) Buffer.BlockCopy(_buf, ini, _buf, 0, _cheio);
    }
}
