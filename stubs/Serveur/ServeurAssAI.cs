// REMPLAÇANT du serveur AssAI (auto-hébergé chez l'utilisateur), pour essayer l'appli sur cette
// machine : mono Serveur.exe [port] [nom], 8100 et « Maison » par défaut, jusqu'à ce qu'on l'arrête.
//   GET /api/sante   {"ok":true,"app":"AssAI","equipe":"<nom>"}
//   GET ailleurs     une page au nom du serveur, avec un formulaire de connexion posté sur /
//   POST /           une page qui salue l'identifiant
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Bouchons
{
    public static class ServeurAssAI
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8100;
            string nom = args.Length > 1 ? args[1] : "Maison";
            Lancer(port, nom);
            Console.WriteLine("Serveur AssAI « " + nom + " » sur http://localhost:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Lancer(int port, string nom)
        {
            var ecoute = new HttpListener();
            ecoute.Prefixes.Add("http://127.0.0.1:" + port + "/");
            ecoute.Prefixes.Add("http://localhost:" + port + "/");
            ecoute.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = ecoute.GetContext(); }
                    catch { return; }   // arrêté
                    Repondre(c, nom);
                }
            }) { IsBackground = true }.Start();
            return ecoute;
        }

        static void Repondre(HttpListenerContext c, string nom)
        {
            string corps, type = "text/html; charset=utf-8";
            if (c.Request.HttpMethod == "POST")
            {
                string formulaire;
                using (var r = new StreamReader(c.Request.InputStream)) formulaire = r.ReadToEnd();
                string identifiant = formulaire.Split('&').Select(p => p.Split('='))
                    .Where(p => p[0] == "identifiant").Select(p => WebUtility.UrlDecode(p.Last())).FirstOrDefault();
                corps = Page(nom, "<p>Bonjour " + WebUtility.HtmlEncode(identifiant) + "</p>");
            }
            else if (c.Request.Url.AbsolutePath == "/api/sante")
            {
                corps = "{\"ok\":true,\"app\":\"AssAI\",\"equipe\":\"" + nom.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
                type = "application/json";
            }
            else
                corps = Page(nom, "<form method=post action=/><label>Identifiant <input name=identifiant></label>" +
                    "<label>Mot de passe <input name=motdepasse type=password></label><button>Se connecter</button></form>");
            byte[] octets = Encoding.UTF8.GetBytes(corps);
            c.Response.ContentType = type;
            c.Response.ContentLength64 = octets.Length;
            c.Response.OutputStream.Write(octets, 0, octets.Length);
            c.Response.Close();
        }

        static string Page(string nom, string corps)
        {
            string titre = WebUtility.HtmlEncode(nom);
            return "<!doctype html><html><head><meta charset=utf-8><title>" + titre + "</title></head><body><h1>" +
                titre + "</h1>" + corps + "</body></html>";
        }
    }
}
