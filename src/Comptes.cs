using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AssAI {
// Les serveurs et les comptes : un fichier texte, une ligne par serveur ou par compte.
//
// Le mot de passe, lui, est gardé chiffré pour l'utilisateur Windows, en un fichier à part.
static class Comptes {
    public static readonly List<Serveur> Serveurs = new List<Serveur>();
    public static readonly List<Compte>  Liste    = new List<Compte>();

    static string Fichier { get { return Path.Combine(Reglages.DossierRoaming, "serveurs.txt"); } }

    public static void Charger() {
        Serveurs.Clear(); Liste.Clear();
        try {
            // Serveurs sur une ligne (S), comptes sur une autre (C), champs séparés par des
            // tabulations.
            if (File.Exists(Fichier))
                foreach (string ligne in File.ReadAllLines(Fichier, Encoding.UTF8)) {
                    string[] ch = ligne.Split('\t');
                    // Split always yields at least one element, so ch[0] exists. The "#" header
                    // line matches neither branch and is ignored.
                    if (ch[0] == "S" && ch.Length >= 4) {
                        Serveurs.Add(new Serveur { Id = ch[1], Nom = ch[2],
                            Adresses = ch.Skip(3).Where(a => a != "").ToList() });
                    } else if (ch[0] == "C" && ch.Length >= 8) {
                        Liste.Add(new Compte { Id = ch[1], Serveur = ch[2], Nom = ch[3],
                            Identifiant = ch[4], Profil = ch[5], Retenir = ch[6] == "1",
                            AvecHello = ch[7] == "1" });
                    }
                }
        } catch { }
        Serveurs.RemoveAll(s => s.Adresses.Count == 0);   // un serveur sans adresse ne sert à rien
        // This must run after the line above. Accounts whose server is gone, or was just dropped
        // for having no address, go with it.
        Liste.RemoveAll(c => Serveurs.All(s => s.Id != c.Serveur));
        // À la toute première ouverture, on reprend l'adresse et l'identifiant déjà mémorisés.
        if (Serveurs.Count == 0) Reprendre();
        // Un serveur sans aucun compte ne se voit plus jamais : autant lui creer son premier
        // compte tout de suite.
        foreach (Serveur s in Serveurs.Where(s => Liste.All(c => c.Serveur != s.Id)).ToList())
            NouveauCompte(s, null);
    }

    // Toute première ouverture : on crée le serveur et le compte à partir de l'adresse et de
    // l'identifiant déjà présents dans les réglages.
    static void Reprendre() {
        string adr = Reglages.Adresse;
        // With no stored address nothing is created, and Serveurs stays empty.
        if (adr == null) return;
        Serveurs.Add(new Serveur { Id = "s1", Nom = L.T("srv.defaut"), Adresses = { adr } });
        string id = Reglages.Lire("identifiant");
        Liste.Add(new Compte { Id = "k1", Serveur = "s1", Nom = id ?? L.T("cpt.defaut", "1"),
                               Identifiant = id ?? "", Profil = "" });
        Hello.Reprendre(adr, "s1");
        Reglages.Ecrire("serveur_actuel", "s1");
        Reglages.Ecrire("compte_s1", "k1");
        Enregistrer();
    }

    public static void Enregistrer() {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(Fichier));
            // The header starts with "#", which Charger skips.
            StringBuilder sb = new StringBuilder("# Serveurs et comptes de l'appli AssAI pour Windows (pas de mot de passe ici)\r\n");
            foreach (Serveur s in Serveurs)
                sb.Append("S\t").Append(P(s.Id)).Append('\t').Append(P(s.Nom)).Append('\t')
                  .Append(string.Join("\t", s.Adresses.Select(a => P(a)))).Append("\r\n");
            foreach (Compte c in Liste)
                sb.Append("C\t").Append(P(c.Id)).Append('\t').Append(P(c.Serveur)).Append('\t')
                  .Append(P(c.Nom)).Append('\t').Append(P(c.Identifiant)).Append('\t')
                  .Append(P(c.Profil)).Append('\t').Append(c.Retenir ? "1" : "0").Append('\t')
                  .Append(c.AvecHello ? "1" : "0").Append("\r\n");
            // Write to a side file first and replace only once it is complete. If writing throws,
            // the previous file is left untouched.
            string tmp = Fichier + ".tmp";
            // The file is written as UTF-8 without a BOM.
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            // Delete first, because File.Move throws when the target already exists.
            if (File.Exists(Fichier)) File.Delete(Fichier);
            File.Move(tmp, Fichier);
        } catch { }
    }

    /// <summary>
    /// A tab, CR or LF inside a field would split the record when Charger reads it back. Tabs and
    /// LF become spaces, CR is removed and null becomes "".
    /// </summary>
    static string P(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", "").Replace("\n", " "); }

    // Le premier identifiant libre de la série (s1, s2, … ou k1, k2, …).
    static string NouvelId(string debut, IEnumerable<string> pris) {
        int i = 1;
        while (pris.Contains(debut + i)) i++;
        return debut + i;
    }

    public static Serveur ServeurDe(string id) { return Serveurs.FirstOrDefault(s => s.Id == id); }
    public static Compte  CompteDe(string id)  { return Liste.FirstOrDefault(c => c.Id == id); }
    public static List<Compte> ComptesDe(string serveur) { return Liste.Where(c => c.Serveur == serveur).ToList(); }

    public static Serveur NouveauServeur(string nom, List<string> adresses) {
        Serveur s = new Serveur { Id = NouvelId("s", Serveurs.Select(x => x.Id)),
                                  Nom = nom, Adresses = adresses };
        Serveurs.Add(s);
        // NouveauCompte saves the file, so the new server is written too.
        NouveauCompte(s, null);       // un serveur sans compte, ça ne sert à rien
        return s;
    }

    // Le premier nom "Compte N" pas encore pris sur ce serveur (les comptes supprimés
    // libèrent des numéros : on regarde ce qu'il y a, pas combien il y en a).
    public static string NomLibre(Serveur s) {
        var pris = new HashSet<string>(ComptesDe(s.Id).Select(x => x.Nom), StringComparer.OrdinalIgnoreCase);
        // The search starts at count + 1 and climbs. Names are compared without regard to case.
        int i = ComptesDe(s.Id).Count + 1;
        while (pris.Contains(L.T("cpt.defaut", i.ToString()))) i++;
        return L.T("cpt.defaut", i.ToString());
    }

    public static Compte NouveauCompte(Serveur s, string nom) {
        string id = NouvelId("k", Liste.Select(x => x.Id));
        Compte c = new Compte { Id = id, Serveur = s.Id,
                                Nom = string.IsNullOrWhiteSpace(nom) ? NomLibre(s) : nom.Trim(),
                                Identifiant = "", Profil = "c" + id };
        Liste.Add(c);
        Enregistrer();
        return c;
    }

    public static void SupprimerCompte(Compte c) {
        Liste.Remove(c);
        OublierMdp(c);
        // Accounts from Reprendre have Profil "", so they have no profile folder to delete.
        if (!string.IsNullOrEmpty(c.Profil)) EffacerProfil(c.Profil);
        Enregistrer();
    }

    // Si le dossier du profil ne peut pas être effacé (encore verrouillé par WebView2), on le
    // note à part et on retente au prochain démarrage.
    static void EffacerProfil(string profil) {
        try { EffacerDossiers(profil); }
        catch {
            List<string> aEffacer = (Reglages.Lire("profils_a_effacer") ?? "")
                .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!aEffacer.Contains(profil)) aEffacer.Add(profil);
            Reglages.Ecrire("profils_a_effacer", string.Join(",", aEffacer));
        }
    }

    // Les deux emplacements possibles du profil (sous EBWebView).
    static void EffacerDossiers(string profil) {
        string ebwv = Path.Combine(Reglages.DossierLocal, "WebView2", "EBWebView");
        foreach (string nom in new string[] { "WV2Profile_" + profil, profil }) {
            string doss = Path.Combine(ebwv, nom);
            if (Directory.Exists(doss)) Directory.Delete(doss, true);
        }
    }

    // Les profils dont le dossier était verrouillé lors d'une suppression précédente (notés
    // "profils_a_effacer" dans les réglages) : au démarrage, on finit le travail. Chemins
    // contrôlés au passage, pour ne rien effacer en dehors du dossier des profils.
    public static void EffacerProfilsEnAttente() {
        string[] aEffacer = (Reglages.Lire("profils_a_effacer") ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (aEffacer.Length == 0) return;
        List<string> reste = new List<string>();
        foreach (string profil in aEffacer) {
            // Skips empty names, names with invalid filename characters (path separators among
            // them) and "..". This keeps Path.Combine inside EBWebView.
            if (profil == "" || profil.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || profil.Contains("..")) continue;
            if (Liste.Any(c => c.Profil == profil)) continue;   // profil de nouveau utilisé : on n'y touche pas
            try { EffacerDossiers(profil); }
            catch { reste.Add(profil); }                         // toujours bloqué : on retentera
        }
        // Rebuilt from the still-locked profiles only. Skipped entries, whether invalid or back in
        // use, leave the list.
        Reglages.Ecrire("profils_a_effacer", reste.Count == 0 ? null : string.Join(",", reste));
    }

    public static void SupprimerServeur(Serveur s) {
        // ComptesDe returns a new list, so SupprimerCompte can remove from Liste while this loop
        // runs.
        foreach (Compte c in ComptesDe(s.Id)) SupprimerCompte(c);
        Serveurs.Remove(s);
        Hello.Oublier(s.Id);
        if (Reglages.Lire("serveur_actuel") == s.Id) Reglages.Ecrire("serveur_actuel", null);
        Reglages.Ecrire("compte_" + s.Id, null);
        Reglages.Ecrire("srv_ouvert_" + s.Id, null);
        Reglages.Ecrire("nom_auto_" + s.Id, null);
        Enregistrer();
    }

    // Le compte utilisé la fois d'avant, pour repartir de là au démarrage ; à défaut, le
    // premier compte du serveur.
    public static Compte Dernier() {
        Serveur s = ServeurDe(Reglages.Lire("serveur_actuel") ?? "") ?? Serveurs.FirstOrDefault();
        if (s == null) return null;
        Compte c = CompteDe(Reglages.Lire("compte_" + s.Id) ?? "");
        // The saved id may name an account of another server or one since deleted. In that case
        // fall back to this server's first account.
        return (c != null && c.Serveur == s.Id) ? c : ComptesDe(s.Id).FirstOrDefault();
    }

    public static void MarquerDernier(Compte c) {
        Reglages.Ecrire("serveur_actuel", c.Serveur);
        Reglages.Ecrire("compte_" + c.Serveur, c.Id);
    }

    // -- le mot de passe, chiffré pour cet utilisateur de cette machine --
    static string FichierMdp(Compte c) { return Path.Combine(Reglages.DossierRoaming, "mdp-" + c.Id + ".dat"); }
    /// <summary>
    /// The entropy is tied to the account id. A mdp file put under another account's name will not
    /// decrypt, and LireMdp then returns null.
    /// </summary>
    static byte[] Sel(Compte c) { return Encoding.UTF8.GetBytes("AssAI-compte-" + c.Id); }

    public static void GarderMdp(Compte c, string mdp) {
        // CurrentUser scope: only the same Windows user can decrypt. Elsewhere Unprotect throws
        // and LireMdp gives null.
        byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(mdp), Sel(c), DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Reglages.DossierRoaming);
        File.WriteAllText(FichierMdp(c), Convert.ToBase64String(data));
    }

    public static string LireMdp(Compte c) {
        try {
            if (!File.Exists(FichierMdp(c))) return null;
            // Trim drops any trailing newline before Base64 decoding.
            byte[] data = Convert.FromBase64String(File.ReadAllText(FichierMdp(c)).Trim());
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Sel(c), DataProtectionScope.CurrentUser));
        } catch { return null; }
    }

    public static void OublierMdp(Compte c) {
        try { if (File.Exists(FichierMdp(c))) File.Delete(FichierMdp(c)); } catch { }
    }
}
}
