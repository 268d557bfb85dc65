/*
 * Parses <MURALHA> chat messages into three shared static outputs that other code drains: the
 * Limpar flag, the Novas list of walls and the Comandos queue of raw field arrays. Ler finds the
 * marker, cuts the body at the next "</", splits it on ';' and picks the outcome from the first
 * field.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace EvneVik.Game
{
    // =====================================================
    // A MURALHA CELESTE.
    //
    // Mensagens <MURALHA>...</MURALHA>:
    //   L                      -> limpar
    //   P;id;dir;mascara;ms;inicio;fim -> nova parede
    //   qualquer outra coisa   -> fila de comandos
    // =====================================================
    public static class MuralhaCeleste
    {
        public const string Marca = "<MURALHA>";
        public const int X0 = 14, Y0 = 10, Casas = 20;

        public sealed class Parede
        {
            public int Id;
            public int Dir;
            public int Mascara;
            public int Ms;
            public int Inicio, Fim;
            public ulong Chegou;
            public Node3D No;
        }

        // Cada parede uma cor
        public static readonly Color[] Cores =
        {
            new Color("ff4fb8"), new Color("ffd23f"), new Color("31d7f0"),
            new Color("8b5cf6"), new Color("ff8a2b"), new Color("7ee04b")
        };

        public static readonly List<Parede> Novas = new List<Parede>();
        public static readonly List<string[]> Comandos = new List<string[]>();
        public static bool Limpar;

        // Devolve true se o texto trazia a marca da muralha
        public static bool Ler(string texto)
        {
            if (texto == null)
                return false;

            // The marker may appear anywhere in the text; anything before it is ignored.
            int i = texto.IndexOf(Marca, StringComparison.Ordinal);
            if (i < 0)
                return false;

            string corpo = texto.Substring(i + Marca.Length);
            int f = corpo.IndexOf("</", StringComparison.Ordinal);
            if (f >= 0)
                corpo = corpo.Substring(0, f);
            string[] a = corpo.Split(';');

            // Split always returns at least one element, so a[0] exists even for an empty body.
            if (a[0] == "L")
            {
                Limpar = true;
                return true;
            }

            // A "P" with fewer than seven fields falls through to Comandos.
            if (a[0] == "P" && a.Length >= 7)
            {
                // Fields that do not parse become 0. Ms is raised to at least 30, so
                // "P;1;2;3;10;0;5" gives Ms 30, and Chegou records the arrival tick.
                int gi(int k) { int r; int.TryParse(a[k], out r); return r; }
                Novas.Add(new Parede
                {
                    Id = gi(1), Dir = gi(2), Mascara = gi(3),
                    Ms = Math.Max(30, gi(4)),
                    Inicio = gi(5), Fim = gi(6),
                    Chegou = Time.GetTicksMsec()
                });
                return true;
            }

            // O resto vai para a fila de comandos
            Comandos.Add(a);
            return true;
        }
    }
}
