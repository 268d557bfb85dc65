using System.Collections.Generic;
using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.Resources;

namespace EvneVik.Effects
{
    /// <summary>
    /// Carrega cada .str uma vez. Arquivos ausentes ou quebrados são lembrados como nulos
    /// para não serem relidos a cada quadro.
    /// </summary>
    public static class StrCache
    {
        private static readonly Dictionary<string, Str> Cache = new();

        public static Str Get(string path)
        {
            // Normalizing first lets different spellings of the same path share one cache entry.
            string key = GrfArchive.NormalizePath(path);
            if (Cache.TryGetValue(key, out var cached))
                return cached;

            Str str = null;
            byte[] data = Vfs.Read(key);
            if (data != null)
            {
                try { str = Str.Load(data); }
                catch (System.Exception ex) { Log.Warn("STR invalido " + Enc.ToDiskPath(key) + ": " + ex.Message); }
            }
            else
            {
                Log.Warn("STR nao encontrado: " + Enc.ToDiskPath(key));
            }
            // A null result is cached too, so a missing or unreadable file is read and warned
            // about only once.
            return Cache[key] = str;
        }
    }
}
