/*
 * Drives the server page through the WebView2 test stub. Each test seeds one server and one
 * account, starts the app and waits for the server's 200. It then calls the bridge or posts
 * messages and checks the journal, the stored settings and the account's password. The bridge and
 * the theme are checked again after leaving for the choice page.
 */
using System;
using AssAI;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace AssAI.Tests
{
    // La page du serveur : le pont Windows Hello, le thème, le mot de passe retenu
    public class PageDuServeurTests : Essai
    {
        void Ouvrir(bool retenir)
        {
            // Writes a server line S and an account line C, tab-separated and joined by CRLF; the
            // seventh account field is 1 or 0 from retenir.
            Ecrire("S\ts1\tMaison\thttp://localhost:" + port + "/\r\nC\tk1\ts1\tA\tbob\tck1\t" + (retenir ? "1" : "0") + "\t0\r\n");
            Demarrer();
            Attendre("[WebView2] http://localhost:" + port + "/ 200");
        }

        [Fact]
        public void Le_pont_garde_et_relit_le_mot_de_passe_admin_et_ne_fait_rien_hors_du_serveur()
        {
            Ouvrir(false);
            CoreWebView2.Derniere.Appeler("hello.Enregistrer secret");
            Attendre("[WebView2] message: {\"hello\":\"enregistre\"}");
            CoreWebView2.Derniere.Appeler("hello.Lire");
            Attendre("[WebView2] message: {\"hello\":\"mdp\",\"mdp\":\"secret\"}");

            VersLeChoix();
            Assert.Equal("False", CoreWebView2.Derniere.Appeler("hello.Disponible"));
            // Counting journal entries shows whether the bridge did anything once the choice page
            // is shown.
            int avant = CoreWebView2.Journal.Count;
            CoreWebView2.Derniere.Appeler("hello.Lire");
            Assert.Equal(avant + 1, CoreWebView2.Journal.Count);   // rien que la ligne de l'appel
        }

        [Fact]
        public void Le_theme_clair_de_la_page_passe_aux_pages_internes()
        {
            Ouvrir(false);
            CoreWebView2.Derniere.Poster("clair\\n1");
            Assert.Equal("1", Reglages.Lire("clair"));
            VersLeChoix();
            Assert.Contains("class=clair", Page());
        }

        [Fact]
        public void Le_mot_de_passe_retenu_remplit_la_connexion_et_rien_n_est_garde_sans_retenir()
        {
            Ouvrir(true);
            CoreWebView2.Derniere.Poster("mdp\nsecret");
            CoreWebView2.Derniere.Poster("connexion\n");
            // The login script is expected to end with the account's identifier and the password
            // posted just before.
            Assert.EndsWith("(\"bob\", \"secret\")", Attendre("[WebView2] script: "));

            // Retenir is changed on the UI thread; with it off, a newly posted password must leave
            // the stored one unchanged.
            Fenetre.Invoke((Action)(() => Comptes.Liste[0].Retenir = false));
            CoreWebView2.Derniere.Poster("mdp\nautre");
            Assert.Equal("secret", Comptes.LireMdp(Comptes.Liste[0]));
        }
    }
}
