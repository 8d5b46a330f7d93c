// REMPLAÇANT du contrôle navigateur WebView2 (Microsoft.Web.WebView2.Core et .WinForms), pour
// lancer l'appli hors de Windows. Il ne dessine aucune page et n'exécute aucun JavaScript :
// il montre le texte visible de la page, écrit la page interne dans <dossier des données>/page.html,
// va chercher les adresses, et note sur la sortie standard ce que l'appli lui demande.
// Il joue le script de la page par l'entrée standard, une ligne à la fois :
//   post TEXTE               message de la page (\n et \t : saut de ligne et tabulation)
//   call NOM.METHODE [ARG]   appel d'une méthode de l'objet donné par AddHostObjectToScript
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        static string dossierLoader;
        internal string DossierDonnees;

        public static void SetLoaderDllFolderPath(string folderPath) { dossierLoader = folderPath; }

        // Comme le vrai : pas de WebView2Loader.dll dans le dossier, pas d'environnement
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            string loader = Path.Combine(dossierLoader ?? AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll");
            if (!File.Exists(loader))
                return Task.FromException<CoreWebView2Environment>(new DllNotFoundException(loader));
            // A null userDataFolder makes this throw, because Directory.CreateDirectory rejects
            // null; the real CreateAsync falls back to a default folder beside the executable.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { DossierDonnees = userDataFolder });
        }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() { return new CoreWebView2ControllerOptions(); }
    }

    public class CoreWebView2ControllerOptions
    {
        public string ProfileName { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string m, string source) { message = m; Source = source; }
        public string Source { get; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2
    {
        // Tout ce qui a été écrit sur la sortie standard, pour les tests
        public static readonly List<string> Journal = new List<string>();
        public static CoreWebView2 Derniere { get; private set; }
        static Thread lecture;

        readonly Control controle;
        readonly string dossier;
        readonly Dictionary<string, object> objets = new Dictionary<string, object>();
        public readonly List<string> Scripts = new List<string>();
        int navigations;

        internal CoreWebView2(Control c, string dossierDonnees)
        {
            controle = c;
            dossier = dossierDonnees;
            Derniere = this;
            if (lecture != null) return;
            lecture = new Thread(Lire) { IsBackground = true };
            lecture.Start();
        }

        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        static void Ecrire(string ligne)
        {
            lock (Journal) Journal.Add(ligne);
            Console.WriteLine(ligne);
        }

        /// <summary>
        /// Unlike the real control, this never raises NavigationCompleted after loading the string,
        /// so handlers waiting for that event are not called for internal pages.
        /// </summary>
        public void NavigateToString(string htmlContent)
        {
            navigations++;
            Source = "about:blank";
            File.WriteAllText(Path.Combine(dossier, "page.html"), htmlContent);
            controle.Text = TexteVisible(htmlContent);
            Match titre = Regex.Match(htmlContent, "<title>(.*?)</title>", RegexOptions.Singleline);
            Ecrire("[WebView2] page: " + WebUtility.HtmlDecode(titre.Groups[1].Value));
        }

        public async void Navigate(string uri)
        {
            int n = ++navigations;
            Source = uri;
            // An invalid address does not throw here as it does in WebView2; the exception from
            // WebRequest.Create is caught in Charger and reported as a failed navigation with
            // status Unknown.
            var r = await Task.Run(() => Charger(uri));
            if (n != navigations) return;   // une autre navigation est passée devant
            controle.Text = TexteVisible(r.Item1);
            Ecrire("[WebView2] " + uri + " " + r.Item2);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = r.Item3, WebErrorStatus = r.Item4 });
        }

        static Tuple<string, string, bool, CoreWebView2WebErrorStatus> Charger(string uri)
        {
            HttpWebResponse reponse;
            try { reponse = (HttpWebResponse)WebRequest.Create(uri).GetResponse(); }
            catch (WebException e)
            {
                reponse = e.Response as HttpWebResponse;
                if (reponse == null)
                {
                    var etat = e.Status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout
                        : e.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
                        : e.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
                        : CoreWebView2WebErrorStatus.Unknown;
                    return Tuple.Create(e.Message, etat.ToString(), false, etat);
                }
            }
            catch (Exception e) { return Tuple.Create(e.Message, e.GetType().Name, false, CoreWebView2WebErrorStatus.Unknown); }
            using (reponse)
            using (var lecteur = new StreamReader(reponse.GetResponseStream()))
                return Tuple.Create(lecteur.ReadToEnd(), ((int)reponse.StatusCode).ToString(),
                    (int)reponse.StatusCode < 400, CoreWebView2WebErrorStatus.Unknown);
        }

        static string TexteVisible(string html)
        {
            string t = Regex.Replace(html, "<(script|style|title|svg)\\b.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "<(br|/p|/div|/h1|/li|/button|/label)\\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            t = WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]*>", " "));
            return Regex.Replace(Regex.Replace(t, "[ \t]+", " "), "\\s*\n\\s*", "\n").Trim();
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Ecrire("[WebView2] script: " + javaScript);
            // The script is never run: every call gives the JSON text "null", whereas WebView2
            // returns the script's result serialized as JSON.
            return Task.FromResult("null");
        }

        public void PostWebMessageAsJson(string webMessageAsJson) { Ecrire("[WebView2] message: " + webMessageAsJson); }

        public void AddHostObjectToScript(string name, object rawObject) { objets[name] = rawObject; }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // The script is only stored and never injected into later pages, as WebView2 would do;
            // the returned id is just the running count.
            Scripts.Add(javaScript);
            return Task.FromResult(Scripts.Count.ToString());
        }

        // Ce que ferait le script de la page, sur le fil de l'interface
        public void Poster(string texte)
        {
            string m = texte.Replace("\\n", "\n").Replace("\\t", "\t");
            controle.Invoke((Action)(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(m, Source))));
        }

        public string Appeler(string ligne)
        {
            string[] m = ligne.Split(new[] { ' ' }, 2);
            string[] nom = m[0].Split('.');
            object objet = objets[nom[0]];
            var methode = objet.GetType().GetMethod(nom[1]);
            object r = controle.Invoke((Func<object>)(() => methode.Invoke(objet,
                methode.GetParameters().Length == 0 ? null : new object[] { m.Length > 1 ? m[1] : null })));
            string texte = r == null ? "null" : r.ToString();
            Ecrire("[WebView2] " + m[0] + ": " + texte);
            return texte;
        }

        static void Lire()
        {
            string ligne;
            while ((ligne = Console.In.ReadLine()) != null)
            {
                try
                {
                    if (ligne.StartsWith("post ")) Derniere.Poster(ligne.Substring(5));
                    else if (ligne.StartsWith("call ")) Derniere.Appeler(ligne.Substring(5));
                }
                catch (Exception e) { Ecrire("[WebView2] " + (e.InnerException ?? e).Message); }
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        // Un profil = un dossier EBWebView/WV2Profile_<nom> (Default sans nom)
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null, CoreWebView2ControllerOptions controllerOptions = null)
        {
            // With no environment given, the dereference of environment fails here, whereas the
            // real method creates a default environment.
            string profil = controllerOptions?.ProfileName;
            Directory.CreateDirectory(Path.Combine(environment.DossierDonnees, "EBWebView",
                string.IsNullOrEmpty(profil) ? "Default" : "WV2Profile_" + profil));
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment.DossierDonnees);
            return Task.CompletedTask;
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
