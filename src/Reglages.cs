using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AssAI
{
    // Un seul fichier clé=valeur, dans %AppData%\AssAI (le dossier survit aux mises à jour de l'appli).
    // Pas un mot de passe traîne ici : ceux qui concernent le serveur se chiffrent avec Windows
    static class Reglages
    {
        static readonly string Nom;

        // Un profil nommé par ASSAI_PROFIL a ses propres dossiers et ses propres réglages
        static Reglages()
        {
            string instance = Environment.GetEnvironmentVariable("ASSAI_PROFIL");
            // Unset or empty gives "AssAI". "x" gives "AssAI-x".
            Nom = "AssAI" + (instance == null || instance == "" ? "" : "-" + instance);
            DossierLocal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Nom);
            DossierRoaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Nom);
            Fichier = Path.Combine(DossierRoaming, "reglages.txt");
        }
        public static readonly string DossierLocal;    // la WebView
        public static readonly string DossierRoaming;
        static readonly string Fichier;

        static Dictionary<string, string> valeurs;

        static Dictionary<string, string> Valeurs
        {
            get
            {
                // The file is read once, on first use. Later changes made by other processes are
                // not seen.
                if (valeurs != null) return valeurs;
                valeurs = new Dictionary<string, string>();
                try
                {
                    if (File.Exists(Fichier))
                        foreach (string ligne in File.ReadAllLines(Fichier, Encoding.UTF8))
                        {
                            int egal = ligne.IndexOf('=');
                            // Lines with no '=' or starting with '=' are skipped, including the
                            // header. For a repeated key the last one wins.
                            if (egal > 0) valeurs[ligne.Substring(0, egal).Trim()] = ligne.Substring(egal + 1).Trim();
                        }
                }
                catch { }
                return valeurs;
            }
        }

        public static string Lire(string cle)
        {
            string v;
            // An empty value reads as missing.
            return Valeurs.TryGetValue(cle, out v) && v != "" ? v : null;
        }

        public static void Ecrire(string cle, string valeur)
        {
            // null removes the key. Newlines are stripped because each key takes exactly one line.
            if (valeur == null) Valeurs.Remove(cle);
            else Valeurs[cle] = valeur.Replace("\r", "").Replace("\n", "");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Fichier));
                var t = new StringBuilder("# Réglages de l'appli AssAI pour Windows (pas de mot de passe ici)\r\n");
                foreach (var kv in Valeurs) t.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                // Écriture puis renommage : un fichier interrompu ne perd jamais les réglages existants
                string tempo = Fichier + ".tmp";
                File.WriteAllText(tempo, t.ToString(), new UTF8Encoding(false));
                // File.Move fails when the target exists, hence the delete first.
                if (File.Exists(Fichier)) File.Delete(Fichier);
                File.Move(tempo, Fichier);
            }
            catch { }
        }

        public static string Adresse { get { return Lire("adresse"); } set { Ecrire("adresse", value); } }
    }
}
