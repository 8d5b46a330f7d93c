using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AssAI;
using Bouchons;
using Microsoft.Web.WebView2.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AssAI.Tests
{
    // Chaque test part d'un profil vide (ASSAI_PROFIL, jamais celui de l'utilisateur), en français,
    // avec le remplaçant du serveur AssAI, et sa fenêtre vit sur le fil d'interface commun, sur le remplaçant de WebView2.
    public abstract class Essai : IDisposable
    {
        /// <summary>
        /// Set in the static constructor so it is in place before any test touches Reglages; the
        /// process id keeps two runs apart.
        /// </summary>
        static Essai() { Environment.SetEnvironmentVariable("ASSAI_PROFIL", "tests-" + Process.GetCurrentProcess().Id); }

        internal Fenetre Fenetre;
        /// <summary>
        /// Journal index from which Attendre reads, so lines written before this test started are
        /// never matched.
        /// </summary>
        int lu;
        protected readonly int port = PortLibre();
        protected HttpListener serveur;      // le remplaçant du serveur AssAI, « Maison »

        static void Vider()
        {
            foreach (string d in new[] { Reglages.DossierLocal, Reglages.DossierRoaming })
                if (Directory.Exists(d)) Directory.Delete(d, true);
        }

        protected Essai()
        {
            Vider();
            // Clears the static cache of Reglages so settings are read again from the emptied
            // folders. If the field is renamed, GetField returns null and this line throws.
            typeof(Reglages).GetField("valeurs", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            L.Choisir("fr");
            Barre.Clair = false;
            // Every confirmation is accepted, so no dialog can block a test.
            Fenetre.Confirmer = (f, texte) => true;
            lock (CoreWebView2.Journal) lu = CoreWebView2.Journal.Count;
            serveur = ServeurAssAI.Lancer(port, "Maison");
        }

        public void Dispose()
        {
            // The window must be closed on the thread that created it.
            if (Fenetre != null) fil.Invoke((Action)Fenetre.Close);
            serveur.Close();
            Vider();
        }

        // Un seul fil d'interface pour tous les tests : sous Mono, les suites des await y reviennent toujours
        static readonly Control fil = Fil();
        static Control Fil()
        {
            Control c = null;
            var pret = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                c = new Control();
                c.CreateControl();
                // Set only once the handle exists, because Invoke on c needs it.
                pret.Set();
                Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            pret.Wait();
            return c;
        }

        internal void Demarrer()
        {
            Fenetre.DossierLoader = (string)typeof(Fenetre).Assembly.GetType("AssAI.Program")
                .GetMethod("SortirLoader", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            fil.Invoke((Action)(() =>
            {
                Fenetre = new Fenetre();
                Fenetre.Show();
            }));
        }

        // La prochaine ligne écrite par le remplaçant de WebView2 qui commence ainsi
        protected string Attendre(string debut)
        {
            // Up to 300 polls of 50 ms, about 15 s. lu moves past every line looked at, matching
            // or not, so the same line is never returned twice.
            for (int i = 0; i < 300; i++, Thread.Sleep(50))
                lock (CoreWebView2.Journal)
                    for (; lu < CoreWebView2.Journal.Count; lu++)
                        if (CoreWebView2.Journal[lu].StartsWith(debut)) return CoreWebView2.Journal[lu++];
            // The last five journal lines help to see what came instead.
            lock (CoreWebView2.Journal) throw new TimeoutException(debut + " ; vu : " + string.Join(" | ", CoreWebView2.Journal.Skip(Math.Max(0, CoreWebView2.Journal.Count - 5))));
        }

        // serveurs.txt : S, id, nom, adresses ; C, id, serveur, nom, identifiant, profil, retenir, hello
        protected static void Ecrire(string lignes)
        {
            Directory.CreateDirectory(Reglages.DossierRoaming);
            File.WriteAllText(Path.Combine(Reglages.DossierRoaming, "serveurs.txt"), lignes);
        }

        protected static string Page() { return File.ReadAllText(Path.Combine(Reglages.DossierLocal, "WebView2", "page.html")); }

        // Un clic sur la page interne montrée : le jeton, l'action, la donnée
        protected void Agir(string action, string donnee = "") { CoreWebView2.Derniere.Poster(Ecrans.Cle + "\n" + action + "\n" + donnee); }

        internal Barre LaBarre() { return Fenetre.Controls.OfType<Barre>().Single(); }

        protected void VersLeChoix()
        {
            Fenetre.Invoke((Action)LaBarre().Choix.PerformClick);
            Attendre("[WebView2] page: AssAI");
        }

        protected static int PortLibre()
        {
            // Port 0 lets the system pick. The listener is stopped before returning, so nothing
            // listens there, and the tests also use this for an address that does not answer.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
