/*
 * Checks that each language file in L.Codes defines exactly the French keys, and that picking a
 * language in the bar rebuilds the page and bar in it and saves the choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AssAI;
using Xunit;

namespace AssAI.Tests
{
    public class LanguesTests : Essai
    {
        // Les clés d'un fichier de langue, tel qu'embarqué dans l'appli
        static List<string> Cles(string code)
        {
            // Keeps lines that contain '=' and don't start with '#', taking the trimmed text
            // before the first '=', so "  titre = x" gives "titre"; ordinal sorting makes file
            // order irrelevant, while a duplicated key still shows as a difference.
            using (var r = new StreamReader(typeof(L).Assembly.GetManifestResourceStream("langue." + code + ".txt")))
                return r.ReadToEnd().Split('\n').Where(l => l.Contains('=') && !l.TrimStart().StartsWith("#"))
                    .Select(l => l.Substring(0, l.IndexOf('=')).Trim()).OrderBy(c => c, StringComparer.Ordinal).ToList();
        }

        [Fact]
        public void Chaque_langue_a_exactement_les_cles_du_francais()
        {
            foreach (string code in L.Codes) Assert.Equal(Cles("fr"), Cles(code));
        }

        [Fact]
        public void Choisir_une_langue_refait_la_barre_et_la_page_et_se_garde()
        {
            Demarrer();
            Attendre("[WebView2] page: AssAI");
            // Clicks the second language entry on the UI thread; the test then expects English.
            Fenetre.Invoke((Action)(() => LaBarre().Langues.Items[1].PerformClick()));
            Attendre("[WebView2] page: AssAI");
            Assert.Contains("<html lang=en-US", Page());
            Assert.Contains(">Connect a server<", Page());
            Assert.Equal("Accounts", LaBarre().Choix.Text);
            Assert.Equal("en", Reglages.Lire("langue"));
        }
    }
}
