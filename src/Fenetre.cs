/*
 * Hosts the bar and a single WebView2. The view shows either an internal page built by Ecrans and
 * loaded with NavigateToString, or the web server of the open account. Vue swaps the control
 * whenever the requested profile differs, and callers await its preparation before navigating.
 * Page messages arrive in Recu: those carrying the Ecrans.Cle token while an internal page is
 * shown go to Agir, and the rest go to DuServeur only while SurLeServeur holds. Every page change
 * bumps the counter tour, so an async opening or address check that finishes after the user has
 * moved on drops its result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AssAI
{
    // La fenêtre : la barre, puis une WebView2 qui montre le serveur du compte ouvert ou les pages
    // internes (Ecrans). Une WebView2 ne sert qu'un profil : changer de profil, c'est la remplacer.
    sealed class Fenetre : Form
    {
        /// <summary>
        /// OnLoad passes this to SetLoaderDllFolderPath, so it must be set before the window loads.
        /// </summary>
        public static string DossierLoader;   // posé par Program

        // le coefficient du fichier de réglages, pas celui de l'écran
        static readonly float echelle = Echelle();
        static float Echelle()
        {
            float e;
            // The value is parsed with the invariant culture, so "1.25" works under any locale. A
            // missing value, a non-number, zero or a negative value all give 1.
            return float.TryParse(Reglages.Lire("echelle"), NumberStyles.Float, CultureInfo.InvariantCulture, out e) && e > 0 ? e : 1;
        }
        /// <summary>
        /// Math.Round rounds halves to even: with a factor of 1.25, P(10) is 12.5 and becomes 12,
        /// while P(40) is exactly 50.
        /// </summary>
        public static int P(int taille) { return (int)Math.Round(taille * echelle); }
        public static Font Police(float taille) { return new Font("Segoe UI", taille * echelle); }

        // Les tests la remplacent : une boîte modale arrêterait tout
        internal static Func<IWin32Window, string, bool> Confirmer = (f, texte) =>
            MessageBox.Show(f, texte, "AssAI", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;

        /// <summary>
        /// ToString(2) keeps only major and minor, for example "1.4". This value is passed to every
        /// internal page.
        /// </summary>
        static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(2);

        // Posté par chaque page : son thème (et quand il change), son champ mot de passe, son envoi
        const string ScriptPage = @"(function () {
  if (!window.chrome || !chrome.webview) return;
  const d = document, envoyer = (t) => chrome.webview.postMessage(t);
  const clair = () => envoyer('clair\n' + (d.documentElement.classList.contains('clair') ? 1 : 0));
  addEventListener('DOMContentLoaded', () => {
    clair();
    new MutationObserver(clair).observe(d.documentElement, { attributes: true, attributeFilter: ['class'] });
    if (d.querySelector('input[type=password]')) envoyer('connexion\n');
  });
  d.addEventListener('submit', (e) => {
    const p = e.target.querySelector('input[type=password]');
    if (p && p.value) envoyer('mdp\n' + p.value);
  }, true);
})();";

        /// <summary>
        /// Only the function text. Remplir appends "(identifiant, mdp)" and runs it. It fills the
        /// first text, email or untyped input in the password field's form, or in the document, and
        /// raises an input event so the page's scripts see the value. An empty or null value leaves
        /// that field untouched.
        /// </summary>
        const string ScriptRemplir = @"((i, m) => {
  const p = document.querySelector('input[type=password]'); if (!p) return;
  const t = (p.form || document).querySelector('input[type=text],input[type=email],input:not([type])');
  const mettre = (c, x) => { if (c && x) { c.value = x; c.dispatchEvent(new Event('input', { bubbles: true })); } };
  mettre(t, i); mettre(p, m);
})";

        readonly Barre barre;
        /// <summary>
        /// Created once in OnLoad and shared by every WebView2 that Vue creates.
        /// </summary>
        CoreWebView2Environment environnement;
        WebView2 vue;
        string profilVue;
        /// <summary>
        /// Returned again when the same profile is requested, so repeated callers all await the one
        /// preparation.
        /// </summary>
        Task vuePrete;
        Compte compte;               // le compte ouvert (ou en cours d'ouverture)
        string adresseOuverte;       // l'adresse de son serveur qui a répondu
        string ecran;                // la page interne montrée ("adresse", "choisir", "attente", "erreur"), null sur le serveur
        Func<string> page;           // de quoi la refaire (langue changée)
        Serveur serveurForm;         // le serveur du formulaire, null pour un nouveau
        int tour;                    // change à chaque page : une ouverture dépassée ne navigue plus

        public Fenetre()
        {
            Text = "AssAI";
            AutoScaleMode = AutoScaleMode.None;
            Font = Police(10);
            Size = new Size(P(1100), P(800));
            // Does nothing until a CoreWebView2 exists, that is, before the first preparation has
            // finished.
            barre = new Barre(delegate { if (vue?.CoreWebView2 != null) MontrerChoix(); }, ApresLangue);
            Controls.Add(barre);
            Colorer();
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Accounts are loaded before anything reads them. Hello.Preparer is started without
            // being awaited. The loader folder must be set before the environment is created.
            Comptes.Charger();
            Comptes.EffacerProfilsEnAttente();
            _ = Hello.Preparer();
            CoreWebView2Environment.SetLoaderDllFolderPath(DossierLoader);
            // A null first argument uses the installed WebView2 runtime. The user data lives under
            // the local settings folder. If creation fails, the window shows the error and closes.
            try { environnement = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Reglages.DossierLocal, "WebView2")); }
            catch (Exception exc)
            {
                MessageBox.Show(this, L.T("wv.prepare", exc.Message), "AssAI", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            Compte c = Comptes.Dernier();
            if (c != null) Ouvrir(c);
            else
            {
                // Awaited because Montrer needs vue.CoreWebView2, which stays null until
                // preparation is done.
                await Vue("");
                MontrerServeur(null);
            }
        }

        void Colorer()
        {
            BackColor = Barre.Carte;
            ForeColor = Barre.Texte;
            barre.Colorer();
        }

        void ApresLangue()
        {
            barre.Textes();
            // The page is rebuilt from its stored factory so its texts use the new language. On
            // the server page, page is null and nothing reloads.
            if (page != null) vue.CoreWebView2.NavigateToString(page());
        }

        // La WebView du profil : la même, ou une nouvelle à sa place
        Task Vue(string profil)
        {
            // A WebView2 serves only one profile. A different profile means disposing the old
            // control and creating a new one. The first call with "" also creates one, because
            // profilVue starts as null.
            if (vue != null && profilVue == profil) return vuePrete;
            if (vue != null)
            {
                Controls.Remove(vue);
                vue.Dispose();
            }
            vue = new WebView2 { Dock = DockStyle.Fill };
            profilVue = profil;
            Controls.Add(vue);
            // Brought to the front so it docks last, so Fill takes only the space left under the
            // bar.
            vue.BringToFront();
            CoreWebView2ControllerOptions options = environnement.CreateCoreWebView2ControllerOptions();
            if (!string.IsNullOrEmpty(profil)) options.ProfileName = profil;
            return vuePrete = Preparer(vue, options);
        }

        async Task Preparer(WebView2 v, CoreWebView2ControllerOptions options)
        {
            // The host object and ScriptPage are registered before any caller can navigate,
            // because callers await this task. Only then is the message handler attached.
            await v.EnsureCoreWebView2Async(environnement, options);
            v.CoreWebView2.AddHostObjectToScript("hello", new PontHello(this));
            await v.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ScriptPage);
            v.CoreWebView2.WebMessageReceived += Recu;
        }

        int Montrer(string nom, Func<string> faire)
        {
            // ecran and page are set before navigating, so messages from the new page are already
            // routed to Agir. The incremented tour is returned for later staleness checks.
            ecran = nom;
            page = faire;
            vue.CoreWebView2.NavigateToString(faire());
            return ++tour;
        }

        void MontrerServeur(Serveur s)
        {
            serveurForm = s;
            // The lambda captures s, so a rebuild after a language change shows the same server.
            Montrer("adresse", () => Ecrans.PageAdresse(s, Comptes.Serveurs.Count > 0, s == null, Version));
        }

        void MontrerChoix()
        {
            // A server counts as expanded unless its setting "srv_ouvert_<id>" is "0", so a server
            // never folded is shown expanded. The "plier" action writes this setting.
            Montrer("choisir", () => Ecrans.PageChoisir(Comptes.Serveurs, Comptes.Liste, Comptes.Dernier()?.Id,
                compte != null, Version, new HashSet<string>(Comptes.Serveurs
                    .Where(s => Reglages.Lire("srv_ouvert_" + s.Id) != "0").Select(s => s.Id))));
        }

        // « Maison · Compte 1 » dans la barre
        void Titrer(Compte c) { barre.Titre = Comptes.ServeurDe(c.Serveur).Nom + " · " + c.Nom; }

        void Fermer(Compte c)
        {
            // Closing an account that is not the open one leaves the title alone.
            if (compte != c) return;
            compte = null;
            barre.Titre = "AssAI";
        }

        // Chaque adresse du serveur à son tour ; la première qui répond est ouverte
        async void Ouvrir(Compte c)
        {
            // The title, Hello.Cle and the last-account mark are updated before any address is
            // checked. Hello.Cle is the server Id, so Hello data is kept per server.
            Serveur s = Comptes.ServeurDe(c.Serveur);
            compte = c;
            adresseOuverte = null;
            Hello.Cle = s.Id;
            Comptes.MarquerDernier(c);
            Titrer(c);
            // Taken before awaiting. If the user opens B while A is still preparing, B's increment
            // makes A's n stale, and A returns at the next check.
            int n = ++tour;
            await Vue(c.Profil);
            if (n != tour) return;
            n = Montrer("attente", () => Ecrans.PageAttente(L.T("ecr.connexion", s.Nom)));
            string trouvee = null, message = null;
            await Task.Run(() =>
            {
                // Runs off the interface thread and tries addresses in order, stopping at the
                // first that answers. message keeps the first failure only.
                foreach (string a in s.Adresses)
                {
                    var (ok, m) = Adresse.Verifier(a);
                    if (ok) { trouvee = a; return; }
                    if (message == null) message = m;
                }
            });
            if (n != tour) return;   // un autre clic est passé devant
            if (trouvee == null)
            {
                // The error page shows the first address with the first failure message.
                Montrer("erreur", () => Ecrans.PageErreur(s.Adresses[0], message));
                return;
            }
            adresseOuverte = trouvee;
            // Clearing ecran and page sends later messages to DuServeur and stops a language
            // change from reloading. Bumping tour makes any pending Enregistrer drop its result.
            ecran = null;
            page = null;
            tour++;
            vue.CoreWebView2.Navigate(trouvee);
        }

        public bool SurLeServeur()
        {
            Uri source;
            // Requires an open account, an address that answered, and a current source on the same
            // server as that address. This gates server messages and the Hello bridge when the
            // view has gone to another site.
            return compte != null && adresseOuverte != null && vue?.CoreWebView2 != null
                && Uri.TryCreate(vue.CoreWebView2.Source, UriKind.Absolute, out source)
                && Adresse.MemeServeur(source, new Uri(adresseOuverte));
        }

        /// <summary>
        /// Gives a quoted JavaScript string: a"b becomes "a\"b", and null becomes "".
        /// </summary>
        static string J(string s) { return HttpUtility.JavaScriptStringEncode(s ?? "", true); }

        void Recu(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string texte;
            // A message that is not a string makes TryGetWebMessageAsString throw, and it is
            // ignored.
            try { texte = e.TryGetWebMessageAsString() ?? ""; }
            catch { return; }
            // The text is split into at most three parts, so the last part may contain newlines. A
            // server message instead passes everything after its first line: "mdp\nab\ncd" gives
            // action "mdp" with data "ab\ncd".
            string[] m = texte.Split(new[] { '\n' }, 3);
            if (m.Length < 2) return;
            if (ecran != null && m[0] == Ecrans.Cle) Agir(m[1], m.Length > 2 ? m[2] : "");
            else if (SurLeServeur()) DuServeur(m[0], texte.Substring(m[0].Length + 1));
        }

        // Les clics des pages internes
        void Agir(string action, string donnee)
        {
            // The data carries either an account or a server id, so both lookups are made, and
            // each case tests the one it uses.
            Compte c = Comptes.CompteDe(donnee);
            Serveur s = Comptes.ServeurDe(donnee);
            switch (action)
            {
                case "tester":
                case "enregistrer":
                case "forcer": Enregistrer(action, donnee); break;
                case "annuler":
                    // On the server form, cancel returns to the choice page. From the waiting or
                    // error page, it reopens the current account.
                    if (ecran == "adresse") MontrerChoix();
                    else if (compte != null) Ouvrir(compte);
                    break;
                case "supprimer_serveur":
                    // Deletes the server being edited in the form, not the one named in the data.
                    s = serveurForm;
                    if (s == null || !Confirmer(this, L.T("srv.supprimer_confirmer", s.Nom))) return;
                    // If the open account belongs to the deleted server, it is closed first, so
                    // the title resets.
                    if (compte != null && compte.Serveur == s.Id) Fermer(compte);
                    Comptes.SupprimerServeur(s);
                    if (Comptes.Serveurs.Count > 0) MontrerChoix();
                    else MontrerServeur(null);
                    break;
                case "ouvrir": if (c != null) Ouvrir(c); break;
                case "ajouter_serveur": MontrerServeur(null); break;
                case "modifier_serveur": if (s != null) MontrerServeur(s); break;
                // A new account is opened at once on server s.
                case "ajouter_compte": if (s != null) Ouvrir(Comptes.NouveauCompte(s, null)); break;
                case "modifier_compte":
                    if (c == null) return;
                    ModifierCompte(c);
                    MontrerChoix();
                    break;
                case "supprimer_compte":
                    if (c == null || !Confirmer(this, L.T("cpt.supprimer_confirmer", c.Nom))) return;
                    Fermer(c);
                    Comptes.SupprimerCompte(c);
                    MontrerChoix();
                    break;
                case "plier":
                    // The data is "id\tflag": "s1\t0" writes srv_ouvert_s1 = "0", so that server
                    // is folded next time. Any other shape is ignored.
                    string[] p = donnee.Split('\t');
                    if (p.Length == 2) Reglages.Ecrire("srv_ouvert_" + p[0], p[1]);
                    break;
                case "reessayer": if (compte != null) Ouvrir(compte); break;
                case "changer": if (compte != null) MontrerServeur(Comptes.ServeurDe(compte.Serveur)); break;
            }
        }

        /// <summary>
        /// Calls the page's reponse function with a JavaScript object literal. The result is not
        /// awaited.
        /// </summary>
        void Repondre(string reponse) { vue.CoreWebView2.ExecuteScriptAsync("reponse(" + reponse + ")"); }

        // Le formulaire du serveur : nom, adresse, seconde adresse
        async void Enregistrer(string action, string donnee)
        {
            // Appending "\n\n" guarantees at least three parts: "Nas" yields name "Nas" with two
            // empty addresses.
            string[] ch = (donnee + "\n\n").Split('\n');
            string[] adresses = { ch[1].Trim(), ch[2].Trim() };
            Serveur s = serveurForm;
            // Captured without incrementing, so any page change during the check makes the result
            // stale.
            int n = tour;
            Repondre("{etat:'info',message:" + J(L.T("srv.verification")) + "}");
            string erreur = null, succes = null, equipe = "";
            bool normales = true, repondent = true;
            await Task.Run(() =>
            {
                // The first address is always handled, and the second only when it is non-empty.
                // "forcer" still normalizes but skips the network check. erreur keeps the first
                // problem, and succes and equipe come from the first address that answers.
                for (int i = 0; i < 2 && (i == 0 || adresses[i] != ""); i++)
                {
                    try { adresses[i] = Adresse.Normaliser(adresses[i]); }
                    catch (ArgumentException exc) { normales = false; erreur = erreur ?? exc.Message; continue; }
                    if (action == "forcer") continue;
                    var (ok, message, nom) = Adresse.VerifierAvecNom(adresses[i]);
                    if (!ok) { repondent = false; erreur = erreur ?? message; }
                    else if (succes == null) { succes = message; equipe = nom; }
                }
            });
            if (n != tour) return;
            // "tester" always stops here. Saving goes on only when every address normalizes and,
            // unless forced, answers. demander:true is added when a save fails only because an
            // address does not answer.
            if (action == "tester" || !normales || !repondent)
            {
                Repondre("{etat:'" + (normales && repondent ? "ok" : "ko") + "',message:" + J(erreur ?? succes) +
                    ",adresse:" + J(adresses[0]) + ",adresse2:" + J(adresses[1]) + ",nom:" + J(equipe) +
                    (action == "enregistrer" && normales && !repondent ? ",demander:true" : "") + "}");
                return;
            }
            // The name comes from the typed name first, then the name the server reported, then
            // the default text.
            string nomServeur = ch[0].Trim() != "" ? ch[0].Trim() : equipe != "" ? equipe : L.T("srv.defaut");
            List<string> liste = adresses.Where(a => a != "").ToList();
            if (s == null)
            {
                // For a new server, its first account is opened directly.
                Ouvrir(Comptes.ComptesDe(Comptes.NouveauServeur(nomServeur, liste).Id)[0]);
                return;
            }
            s.Nom = nomServeur;
            s.Adresses = liste;
            Comptes.Enregistrer();
            // If the edited server belongs to the open account, that account is reopened so the
            // new addresses are used.
            if (compte != null && compte.Serveur == s.Id) Ouvrir(compte);
            else MontrerChoix();
        }

        /// <summary>
        /// Changes apply only when the dialog returns OK. Valider returns refusal text or null.
        /// Windows Hello is checked only when it is being switched on, not when it was already on.
        /// Unticking Retenir forgets the stored password.
        /// </summary>
        void ModifierCompte(Compte c)
        {
            using (var d = new Dialogue(L.T("cpt.modifier_titre"), L.T("cpt.modifier_texte"),
                L.T("cpt.nom"), false, L.T("cpt.identifiant"), false))
            {
                d.Champ1.Text = c.Nom;
                d.Champ2.Text = c.Identifiant;
                CheckBox retenir = d.AjouterCase(L.T("cpt.retenir"), c.Retenir);
                CheckBox hello = d.AjouterCase(L.T("cpt.hello"), c.AvecHello);
                if (c.AvecHello && !Hello.Disponible) d.MontrerErreur(L.T("hello.pas_regle"));
                d.Valider = async () =>
                {
                    if (d.Champ1.Text.Trim() == "") return L.T("cpt.nom_vide");
                    if (hello.Checked && !c.AvecHello) return await Hello.Verifier(d.Handle, L.T("hello.verifier"));
                    return null;
                };
                if (d.ShowDialog(this) != DialogResult.OK) return;
                c.Nom = d.Champ1.Text.Trim();
                c.Identifiant = d.Champ2.Text.Trim();
                c.Retenir = retenir.Checked;
                c.AvecHello = hello.Checked;
                if (!c.Retenir) Comptes.OublierMdp(c);
                Comptes.Enregistrer();
                if (c == compte) Titrer(c);
            }
        }

        // Les messages de la page du serveur (sans jeton)
        void DuServeur(string action, string donnee)
        {
            switch (action)
            {
                case "clair":
                    // Reached only from the server page. The theme is saved and the bar and window
                    // are recoloured.
                    Barre.Clair = donnee == "1";
                    Reglages.Ecrire("clair", Barre.Clair ? "1" : "0");
                    Colorer();
                    break;
                // The password is kept only when the account allows it to be remembered.
                case "mdp": if (compte.Retenir) Comptes.GarderMdp(compte, donnee); break;
                case "connexion": Remplir(); break;
            }
        }

        /// <summary>
        /// The account is captured before the Hello prompt, and nothing is filled if the account
        /// has changed or the view has left the server meanwhile. A failed Hello check drops the
        /// password but still fills the identifier. Nothing is filled when there is no identifier
        /// and no password.
        /// </summary>
        async void Remplir()
        {
            Compte c = compte;
            string mdp = Comptes.LireMdp(c);
            if (mdp != null && c.AvecHello && await Hello.Verifier(Handle, L.T("hello.verifier")) != null) mdp = null;
            if (c != compte || !SurLeServeur() || (c.Identifiant == "" && mdp == null)) return;
            await vue.CoreWebView2.ExecuteScriptAsync(ScriptRemplir + "(" + J(c.Identifiant) + ", " + J(mdp) + ")");
        }

        // Le pont Windows Hello (PontHello) : le mot de passe administrateur du serveur ouvert
        public async void HelloEnregistrer(string motDePasse)
        {
            // When Hello is not available, the value is stored without a prompt, and Garder
            // receives false.
            if (!SurLeServeur()) return;
            string erreur = Hello.Disponible ? await Hello.Verifier(Handle, L.T("hello.verifier")) : null;
            if (erreur == null)
                try { Hello.Garder(Hello.Cle, motDePasse, Hello.Disponible); }
                catch (Exception exc) { erreur = exc.Message; }
            AuPont(erreur, "{\"hello\":\"enregistre\"}");
        }

        /// <summary>
        /// Prompts only when a value is stored for this server with Hello required. SurLeServeur is
        /// checked again after the prompt, since the page may have moved on.
        /// </summary>
        public async void HelloLire()
        {
            if (!SurLeServeur()) return;
            string mdp = null, erreur = Hello.Enregistre(Hello.Cle) && Hello.AvecHello(Hello.Cle)
                ? await Hello.Verifier(Handle, L.T("hello.verifier")) : null;
            if (!SurLeServeur()) return;
            if (erreur == null)
                try { mdp = Hello.Lire(Hello.Cle); }
                catch (Exception exc) { erreur = exc.Message; }
            AuPont(erreur, "{\"hello\":\"mdp\",\"mdp\":" + J(mdp) + "}");
        }

        void AuPont(string erreur, string reponse)
        {
            // Posts either the reply or {"hello":"erreur","message":...} as JSON to the page.
            vue.CoreWebView2.PostWebMessageAsJson(erreur == null ? reponse : "{\"hello\":\"erreur\",\"message\":" + J(erreur) + "}");
        }
    }
}
