using System;
using System.Collections.Generic;
using System.IO;
using EvneVik.Core;

namespace EvneVik.Formats;

/// <summary>
/// Escrita direta nos dados de um .act: posicao e desenho das camadas de cada quadro e as ancoras.
/// O arquivo e lido inteiro, alterado no lugar e regravado com o mesmo tamanho.
/// </summary>
public static class ActEscrita
{
    /// <summary>Soma dx/dy no X/Y de cada camada. soAcao omitido ou negativo aplica em todas as
    /// acoes; senao so na acao pedida. quadro nao negativo vira o desenho da primeira camada de cada
    /// quadro. Devolve quantas camadas tocou.</summary>
    public static int Somar(string caminho, int dx, int dy, int quadro = -1, int soAcao = -1)
    {
        return Mexer(caminho, dx, dy, false, quadro, soAcao);
    }

    /// <summary>Poe um mesmo valor no X/Y de toda camada, em vez de somar.
    /// soAcao omitido ou negativo aplica em todas as acoes; senao so na acao pedida. quadro nao
    /// negativo vira o desenho da primeira camada de cada quadro.</summary>
    public static int PrenderTudo(string caminho, int x, int y, int quadro = -1, int soAcao = -1)
    {
        return Mexer(caminho, x, y, true, quadro, soAcao);
    }

    private static int Mexer(string caminho, int x, int y, bool fixar, int desenho, int soAcao)
    {
        // Every edit goes into this in-memory copy. The file is rewritten only after the whole
        // walk, so a truncated .act throws from a BitConverter read before anything on disk
        // changes.
        byte[] dados = File.ReadAllBytes(caminho);
        int tocadas = 0;
        Varrer(dados, (acao, quadro, camada, pos) =>
        {
            if (soAcao >= 0 && soAcao != acao)
            {
                return;
            }
            // The layer offset points at X; Y is at +4 and the drawing index at +8.
            BitConverter.TryWriteBytes(dados.AsSpan(pos), fixar ? x : BitConverter.ToInt32(dados, pos) + x);
            BitConverter.TryWriteBytes(dados.AsSpan(pos + 4), fixar ? y : BitConverter.ToInt32(dados, pos + 4) + y);
            // Only the first layer of each frame (camada 0) gets the drawing; the other layers
            // keep theirs.
            if (desenho >= 0 && camada == 0)
            {
                BitConverter.TryWriteBytes(dados.AsSpan(pos + 8), desenho);
            }
            tocadas++;
        });

        File.WriteAllBytes(caminho, dados);
        return tocadas;
    }

    /// <summary>Poe o indice de desenho nas camadas cujo (acao, quadro, camada) esta no mapa.
    /// Devolve quantas camadas tocou, 0 quando nada do .act casa com o mapa.</summary>
    public static int PorDesenhos(string caminho, IReadOnlyDictionary<(int Acao, int Sprite, int Quadro), int> trocas)
    {
        if (trocas == null || trocas.Count == 0)
        {
            return 0; // nao regrava o .act a toa
        }

        byte[] dados = File.ReadAllBytes(caminho);
        int tocadas = 0;
        Varrer(dados, (acao, quadro, camada, pos) =>
        {
            // The lookup key is built in the order (acao, quadro, camada).
            if (!trocas.TryGetValue((acao, quadro, camada), out int desenho))
            {
                return;
            }
            BitConverter.TryWriteBytes(dados.AsSpan(pos + 8), desenho);
            tocadas++;
        });

        // The file is rewritten only when at least one layer matched.
        if (tocadas > 0)
        {
            File.WriteAllBytes(caminho, dados);
        }

        return tocadas;
    }

    /// <summary>Copia o X/Y das camadas da acao de origem para as outras direcoes do mesmo grupo de 8
    /// acoes, casando por (quadro, camada). Nao mexe nos desenhos. Falha quando a acao de origem
    /// nao tem camada.</summary>
    public static int CopiarDirecao(string caminho, int acaoOrigem)
    {
        byte[] dados = File.ReadAllBytes(caminho);
        // Example: acaoOrigem 13 gives grupo 1 and direcao 5, so actions 8 to 12, 14 and 15 are
        // the targets.
        int grupo = acaoOrigem / 8;
        int direcao = acaoOrigem % 8;
        Dictionary<(int Quadro, int Camada), (int X, int Y)> deOrigem = new();
        // The origin is collected in a full first pass because a target in the same group can come
        // before it in the file, e.g. action 8 before 13.
        Varrer(dados, (acao, quadro, camada, pos) =>
        {
            if (acao == acaoOrigem)
            {
                deOrigem[(quadro, camada)] = (BitConverter.ToInt32(dados, pos), BitConverter.ToInt32(dados, pos + 4));
            }
        });

        // A negative acaoOrigem, or one past the last action, also ends here because no action
        // matches it.
        if (deOrigem.Count == 0)
        {
            throw new InvalidDataException("a direcao de origem nao tem camada");
        }

        int copiadas = 0;
        Varrer(dados, (acao, quadro, camada, pos) =>
        {
            // Target layers with no (quadro, camada) counterpart in the origin keep their X/Y.
            if (acao / 8 != grupo || acao % 8 == direcao || !deOrigem.TryGetValue((quadro, camada), out (int X, int Y) origem))
            {
                return;
            }
            BitConverter.TryWriteBytes(dados.AsSpan(pos), origem.X);
            BitConverter.TryWriteBytes(dados.AsSpan(pos + 4), origem.Y);
            copiadas++;
        });

        if (copiadas > 0)
        {
            File.WriteAllBytes(caminho, dados);
        }

        return copiadas;
    }

