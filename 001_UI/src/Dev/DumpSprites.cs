/*
 * Developer tools that read sprites through Vfs. Contar takes every .spr name in Vfs.Grfs, groups
 * them by folder from the disk path, and logs file, frame and pixel totals per group and overall.
 * Salvar loads a fixed list of body, head and monster sprites and writes up to six frames of each
 * as PNG: the raw frame, an IaAnime.AmpliarParaPng version, and PixelScaler upscales at 2 and 3.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Formats;
using EvneVik.Render;
using EvneVik.Resources;

namespace EvneVik.Dev
{
    // Ferramentinha de desenvolvimento: exporta quadros de personagens
    // e monstros como PNG (zoom 0/2/3)
    public static class DumpSprites
    {
        // contarspr: conta arquivos, quadros e pixels dos .spr por pasta
        public static void Contar()
        {
            // The set keeps each name once even when several entries in Vfs.Grfs list it.
            var todos = new HashSet<string>();
            foreach (var grf in Vfs.Grfs)
                foreach (string n in grf.Names)
                    if (n.EndsWith(".spr"))
                        todos.Add(n);

            var qtd = new SortedDictionary<string, (int Arq, long Quadros, long Pixels)>();
            foreach (string caminho in todos)
            {
                byte[] dado = Vfs.Read(caminho);
                // Files under 8 bytes are skipped; the frame count read from bytes 4 and 5
                // (little-endian) is used only when Spr.Load fails.
                if (dado == null || dado.Length < 8)
                    continue;
                int nq = dado[4] | (dado[5] << 8);
                Spr s = null;
                // Load errors are swallowed so that one bad file does not stop the count; such a
                // file adds no pixels.
                try { s = Spr.Load(dado); } catch { }
                long px = 0;
                if (s != null)
                    foreach (Spr.Frame fr in s.IndexedFrames)
                        px += fr.Width * (long)fr.Height;

                string[] p = Enc.ToDiskPath(caminho).Split('\\');
                // The group key is the third and fourth path parts, so a\b\c\d\x.spr gives "c\d".
                // When the fourth part is itself the .spr, as in a\b\c\x.spr, the key is just "c".
                string grupo = p.Length > 3 ? p[2] + "\\" + p[3] : p.Length > 2 ? p[2] : "?";
                if (p.Length > 3 && p[3].EndsWith(".spr"))
                    grupo = p[2]; // sprite solto na raiz da pasta
                // The tuple fields are read by position because the fallback tuple has no names.
                var cur = qtd.TryGetValue(grupo, out var v) ? v : (0, 0L, 0L);
                qtd[grupo] = (cur.Item1 + 1, cur.Item2 + (s != null ? s.IndexedFrames.Count : nq),
                              cur.Item3 + px);
            }
            long totQ = 0, totP = 0; int totA = 0;
            foreach ((string grupo, var v) in qtd)
            {
                // Pixels are shown in thousands with integer division, so 1999 pixels show as 1k.
                Log.Info($"contarspr: {grupo}: {v.Arq} arquivos, {v.Quadros} quadros, {v.Pixels / 1000}k pixels");
                totA += v.Arq; totQ += v.Quadros; totP += v.Pixels;
            }
            Log.Info($"contarspr: TOTAL {totA} arquivos, {totQ} quadros, {totP / 1000}k pixels");
        }

        public static void Salvar(string pasta)
        {
            Directory.CreateDirectory(pasta);
            var alvos = new (string nome, string path)[]
            {
                ("aprendiz",  SpritePaths.BodyPath(0, 1)),
                ("karnos",    SpritePaths.BodyPath(4353, 1)),
                ("cabelo",    SpritePaths.HeadPath(5, 1, 0)),
                ("poring",    SpritePaths.MonsterPath("poring")),
                ("lunatic",   SpritePaths.MonsterPath("lunatic")),
                ("fabre",     SpritePaths.MonsterPath("fabre")),
            };
            foreach ((string nome, string basePath) in alvos)
            {
                Spr s = ResourceCache.GetSpr(basePath + ".spr");
                if (s == null)
                {
                    Log.Warn("dumpsprites: nao achei " + basePath);
                    continue;
                }
                int total = Math.Min(s.IndexedFrames.Count, 6);
                for (int idx = 0; idx < total; idx++)
                {
                    Spr.Frame fr = s.GetFrame(idx, 0);
                    if (fr == null || fr.Width <= 0)
                        continue;
                    // One RGBA buffer feeds every output for this frame: suffix _0 is the raw
                    // frame, _meu the IaAnime version, and _2 and _3 the upscales.
                    byte[] rgba = s.ToRgba(fr, null);
                    Image a = Image.CreateFromData(fr.Width, fr.Height, false, Image.Format.Rgba8, rgba);
                    a.SavePng($"{pasta}/{nome}_{idx}_0.png");
                    IaAnime.AmpliarParaPng($"{pasta}/{nome}_{idx}_meu.png", rgba, fr.Width, fr.Height);
                    foreach (int z in new[] { 2, 3 })
                    {
                        // Upscale reports the enlarged size through uw and uh, which the new Image
                        // needs.
                        byte[] up = PixelScaler.Upscale(rgba, fr.Width, fr.Height, z,
                            out int uw, out int uh);
                        Image b = Image.CreateFromData(uw, uh, false, Image.Format.Rgba8, up);
                        b.SavePng($"{pasta}/{nome}_{idx}_{z}.png");
                    }
                }
                Log.Info($"dumpsprites: {nome} ({total} quadros)");
            }
        }
    }
}
