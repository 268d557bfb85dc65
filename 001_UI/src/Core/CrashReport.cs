/*
 * Records abnormal shutdowns and unhandled errors as text files in a report folder. Start looks
 * for a lock marker left by a session that never reached Stop; if one is found, it writes a report
 * with the marker's open time and the newest earlier Godot log. It then rewrites the marker and
 * routes unhandled and unobserved-task exceptions into Write. Stop deletes the marker so the next
 * Start sees a clean exit. Write appends to a daily error file, and all file errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using GArray = Godot.Collections.Array;
using GDictionary = Godot.Collections.Dictionary;

namespace EvneVik.Core
{
    public static class CrashReport
    {
        private static string _dir;
        /// <summary>
        /// Counts Write calls made while active; because the check uses the pre-increment value,
        /// calls that see 0 through 200 write, so at most 201 entries are written per process.
        /// </summary>
        private static int _diaries;
        /// <summary>
        /// Set only after the marker is written, so if Start throws earlier, Write and Stop stay
        /// inert.
        /// </summary>
        private static bool _active;

        private static string MarkerFile()
        {
            return Path.Combine(Dir, "sessao_aberta.lock");
        }

        public static string Dir
        {
            get
            {
                if (_dir != null)
                {
                    return _dir;
                }
                // Resolved once and cached: mobile uses user storage, an exported build (template
                // feature) uses the game folder, and the editor uses the project folder.
                _dir = ClientConfig.NoCelular
                    ? ProjectSettings.GlobalizePath("user://relatorios")
                    : OS.HasFeature("template")
                        ? Path.Combine(ClientConfig.PastaDoJogo, "relatorios")
                        : ProjectSettings.GlobalizePath("res://relatorios");
                // Pasta na origem do projeto: jogador nao precisa procurar em appdata.
                Directory.CreateDirectory(_dir);
                // An empty .gdignore stops the Godot editor from importing the report files.
                if (!File.Exists(Path.Combine(_dir, ".gdignore")))
                {
                    File.WriteAllText(Path.Combine(_dir, ".gdignore"), "");
                }
                return _dir;
            }
        }

        private static string _previousCrash;
        public static string PreviousCrash
        {
            get { return _previousCrash; }
            private set { _previousCrash = value; }
        }

        public static void Start()
        {
            try
            {
                if (File.Exists(MarkerFile()))
                {
                    var logsDir = ProjectSettings.GlobalizePath("user://logs");
                    string lastLog = null;
                    if (Directory.Exists(logsDir))
                    {
                        var files = new DirectoryInfo(logsDir).GetFiles("godot*.log");
                        // Sorts newest first and skips godot.log, the current session's log, so
                        // the first match is the most recent earlier session's log.
                        Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                        foreach (var file in files)
                        {
                            if (file.Name != "godot.log")
                            {
                                lastLog = file.FullName;
                                break;
                            }
                        }
                    }
                    var path = Path.Combine(Dir, $"fechou_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                    File.WriteAllText(path,
                        "O jogo fechou sem terminar normalmente na sessao anterior.\n"
                        + "Aberto em: " + File.ReadAllText(MarkerFile()) + "\n\n"
                        + (lastLog != null ? File.ReadAllText(lastLog) : "(sem log)"));
                    PreviousCrash = "O jogo fechou inesperadamente da ultima vez. Relatorio salvo em: " + path;
                }
                // Stores the open time that the next Start quotes if this session never reaches
                // Stop.
                File.WriteAllText(MarkerFile(), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                _active = true;
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                    Write("Erro fatal", e.ExceptionObject?.ToString());
                TaskScheduler.UnobservedTaskException += (s, e) =>
                {
                    Write("Erro em tarefa", e.Exception?.ToString());
                    // Marking the exception observed keeps it from escalating after it is logged.
                    e.SetObserved();
                };
            }
            catch { }
        }

        public static void Stop()
        {
            // If Start never succeeded, Stop leaves any existing marker untouched.
            if (!_active)
            {
                return;
            }
            try
            {
                if (File.Exists(MarkerFile()))
                {
                    File.Delete(MarkerFile());
                }
            }
            catch { }
        }

        public static void Write(string title, string detail)
        {
            if (!_active || _diaries++ > 200)
            {
                return;
            }
            try
            {
                var path = Path.Combine(Dir, $"erros_{DateTime.Now:yyyyMMdd}.txt");
                File.AppendAllText(path, $"[{DateTime.Now:HH:mm:ss}] {title}\n{detail}\n\n");
            }
            catch { }
        }
    }
}
