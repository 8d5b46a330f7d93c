using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace AssAI
{
    /// Adresse tapee par l'utilisateur : on accepte ce qu'on tape.
    internal static class Adresse
    {
        public const int PortDefaut = 8100;

        /// Adresse tapee -> URL de base complete, ou Exception.
        public static string Normaliser(string saisie)
        {
            // Spaces are removed everywhere, not just at the ends. Null becomes empty and is
            // rejected.
            string s = (saisie ?? "").Trim().Replace(" ", "");
            if (s == "") throw new ArgumentException(L.T("adr.vide"));
            // Remembered because a missing scheme also triggers the default port below.
            bool schemaImplicite = !s.Contains("://");
            if (schemaImplicite) s = "http://" + s;
            Uri u;
            if (!Uri.TryCreate(s, UriKind.Absolute, out u)) throw new ArgumentException(L.T("adr.incomplete"));
            string schema = u.Scheme.ToLowerInvariant();
            if (schema != "http" && schema != "https") throw new ArgumentException(L.T("adr.schema"));
            // Brackets are stripped so that an IPv6 host such as `[::1]` reaches `Locale` as
            // `::1`.
            string hote = u.Host.ToLowerInvariant().Trim('[', ']');
            if (hote == "") throw new ArgumentException(L.T("adr.incomplete"));
            // http uniquement sur le reseau local propre : le mot de passe et les notes voyageraient en clair.
            if (schema == "http" && !Locale(hote)) throw new ArgumentException(L.T("adr.https"));
            // port : celui saisi, sinon 8100 si on a force http, sinon vide.
            bool portSaisi = Regex.IsMatch(s, @"^[a-zA-Z]+://(\[[^\]]+\]|[^/:?#]+):\d+");
            string port = portSaisi ? ":" + u.Port : (schemaImplicite ? ":" + PortDefaut : "");
            string hoteAff = hote.Contains(':') ? "[" + hote + "]" : hote; // IPv6 entre crochets
            // A path of `/app` becomes `/app/`, and the root path `/` stays `/`.
            string chemin = u.AbsolutePath.TrimEnd('/') + "/";
            return schema + "://" + hoteAff + port + chemin;
        }

        /// Reseau local / prive / tailscale : http toleree.
        public static bool Locale(string hote)
        {
            string[] o = hote.Split('.');
            // Only dotted quads with four numeric parts are tested here. The checks cover `10.x`,
            // `127.x`, `192.168.x`, `172.16` to `172.31`, `100.64` to `100.127` and `169.254.x`,
            // using only the first two numbers.
            if (o.Length == 4 && o.All(m => { int x; return int.TryParse(m, out x); }))
            {
                int a = int.Parse(o[0]), b = int.Parse(o[1]);
                return a == 10 || a == 127
                    || (a == 192 && b == 168)
                    || (a == 172 && b >= 16 && b <= 31)
                    || (a == 100 && b >= 64 && b <= 127) // CGNAT / tailscale
                    || (a == 169 && b == 254);            // lien local
            }
            // A colon marks IPv6, where loopback and the `fd` and `fe80` prefixes count as local.
            // This relies on the host having been lowercased beforehand.
            if (hote.Contains(':')) return hote == "::1" || hote.StartsWith("fd") || hote.StartsWith("fe80");
            // A single-label name such as `nas` counts as local, as do names with the listed
            // suffixes.
            return hote == "localhost" || !hote.Contains('.')
                || new[] { ".local", ".lan", ".home", ".home.arpa", ".internal" }.Any(hote.EndsWith);
        }

        /// Meme schema, hote et port (chemin ignore).
        public static bool MemeServeur(Uri a, Uri b)
        {
            return a != null && b != null
                && string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase)
                && a.Port == b.Port;
        }

        public static (bool, string) Verifier(string site)
        {
            var (ok, message, _nom) = VerifierAvecNom(site);
            return (ok, message);
        }

        /// Verifie ET renvoie le nom de la maison du serveur (champ "equipe" de /api/sante), "" si
        /// absent. Ne leve jamais d'exception.
        public static (bool ok, string message, string nom) VerifierAvecNom(string site)
        {
            string pasAssai = L.T("adr.pas_assai");
            try
            {
                // `site` must already end in `/`, as `Normaliser` guarantees.
                var req = (HttpWebRequest)WebRequest.Create(site + "api/sante");
                req.Timeout = 7000; req.ReadWriteTimeout = 7000;
                // Redirects are not followed, so a 3xx reply fails the OK check instead of
                // silently reaching another host.
                req.AllowAutoRedirect = false; req.Accept = "application/json"; req.UserAgent = "AssAI-Windows";
                using (HttpWebResponse rep = (HttpWebResponse)req.GetResponse())
                {
                    if (rep.StatusCode != HttpStatusCode.OK)
                        return (false, L.T("adr.pas_assai_code", (int)rep.StatusCode), "");
                    string extrait;
                    using (var r = new StreamReader(rep.GetResponseStream())) extrait = r.ReadToEnd();
                    // Only the first 2000 characters are searched.
                    if (extrait.Length > 2000) extrait = extrait.Substring(0, 2000);
                    string nom = "";
                    // Captures the JSON string value, including backslash escapes. These are
                    // decoded, and the name is capped at 60 characters.
                    Match mEq = Regex.Match(extrait, "\"equipe\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                    if (mEq.Success) nom = Regex.Unescape(mEq.Groups[1].Value).Trim();
                    if (nom.Length > 60) nom = nom.Substring(0, 60);
                    if (Regex.IsMatch(extrait, "\"app\"\\s*:\\s*\"AssAI\""))
                        return (true, L.T("adr.ok"), nom);
                    // Accepted only when no `"app"` marker matched. The name is returned only on
                    // success.
                    if (Regex.IsMatch(extrait, "\"ok\"\\s*:\\s*true")) // serveur d'avant le champ "app"
                        return (true, L.T("adr.ok_ancien"), nom);
                    return (false, pasAssai, "");
                }
            }
            catch (WebException e)
            {
                // HTTP error statuses arrive as `ProtocolError`. If no response is attached, the
                // code is reported as 0.
                switch (e.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure: return (false, L.T("adr.inconnue"), "");
                    case WebExceptionStatus.Timeout:               return (false, L.T("adr.timeout"), "");
                    case WebExceptionStatus.ConnectFailure:        return (false, L.T("adr.connexion"), "");
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure:  return (false, L.T("adr.certificat", e.Message), "");
                    case WebExceptionStatus.ProtocolError:
                        var r = e.Response as HttpWebResponse;
                        return (false, L.T("adr.pas_assai_code", r != null ? (int)r.StatusCode : 0), "");
                    default:                                       return (false, L.T("adr.echec", e.Message), "");
                }
            }
            catch (Exception e) { return (false, L.T("adr.echec", e.Message), ""); }
        }
    }
}
