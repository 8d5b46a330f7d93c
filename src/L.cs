/*
 * Looks up interface texts by key. At static init it picks the language stored in the settings,
 * falling back to the Windows UI language and then English, and loads the embedded
 * "langue.<code>.txt" key=value file. French serves as the fallback for missing keys, and the key
 * itself is returned as a last resort.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace AssAI
{
    // Le choix vit dans le fichier de réglages, et chaque texte passe par T()
    static class L
    {
        // Langues fournies par les ressources embarquées (voir le fichier langue/xx.txt)
        public static readonly string[] Codes = { "fr", "en", "es", "lt", "pl", "ru", "zh" };
        /// <summary>
        /// Noms and Cultures are parallel to Codes and indexed the same way.
        /// </summary>
        public static readonly string[] Noms = { "Français", "English", "Español", "Lietuvių", "Polski", "Русский", "中文（简体）" };
        static readonly string[] Cultures = { "fr-FR", "en-US", "es-ES", "lt-LT", "pl-PL", "ru-RU", "zh-CN" };

        public static string Code { get; private set; }
        /// <summary>
        /// Appliquer always sets Code to a member of Codes, so the index is never -1.
        /// </summary>
        public static string Culture { get { return Cultures[Array.IndexOf(Codes, Code)]; } }

        /// <summary>
        /// Field initializers run before the static constructor body, so Base is loaded before
        /// Appliquer uses it.
        /// </summary>
        static readonly Dictionary<string, string> Base = Charger("fr");   // repli au cas où
        static Dictionary<string, string> textes;

        static L()
        {
            Appliquer(Reglages.Lire("langue"));
        }

        // Première ouverture : la langue de WINDOWS, plutôt que de l'imposer d'emblée
        public static string DeWindows()
        {
            // For example, a German system gives "de", which is not in Codes, so the result is
            // "en".
            string systeme = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            return Array.Exists(Codes, c => c == systeme) ? systeme : "en";
        }

        static void Appliquer(string code)
        {
            // A null or unknown code falls back to the Windows language.
            if (code == null || !Array.Exists(Codes, c => c == code)) code = DeWindows();
            Code = code;
            textes = code == "fr" ? Base : Charger(code);
        }

        public static void Choisir(string code)
        {
            Reglages.Ecrire("langue", code);
            Appliquer(code);
        }

        public static string T(string cle, params object[] valeurs)
        {
            string texte;
            if (!textes.TryGetValue(cle, out texte) && !Base.TryGetValue(cle, out texte)) texte = cle;
            // Without arguments, the text is returned as is, so braces in it are never parsed.
            // With arguments, formatting uses the invariant culture.
            return valeurs.Length == 0 ? texte
                : string.Format(CultureInfo.InvariantCulture, texte, valeurs);
        }

        static Dictionary<string, string> Charger(string code)
        {
            var d = new Dictionary<string, string>();
            try
            {
                using (Stream flux = Assembly.GetExecutingAssembly().GetManifestResourceStream("langue." + code + ".txt"))
                {
                    if (flux == null) return d;
                    using (var lecteur = new StreamReader(flux, Encoding.UTF8))
                    {
                        string ligne;
                        while ((ligne = lecteur.ReadLine()) != null)
                        {
                            if (ligne.TrimStart().StartsWith("#")) continue;
                            int egal = ligne.IndexOf('=');
                            // This skips lines without '=' and lines starting with '='. A literal
                            // \n in a value becomes a real line break.
                            if (egal <= 0) continue;
                            d[ligne.Substring(0, egal).Trim()] = ligne.Substring(egal + 1).Trim().Replace("\\n", "\n");
                        }
                    }
                }
            }
            catch { }
            // A missing resource or a read error gives an empty or partial dictionary, and T then
            // falls back to French.
            return d;
        }
    }
}
