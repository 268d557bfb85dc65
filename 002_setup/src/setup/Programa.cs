using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuameVio
{
    internal static class Programa
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // remove hífens do início para aceitar -salvar ou --salvar, etc.
            Dictionary<string, string> args2 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string a in args)
            {
                string norm = a.TrimStart('-');
                int eq = norm.IndexOf('=');
                if (eq > 0)
                    args2[norm.Substring(0, eq)] = norm.Substring(eq + 1);
                else
                    args2[norm] = "";
            }

            // Qualquer argumento de processamento direto (salvar ou foto) executa sem janela.
            Janela janela = new Janela(args2);
            if (args2.ContainsKey("salvar") || args2.ContainsKey("foto"))
                return janela.SemJanela();

            Application.Run(janela);
            return 0;
        }
    }
}