    /// <summary>Soma dx/dy no X/Y das ancoras de cada quadro, sem tocar nas camadas. soAcao -1
    /// aplica em todas as acoes. Um .act antes da versao 515 nao tem ancoras e nada muda.
    /// Devolve quantas ancoras tocou.</summary>
    public static int SomarAncoras(string caminho, int dx, int dy, int soAcao = -1)
    {
        byte[] dados = File.ReadAllBytes(caminho);
        int tocadas = 0;
        Varrer(dados, (acao, quadro, pos) =>
        {
            if (soAcao >= 0 && soAcao != acao)
            {
                return;
            }
            // An anchor record is reserved, X, Y, attribute, so X is at +4 and Y at +8 from the
            // offset passed in.
            BitConverter.TryWriteBytes(dados.AsSpan(pos + 4), BitConverter.ToInt32(dados, pos + 4) + dx);
            BitConverter.TryWriteBytes(dados.AsSpan(pos + 8), BitConverter.ToInt32(dados, pos + 8) + dy);
            tocadas++;
        });

        if (tocadas > 0)
        {
            File.WriteAllBytes(caminho, dados);
        }

        return tocadas;
    }

    /// <summary>Passeia as ancoras do .act e chama visitar(acao, quadro, offset) em cada uma.</summary>
    private static void Varrer(byte[] dados, Action<int, int, int> visitar)
    {
        // Bytes 0 and 1 must be 'A' and 'C'.
        if (dados.Length < 14 || dados[0] != 65 || dados[1] != 67)
        {
            throw new InvalidDataException("nao e um .act");
        }

        // The version at offset 2 decides the record sizes below; the action count is at offset 4
        // and the first action starts at 16.
        int versao = BitConverter.ToUInt16(dados, 2);
        // Returning here means visitar is never called.
        if (versao < 515)
        {
            return; // antes da 515 nao ha ancoras
        }

        int acoes = BitConverter.ToUInt16(dados, 4);
        int pos = 16;
        for (int acao = 0; acao < acoes; acao++)
        {
            int quadros = BitConverter.ToInt32(dados, pos);
            pos += 4;
            for (int quadro = 0; quadro < quadros; quadro++)
            {
                pos += 32; // duas caixas de 16 bytes
                int camadas = BitConverter.ToInt32(dados, pos);
                pos += 4;
                for (int camada = 0; camada < camadas; camada++)
                {
                    pos += 16; // x, y, desenho, espelho
                    if (versao >= 512)
                    {
                        pos += 4; // cor
                        pos += versao >= 516 ? 8 : 4; // escala x/y ou unica
                        pos += 8; // rotacao e tipo
                        if (versao >= 517)
                        {
                            pos += 8; // largura e altura
                        }
                    }
                }
                if (versao >= 512)
                {
                    pos += 4; // event
                }
                int ancoras = BitConverter.ToInt32(dados, pos);
                pos += 4;
                for (int ancora = 0; ancora < ancoras; ancora++)
                {
                    // The offset passed points at the reserved field, before X.
                    visitar(acao, quadro, pos);
                    pos += 16; // reservado, x, y, atributo
                }
            }
        }
    }

    /// <summary>Passeia as camadas do .act e chama visitar(acao, quadro, camada, offset) em cada uma.</summary>
    private static void Varrer(byte[] dados, Action<int, int, int, int> visitar)
    {
        if (dados.Length < 14 || dados[0] != 65 || dados[1] != 67)
        {
            throw new InvalidDataException("nao e um .act");
        }

        int versao = BitConverter.ToUInt16(dados, 2);
        int acoes = BitConverter.ToUInt16(dados, 4);
        int pos = 16;
        for (int acao = 0; acao < acoes; acao++)
        {
            int quadros = BitConverter.ToInt32(dados, pos);
            pos += 4;
            for (int quadro = 0; quadro < quadros; quadro++)
            {
                pos += 32; // duas caixas de 16 bytes
                int camadas = BitConverter.ToInt32(dados, pos);
                pos += 4;
                // A layer record is 16 bytes below 512, 32 from 512 to 515, 36 at 516 and 44 from
                // 517.
                for (int camada = 0; camada < camadas; camada++)
                {
                    // visitar runs before pos advances, so the offset points at the layer's X.
                    visitar(acao, quadro, camada, pos);
                    pos += 16; // x, y, desenho, espelho
                    if (versao >= 512)
                    {
                        pos += 4; // cor
                        pos += versao >= 516 ? 8 : 4; // escala x/y ou unica
                        pos += 8; // rotacao e tipo
                        if (versao >= 517)
                        {
                            pos += 8; // largura e altura
                        }
                    }
                }
                if (versao >= 512)
                {
                    pos += 4; // event
                }
                // The anchor block is skipped whole so the next frame starts at the right offset.
                if (versao >= 515)
                {
                    int ancoras = BitConverter.ToInt32(dados, pos);
                    pos += 4;
                    pos += ancoras * 16; // reservado, x, y, atributo
                }
            }
        }
    }
}
