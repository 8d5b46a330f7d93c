/*
 * Exercises the internal pages that manage servers and accounts. Each test seeds Reglages or the
 * accounts file, starts the app, sends click messages through Agir, and then looks for the
 * resulting page, script or navigation in the stub journal. The local stub on port answers as a
 * server named Maison, and PortLibre supplies the address that gets no answer.
 */
using System;
using System.IO;
using System.Linq;
using AssAI;
using Bouchons;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace AssAI.Tests
{
    // Les pages internes : un clic (message) entre, une page, un script ou une navigation sort
    public class ServeursTests : Essai
    {
        [Fact]
        public void Un_serveur_s_ajoute_avec_le_nom_qu_il_donne_et_demande_s_il_ne_repond_pas()
        {
            Demarrer();
            Attendre("[WebView2] page: AssAI");
            // The message body has an empty first field and an address without a scheme, so the
            // name Maison can only come from the stub server.
            Agir("enregistrer", "\nlocalhost:" + port + "\n");
            Attendre("[WebView2] http://localhost:" + port + "/ 200");
            Assert.Equal("Maison", Comptes.Serveurs.Single().Nom);

            VersLeChoix();
            Agir("ajouter_serveur");
            Attendre("[WebView2] page: AssAI");
            Agir("enregistrer", "\n127.0.0.1:" + PortLibre() + "\n");
            Attendre("[WebView2] script: reponse({etat:'info'");
            // The address with no answer first yields an info reply, then one asking the user with
            // demander:true, and no second server is kept.
            Assert.EndsWith(",demander:true})", Attendre("[WebView2] script: reponse("));
            Assert.Single(Comptes.Serveurs);
        }

        [Fact]
        public void Le_demarrage_ouvre_le_compte_repris_des_anciens_reglages()
        {
            // Only the old single address and identifiant are set, so the account opened at start
            // must be derived from them.
            Reglages.Adresse = "http://localhost:" + port + "/";
            Reglages.Ecrire("identifiant", "bob");
            Demarrer();
            Attendre("[WebView2] http://localhost:" + port + "/ 200");
            Assert.Equal("bob", Comptes.Dernier().Identifiant);
        }

        [Fact]
        public void Un_compte_s_ouvre_sur_la_seconde_adresse_puis_l_erreur_et_reessayer()
        {
            // The first of the two addresses gets no answer, so reaching the stub shows the
            // account falling back to the second.
            Ecrire("S\ts1\tMaison\thttp://127.0.0.1:" + PortLibre() + "/\thttp://localhost:" + port + "/\r\nC\tk1\ts1\tA\t\tck1\t0\t0\r\n");
            Demarrer();
            Attendre("[WebView2] http://localhost:" + port + "/ 200");

            // Closing the stub makes opening k1 land on the error page; relaunching it on the same
            // port lets reessayer succeed.
            serveur.Close();
            VersLeChoix();
            Agir("ouvrir", "k1");
            Attendre("[WebView2] page: " + L.T("ecr.err_onglet"));
            serveur = ServeurAssAI.Lancer(port, "Maison");
            Agir("reessayer");
            Attendre("[WebView2] http://localhost:" + port + "/ 200");
        }

        [Fact]
        public void Un_compte_s_ajoute_puis_se_supprime_avec_son_profil()
        {
            Reglages.Adresse = "http://localhost:" + port + "/";
            Demarrer();
            Attendre("[WebView2] http://localhost:" + port + "/ 200");
            VersLeChoix();
            Agir("ajouter_compte", "s1");
            Attendre("[WebView2] http://localhost:" + port + "/ 200");
            // The new account is expected as k2 with profile ck2, next to k1, which comes from the
            // old settings; deleting k2 must remove this folder.
            string profil = Path.Combine(Reglages.DossierLocal, "WebView2", "EBWebView", "WV2Profile_ck2");
            Assert.True(Directory.Exists(profil));

            VersLeChoix();
            Agir("supprimer_compte", "k2");
            Attendre("[WebView2] page: AssAI");
            Assert.False(Directory.Exists(profil));
            Assert.Equal(new[] { "k1" }, Comptes.Liste.Select(c => c.Id));
        }

        [Fact]
        public void Un_serveur_replie_le_reste()
        {
            Ecrire("S\ts1\tA\thttp://localhost:" + port + "/\r\nS\ts2\tB\thttp://localhost:" + port + "/\r\n");
            Demarrer();
            Attendre("[WebView2] http://localhost:" + port + "/ 200");
            VersLeChoix();
            // Folding s2 with flag 0 leaves its section without the ouvert class, while s1 keeps
            // it.
            Agir("plier", "s2\t0");
            VersLeChoix();
            Assert.Contains("<section class='srv pliable' data-srv='s2'>", Page());
            Assert.Contains("<section class='srv pliable ouvert' data-srv='s1'>", Page());
        }

        [Fact]
        public void Un_message_au_mauvais_jeton_est_ignore()
        {
            Demarrer();
            Attendre("[WebView2] page: AssAI");
            int avant = CoreWebView2.Journal.Count;
            // Neither a message with an unexpected first token nor one without it may add a
            // journal line.
            CoreWebView2.Derniere.Poster("0123\najouter_serveur\n");
            CoreWebView2.Derniere.Poster("ajouter_serveur\n");
            Assert.Equal(avant, CoreWebView2.Journal.Count);
        }
    }
}
