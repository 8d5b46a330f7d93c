/*
 * Builds complete HTML documents, as strings, for the screens shown inside the window's WebView2:
 * the server form, the server and account list, a waiting card and a connection error card. Each
 * public builder assembles its body from encoded text and inline SVG, adds an inline script, and
 * passes the result to Page. Page wraps it with the shared stylesheet and a restrictive
 * Content-Security-Policy. Page also draws a fresh random token into Cle and rewrites every
 * chrome.webview.postMessage( call in the body, so each message starts with that token and a
 * newline, then an action name, a newline and its data. Cle is overwritten on each build, so only
 * the most recently built page carries the current token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AssAI
{
    /// <summary>
    /// Pages internes de la fenêtre (mêmes styles que la page d'accueil) :
    /// - choisir le compte (l'entrée principale : serveurs puis comptes) ;
    /// - le formulaire du serveur (adresse + nom facultatif + tester + enregistrer) ;
    /// - l'attente et l'erreur de connexion (avec changer l'adresse).
    /// Chaque clic repart par WebView2 (postMessage) : pas de popup ni de saisie
    /// hors de la fenêtre.
    /// </summary>
    static class Ecrans
    {
        /// <summary>Le logo simplifié (une courbe + pointillé qui finit en pointe).</summary>
        private const string Logo =
            "<svg class=logo viewBox='0 0 64 64' aria-hidden=true>" +
            "<defs><linearGradient id=logo-g x1=0 y1=0 x2=1 y2=1>" +
            "<stop offset=0 stop-color='#3aa982'/><stop offset=1 stop-color='#1F6F5C'/></linearGradient>" +
            "<radialGradient id=led-g>" +
            "<stop offset=0 stop-color='#ffe29a' stop-opacity='.95'/>" +
            "<stop offset='.45' stop-color='#f0c46b' stop-opacity='.5'/>" +
            "<stop offset=1 stop-color='#f0c46b' stop-opacity=0 /></radialGradient></defs>" +
            "<rect width=64 height=64 rx=15 fill='url(#logo-g)'/>" +
            "<circle class=led cx=51 cy=15 r=11 fill='url(#led-g)'/>" +
            "<path d='M17 49 L31 15 L45 49 M22.5 37 H39.5' fill=none stroke='#fff' stroke-width='6.5' " +
            "stroke-linecap=round stroke-linejoin=round /><path d='M51 7 Q52 14 58 15 Q52 16 51 23 Q50 16 44 15 Q50 14 51 7Z' fill='#f0c46b'/></svg>";

        /// <summary>
        /// One stylesheet is inlined into every page, because the policy set by Page allows inline
        /// styles and nothing else. Colours are custom properties on :root for the dark theme and
        /// are redefined under html.clair, which Page adds when Barre.Clair is set. Server cards
        /// fold by animating grid-template-rows on .srv-corps from 0fr to 1fr while .srv-int hides
        /// its overflow, so no fixed height is needed. The reduced-motion query drops these
        /// transitions and the logo pulse.
        /// </summary>
        private const string Style = "<style>\n:root{--bg:#121417;--card:#1c1f24;--card2:#23272d;--txt:#e8e6e1;--mut:#9aa0a6;--acc:#4fbf8b;--acc-txt:#0d2318;--err:#ff6b6b;--info:#9aa0a6;--bord:#2e333a;--champ:#3a4048;--pale:#6d737a;--tres-pale:#6d737a;--ombre:0 20px 50px rgba(0,0,0,.35);--lueur:rgba(61,155,255,.16)}\n/* thème clair, comme la page (html.clair, suivi par l'appli depuis 0.110) */\nhtml.clair{color-scheme:light;--bg:#edf1ef;--card:#ffffff;--card2:#f1f4f3;--txt:#1b1f23;--mut:#59616a;--acc:#17875a;--acc-txt:#ffffff;--err:#c62828;--info:#59616a;--bord:#d3dad7;--champ:#c4ccc8;--pale:#8a9196;--tres-pale:#8a9196;--ombre:0 14px 36px rgba(0,0,0,.08);--lueur:rgba(23,105,214,.10)}\n*{box-sizing:border-box}\nhtml,body{margin:0;min-height:100%;color:var(--txt);font:16px/1.5 'Segoe UI','Microsoft YaHei UI','Microsoft YaHei',system-ui,sans-serif}\nhtml{background:var(--bg)}\nbody{display:flex;padding:20px 16px;background:var(--bg) url(\"data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' width='240' height='240' fill='none' stroke='%234fbf8b' stroke-opacity='.075' stroke-width='1.5'%3E%3Cpath d='M0 36h64l20 20h70l18-18h68M30 240v-62l22-22h58l20-20V96M240 150h-46l-16 16v74M120 0v22l-14 14'/%3E%3Ccircle cx='154' cy='56' r='3'/%3E%3Ccircle cx='130' cy='96' r='3' stroke-opacity='.1'/%3E%3Ccircle cx='178' cy='166' r='3'/%3E%3Ccircle cx='106' cy='36' r='3'/%3E%3C/svg%3E\") repeat}\nhtml.clair body{background-image:none}\n/* margin:auto = centré, mais le haut reste visible si la fenêtre est petite */\nmain{width:100%;max-width:480px;margin:auto}\n.carte{position:relative;overflow:hidden;background:var(--card);border:1px solid var(--bord);border-radius:16px;padding:28px 22px 22px;box-shadow:var(--ombre)}\n.carte::before{content:\"\";position:absolute;inset:-40% -20% auto;height:70%;background:radial-gradient(closest-side,var(--lueur),transparent);pointer-events:none}\n.carte>*{position:relative}\n.logo{width:68px;height:68px;display:block;margin:0 auto 14px;filter:drop-shadow(0 8px 20px rgba(79,191,139,.25))}\n.logo .led{opacity:0;animation:led 4.5s ease-in-out infinite}\n@keyframes led{0%,100%{opacity:0}50%{opacity:.8}}\n.slogan{margin:0 0 6px;text-align:center;color:var(--acc);font-weight:700;font-size:.95rem;letter-spacing:.02em}\nh1{font-size:1.45rem;line-height:1.2;margin:0 0 8px;text-align:center}\n.intro{margin:0 0 16px;color:var(--mut);text-align:center}\np{margin:0 0 12px;color:var(--mut)}\ninput{width:100%;font:inherit;color:var(--txt);background:var(--card2);border:1px solid var(--champ);border-radius:10px;padding:11px 13px}\ninput:focus{outline:2px solid var(--acc);outline-offset:1px}\ninput::placeholder{color:var(--pale)}\n.exemples{display:grid;gap:7px;margin:0 0 14px}\n.exemples-titre{font-size:.78rem;font-weight:700;letter-spacing:.05em;text-transform:uppercase;color:var(--mut);margin:0}\n.exemple{display:flex;align-items:center;gap:6px 10px;flex-wrap:wrap;font-size:.9rem;color:var(--mut)}\n.exemple code{font-family:Consolas,'Cascadia Mono',monospace;font-size:.95rem;color:var(--acc);background:color-mix(in srgb,var(--acc) 10%,transparent);border:1px solid color-mix(in srgb,var(--acc) 35%,transparent);border-radius:8px;padding:3px 9px;word-break:break-all}\n/* 0.126 (Lorletec) : préfixe « http:// » fixe devant l'adresse (clic = https://) ; « ? » rouge qui ouvre la bulle d'exemples */\n.etiquette.etiq-aide{display:flex;align-items:center;gap:5px}\n/* 0.127 (Lorletec : gros rond rouge « moche ») : « ? » petit et discret, contour rouge fin, pas plus grand que le texte */\nbutton.q{flex:none;width:1.2em;height:1.2em;padding:0;border-radius:50%;border:1px solid color-mix(in srgb,var(--err) 65%,transparent);background:transparent;color:var(--err);font-size:.8rem;font-weight:600;line-height:1;display:inline-grid;place-items:center;cursor:pointer;opacity:.75;transition:opacity .15s,background .15s}\nbutton.q:hover,button.q:focus-visible,button.q[aria-expanded=true]{opacity:1;background:color-mix(in srgb,var(--err) 14%,transparent)}\n.bulle{display:none;margin:2px 0 8px;padding:10px 12px;border:1px solid var(--bord);border-left:3px solid var(--err);border-radius:10px;background:var(--card2);font-size:.86rem;color:var(--mut)}\n.bulle.ouverte{display:grid;gap:7px}\n.bulle b{color:var(--txt);font-size:.78rem;letter-spacing:.05em;text-transform:uppercase}\n.bulle p{margin:0;font-size:.86rem}\n.champ-adr{display:flex;align-items:stretch}\nbutton.proto{flex:none;padding:0 9px;border-radius:10px 0 0 10px;border:1px solid var(--champ);border-right:none;background:var(--card);color:var(--mut);font-family:Consolas,'Cascadia Mono',monospace;font-size:.9rem;font-weight:600}\nbutton.proto.s{color:var(--acc)}\n.champ-adr input{border-radius:0 10px 10px 0;min-width:0}\n.boutons{display:flex;gap:8px;flex-wrap:wrap;margin-top:12px}\nbutton{font:inherit;font-weight:600;border-radius:10px;padding:10px 16px;cursor:pointer;border:1px solid var(--acc);background:transparent;color:var(--acc);flex:1 1 auto;transition:transform .15s,box-shadow .2s}\nbutton.plein{background:var(--acc);color:var(--acc-txt)}\nbutton.plein:hover:not(:disabled){transform:translateY(-1px);box-shadow:0 8px 22px rgba(79,191,139,.3)}\nbutton:disabled{opacity:.5;cursor:default}\nbutton.discret{border-color:var(--champ);color:var(--mut)}\n#msg{margin:12px 0 0;min-height:1.4em;white-space:pre-line}\n#msg.ok{color:var(--acc)}#msg.ko{color:var(--err)}#msg.info{color:var(--info)}\n.etiquette{display:block;font-size:.85rem;color:var(--mut);margin:10px 0 4px}\nbutton.danger{border-color:color-mix(in srgb,var(--err) 60%,transparent);color:var(--err)}\n/* 0.123 (Lorletec : « 2 serveurs… on voit mal séparé ») : chaque serveur = un cadre avec un trait vert à gauche, un en-tête (icône + nom) séparé par une ligne, plus d'espace entre les cadres */\n.srv{border:1px solid var(--bord);border-left:4px solid var(--acc);border-radius:12px;padding:10px 12px 12px;margin:0 0 22px;background:var(--card2);box-shadow:0 4px 14px rgba(0,0,0,.18)}\n.srv-tete{display:flex;align-items:center;gap:8px}\n/* 0.128 (Lorletec : « je veux fermer, et ouvrir en cliquant ») : carte repliable ; clic sur l'en-tête = ouvrir / fermer la liste des comptes */\n.srv.pliable .srv-tete{cursor:pointer;border-radius:8px}\n.srv.pliable .srv-tete:focus-visible{outline:2px solid var(--acc);outline-offset:2px}\n.fleche{flex:none;width:16px;color:var(--mut);font-size:.8rem;transition:transform .25s}\n.srv.ouvert .fleche{transform:rotate(90deg)}\n.srv-corps{display:grid;grid-template-rows:0fr;transition:grid-template-rows .25s ease}\n.srv.ouvert .srv-corps{grid-template-rows:1fr}\n.srv-int{overflow:hidden;min-height:0}\n.srv.ouvert .srv-int{border-top:1px solid var(--bord);margin-top:8px;padding-top:2px}\n.srv:not(.ouvert){padding-bottom:10px}\n.srv-ico{flex:none;width:22px;height:22px;color:var(--acc)}\n.srv-ico svg{width:22px;height:22px;fill:none;stroke:currentColor;stroke-width:1.8;stroke-linecap:round;stroke-linejoin:round}\n.srv-nom{flex:1;font-weight:700;font-size:1.08rem;min-width:0;overflow-wrap:anywhere}\n.srv-adr{font-family:Consolas,'Cascadia Mono',monospace;font-size:.8rem;color:var(--mut);overflow-wrap:anywhere;margin:4px 0 0}\n.cpt{display:flex;gap:6px;align-items:center;margin:6px 0}\n.cpt .ouvrir{flex:1;text-align:left;display:flex;gap:8px;align-items:center;border-color:var(--champ);color:var(--txt);min-width:0}\n.cpt .ouvrir.actuel{border-color:var(--acc)}\n.cpt .ouvrir small{color:var(--mut);font-weight:400;overflow-wrap:anywhere}\n.coche{color:var(--acc);font-weight:700;margin-left:auto}\n.icone{flex:none;width:40px;height:40px;padding:0;display:grid;place-items:center;border-color:var(--champ);color:var(--mut)}\n.icone.danger{color:var(--err)}\n.icone svg{width:18px;height:18px;fill:none;stroke:currentColor;stroke-width:1.8;stroke-linecap:round;stroke-linejoin:round}\nbutton.petit{flex:none;padding:6px 12px;font-size:.88rem;border-style:dashed}\n.boutons.centre{justify-content:center}\n.boutons.centre button{flex:none;padding:6px 14px;font-size:.88rem}\n#forcer{margin-top:12px;border-top:1px solid var(--bord);padding-top:12px}\nul{margin:16px 0 0;padding:12px 0 0 20px;border-top:1px solid var(--bord);color:var(--mut);font-size:.86rem}\nli{margin:3px 0}\n.adr{font-family:Consolas,'Cascadia Mono',monospace;color:var(--txt);word-break:break-all}\n.raison{font-size:.86rem}\n.version{text-align:center;color:var(--tres-pale);font-size:.8rem;margin-top:14px}\n@media (prefers-reduced-motion:reduce){.logo .led{animation:none;opacity:.35}button,.fleche,.srv-corps{transition:none}}\n</style>";
        /// <summary>
        /// These line icons have no fill or stroke colour of their own: the .icone svg and .srv-ico
        /// svg rules give them currentColor, so they follow the text colour of their container,
        /// including the red of .danger.
        /// </summary>
        private const string Crayon = "<svg viewBox='0 0 24 24' aria-hidden=true><path d='M4 20h4L19 9l-4-4L4 16z'/><path d='M13.5 6.5l4 4'/></svg>";
        private const string IconeServeur = "<svg viewBox='0 0 24 24' aria-hidden=true><rect x='4' y='4' width='16' height='7' rx='2'/><rect x='4' y='13' width='16' height='7' rx='2'/><path d='M8 7.5h.01M8 16.5h.01'/></svg>";
        private const string Corbeille = "<svg viewBox='0 0 24 24' aria-hidden=true><path d='M4 7h16M9 7V4h6v3M6 7l1 13h10l1-13M10 11v6M14 11v6'/></svg>";

        /// <summary>Enveloppe une page de l'AssAI (style commun, langue, thème).
        /// Génère un jeton (chaîne de 32 hex) que ce script enverra en
        /// tête de <i>chaque</i> chrome.webview.postMessage.</summary>
        /// <remarks>Le style du CSS est <i>dans</i> chaque page.</remarks>
        static string Page(string titre, string corps)
        {
            var o = new byte[16];
            using (var g = RandomNumberGenerator.Create()) g.GetBytes(o);
            // BitConverter writes the sixteen bytes as uppercase hex pairs joined by dashes;
            // removing the dashes leaves 32 characters. Cle is static and replaced on every call,
            // so once another page is built, a page built earlier carries a token that no longer
            // equals Cle. The replacement below is plain text over the whole body, so a call such
            // as postMessage('tester\n' + data) becomes postMessage('<token>\n' + 'tester\n' +
            // data).
            Cle = BitConverter.ToString(o).Replace("-", "");
            // le jeton part en tête de chaque message (chaîne + \n)
            corps = corps.Replace("chrome.webview.postMessage(",
                "chrome.webview.postMessage('" + Cle + "\\n' + ");
            // The lang attribute comes from L.Culture, and class=clair switches the stylesheet to
            // its light variables. The policy blocks every external source: only data: images,
            // inline style and inline script are allowed, and connection requests fall back to
            // default-src 'none', so scripts cannot fetch anything.
            return "<!doctype html><html lang=" + L.Culture + (Barre.Clair ? " class=clair" : "") +
                // CSP stricte : toutes les pages sont entièrement locales (style et script en
                // ligne, seules des images de données), et montrent en plus des données du serveur (noms,
                // comptes).
                "><head><meta charset=utf-8><meta name=viewport content='width=device-width,initial-scale=1'>" +
                "<meta http-equiv=Content-Security-Policy content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'; script-src 'unsafe-inline'\">" +
                "<title>" + WebUtility.HtmlEncode(titre) + "</title>" + Style +
                "</head><body><main>" + corps + "</main></body></html>";
        }

        /// <summary>Le jeton de la page courante (mis à jour par Page()).</summary>
        public static string Cle { get; private set; } = "";

        /// <summary>
        /// Encodes text for HTML and treats null as empty. Quotes are encoded too, which lets the
        /// builders place these values inside single-quoted attributes.
        /// </summary>
        static string H(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        /// <summary>Formulaire du serveur : ajout ou modification.</summary>
        public static string PageAdresse(Serveur serveur, bool peutRevenir, bool nouveau, string version)
        {
            // The first address fills the main field and the second fills the optional one. With
            // no server, both are empty, because H turns the null from FirstOrDefault into "". Any
            // address past the second does not appear on this form.
            var defaut = serveur?.Adresses.FirstOrDefault();
            var adresse2 = serveur != null && serveur.Adresses.Count > 1 ? serveur.Adresses[1] : "";
            var c = new StringBuilder();
            c.Append("<div class=carte>");
            c.Append(Logo);
            c.Append("<p class=slogan>" + H(L.T("ecr.slogan")) + "</p>");
            // A null server means adding, so the heading is the add title; any server means
            // editing.
            c.Append("<h1>" + H(serveur == null ? L.T("ecr.adr_titre") : L.T("srv.modifier_titre")) + "</h1>");
            c.Append("<p class=intro>" + H(L.T("ecr.adr_intro")) + "</p>");
            // The ? button and the bulle note it controls hold the address examples; the script
            // opens the note on hover and keeps it open after a click.
            c.Append("<div class='etiquette etiq-aide'><label for=adresse>" + H(L.T("ecr.adr_champ")) + "</label>" +
                // 0.126 : « ? » rouge discret à côté du libellé, plus de ligne à part
                "<button type=button class=q id=q aria-expanded=false aria-controls=bulle title='" + H(L.T("ecr.ex_titre")) + "'>?</button></div>" +
                "<div class=bulle id=bulle role=note><b>" + H(L.T("ecr.ex_titre")) + "</b>" +
                "<div class=exemple><code>192.168.1.20:8100</code><span>" + H(L.T("ecr.ex_nas")) + "</span></div>" +
                "<div class=exemple><code>" + H(L.T("ecr.ex_web_adr")) + "</code><span>" + H(L.T("ecr.ex_web")) + "</span></div>" +
                "<p>" + H(L.T("ecr.aide3")) + " " + H(L.T("ecr.proto_aide")) + "</p></div>");
            // 0.125 : tout sur UNE ligne — http:// (en gris) collé à l'adresse
            c.Append("<div class=champ-adr>" +
                "<button type=button class=proto title='" + H(L.T("ecr.proto_aide")) + "'>http://</button>" +
                "<input id=adresse type=text inputmode=url autocomplete=off spellcheck=false placeholder='" + H(L.T("ecr.adr_exemple")) + "' aria-label='" + H(L.T("ecr.adr_champ")) + "' value='" + H(defaut) + "'></div>");
            c.Append("<label class=etiquette for=adresse2>" + H(L.T("srv.adresse2")) + "</label>" +
                // 0.126 : même forme pour la seconde adresse que pour la principale
                "<div class=champ-adr>" +
                "<button type=button class=proto title='" + H(L.T("ecr.proto_aide")) + "'>http://</button>" +
                "<input id=adresse2 type=text inputmode=url autocomplete=off spellcheck=false placeholder='" + H(Regex.Replace(L.T("ecr.ex_web_adr"), "^https?://", "")) + "' aria-label='" + H(L.T("srv.adresse2")) + "' value='" + H(adresse2) + "'></div>");
            c.Append("<label class=etiquette for=nom>" + H(L.T("srv.nom")) + "</label>");
            // The name falls back when the server or its name is null: an empty field for a new
            // server, otherwise the default server name text. An empty field shows the
            // automatic-name hint as its placeholder.
            c.Append("<input id=nom type=text autocomplete=off spellcheck=false placeholder='" + H(L.T("srv.nom_auto")) +
                     "' value='" + H(serveur?.Nom ?? (nouveau ? "" : L.T("srv.defaut"))) + "'>");
            c.Append("<div class=boutons><button id=tester>" + H(L.T("ecr.tester")) +
                     "</button><button id=enregistrer class=plein>" + H(L.T("ecr.enregistrer")) + "</button></div>");
            // role=status lets assistive tools announce the host's reply; the script sets this
            // element's class to the reply's state, which colours it as ok, ko or info.
            c.Append("<div id=msg role=status></div>");
            // This panel, hidden at first, asks whether to save anyway. The script reveals it only
            // when the host's reply sets demander, and its confirm button sends forcer with the
            // same three fields as enregistrer.
            c.Append("<div id=forcer hidden><p>" + H(L.T("ecr.forcer_texte")) + "</p>" +
                     "<div class=boutons><button id=oui class=plein>" + H(L.T("ecr.forcer_oui")) +
                     "</button><button id=non class=discret>" + H(L.T("ecr.annuler")) + "</button></div></div>");
            // The bottom row is added only when it has content: Cancel when the caller allows
            // going back, Delete only when editing an existing server. The script checks that
            // these buttons exist before wiring them.
            if (peutRevenir || serveur != null)
            {
                c.Append("<div class=boutons>" +
                         (peutRevenir ? "<button id=retour class=discret>" + H(L.T("ecr.annuler")) + "</button>" : "") +
                         (serveur != null ? "<button id=supprimer class=danger>" + H(L.T("srv.supprimer")) + "</button>" : "") +
                         "</div>");
            }
            c.Append("<ul><li>" + H(L.T("ecr.aide2")) + "</li></ul>");
            c.Append("</div><div class=version>" + H(L.T("ecr.version", version)) + "</div>");
            c.Append(@"<script>
const $ = (id) => document.getElementById(id), champ = $('adresse'), champ2 = $('adresse2'), nom = $('nom');
// 0.126 : préfixe http:// / https:// devant chaque adresse ; une adresse complète collée règle le préfixe toute seule
const proto = (c) => c.previousElementSibling;
function poserProto(c, p) { const b = proto(c); b.textContent = p; b.classList.toggle('s', p === 'https://'); }
function regler(c) {
  const m = c.value.trim().match(/^(https?):\/\/(.*)$/i);
  if (m) { poserProto(c, m[1].toLowerCase() + '://'); c.value = m[2]; }
  if (/\/$/.test(c.value)) c.value = c.value.replace(/\/+$/, '');
}
const valeur = (c) => c.value.trim() ? proto(c).textContent + c.value.trim() : '';
[champ, champ2].forEach(c => {
  regler(c);
  c.addEventListener('input', () => { if (c.value.includes('://')) regler(c); });
  proto(c).onclick = () => { poserProto(c, proto(c).textContent === 'http://' ? 'https://' : 'http://'); c.focus(); };
});
const q = $('q'), bulle = $('bulle');
function montrerBulle(o) { bulle.classList.toggle('ouverte', o); q.setAttribute('aria-expanded', o); }
let bulleFixe = false;
q.onclick = () => { bulleFixe = !bulleFixe; montrerBulle(bulleFixe); };
q.onmouseenter = () => montrerBulle(true);
q.onmouseleave = () => { if (!bulleFixe) montrerBulle(false); };
const tout = () => nom.value + '\n' + valeur(champ) + '\n' + valeur(champ2);
const envoyer = (action, donnee) => chrome.webview.postMessage(action + '\n' + (donnee || ''));
let attente = false;
function occupe(o) { attente = o; ['tester','enregistrer'].forEach(i => $(i).disabled = o); }
$('tester').onclick = () => { $('forcer').hidden = true; occupe(true); envoyer('tester', tout()); };
$('enregistrer').onclick = () => { $('forcer').hidden = true; occupe(true); envoyer('enregistrer', tout()); };
[nom, champ, champ2].forEach(c => c.addEventListener('keydown', (e) => { if (e.key === 'Enter' && !attente) $('enregistrer').click(); }));
$('oui').onclick = () => envoyer('forcer', tout());
$('non').onclick = () => { $('forcer').hidden = true; };
if ($('retour')) $('retour').onclick = () => envoyer('annuler');
if ($('supprimer')) $('supprimer').onclick = () => envoyer('supprimer_serveur');
// Réponse de la fenêtre : { etat: 'info'|'ok'|'ko', message, adresse, demander }
window.reponse = (r) => {
  if (r.adresse) { champ.value = r.adresse; regler(champ); }
  if (r.adresse2 !== undefined) { champ2.value = r.adresse2; regler(champ2); }
  if (r.nom && !nom.value.trim()) nom.value = r.nom;
  const m = $('msg'); m.className = r.etat; m.textContent = r.message;
  if (r.etat !== 'info') occupe(false);
  $('forcer').hidden = !r.demander;
};
(champ.value ? champ : nom).focus();
</script>");
            // Envoyer holds the script's only postMessage call, which Page rewrites, so every
            // action from this form carries the token. The host replies by calling window.reponse.
            // An info state keeps Tester and Enregistrer disabled as progress, while ok or ko
            // re-enables them. A returned adresse2, even an empty one, replaces the second field,
            // and a suggested name fills the name only if it is blank.
            return Page("AssAI", c.ToString());
        }

        /// <summary>Page principale : serveurs et comptes (l'entrée habituelle).</summary>
        public static string PageChoisir(IList<Serveur> serveurs, IList<Compte> comptes, string dernier, bool peutRevenir, string version, ISet<string> ouverts = null)
        {
            var c = new StringBuilder();
            c.Append("<div class=carte>");
            c.Append(Logo);
            // Punch line intentionally below the icon.
            c.Append("<p class=slogan>" + H(L.T("ecr.slogan")) + "</p>");
            c.Append("<h1>" + H(L.T("srv.choisir_titre")) + "</h1>");
            c.Append("<p class=intro>" + H(L.T("srv.choisir_intro")) + "</p>");
            // Each server becomes one section. Its accounts are those whose Serveur equals its Id,
            // so an account that matches no listed server appears nowhere.
            foreach (var s in serveurs)
            {
                // Folding applies only with two or more servers. With a single server, or with no
                // ouverts set, every section is open. Otherwise only servers whose Id is in
                // ouverts are open, so an empty set closes them all.
                var pliable = serveurs.Count > 1; // un seul serveur, rien à replier
                var ouvert = !pliable || ouverts == null || ouverts.Contains(s.Id); // présent dans la liste (ou pas de liste) = ouvert
                // data-srv holds the Id that the fold script reports back. The header gets button
                // semantics and aria-expanded only when it can fold, and the pencil inside it is a
                // separate button whose click never reaches the fold handler.
                c.Append("<section class='srv" + (pliable ? " pliable" : "") + (ouvert ? " ouvert" : "") + "' data-srv='" + H(s.Id) + "'>" +
                         "<div class=srv-tete" + (pliable ? " role=button tabindex=0 aria-expanded=" + (ouvert ? "true" : "false") : "") + ">" +
                         (pliable ? "<span class=fleche aria-hidden=true>▸</span>" : "") +
                         "<span class=srv-ico>" + IconeServeur + "</span>" +
                         "<span class=srv-nom>" + H(s.Nom) + "</span>" +
                         "<button class=icone data-a=modifier_serveur data-id='" + H(s.Id) + "' title='" + H(L.T("srv.modifier_titre")) + "' aria-label='" + H(L.T("srv.modifier_titre") + " : " + s.Nom) + "'>" + Crayon + "</button>" +
                         "</div>" +
                         "<div class=srv-adr>" + H(string.Join(" · ", s.Adresses)) + "</div>" +
                         "<div class=srv-corps><div class=srv-int>");
                foreach (var cpt in comptes.Where(k => k.Serveur == s.Id))
                {
                    // The account whose Id equals dernier gets the actuel class and a check mark,
                    // and the script focuses it on load.
                    var actuel = cpt.Id == dernier;
                    // The login appears under the name only when it is non-empty and differs from
                    // the name, so the same text is never shown twice.
                    c.Append("<div class=cpt>" +
                             "<button class='ouvrir" + (actuel ? " actuel" : "") + "' data-a=ouvrir data-id='" + H(cpt.Id) + "'>" +
                             "<span>" + H(cpt.Nom) + "</span>" +
                             (string.IsNullOrEmpty(cpt.Identifiant) || cpt.Identifiant == cpt.Nom ? "" : "<small>" + H(cpt.Identifiant) + "</small>") +
                             (actuel ? "<span class=coche aria-label='✓'>✓</span>" : "") + "</button>" +
                             "<button class=icone data-a=modifier_compte data-id='" + H(cpt.Id) + "' title='" + H(L.T("cpt.modifier_titre")) + "' aria-label='" + H(L.T("cpt.modifier_titre") + " : " + cpt.Nom) + "'>" + Crayon + "</button>" +
                             "<button class='icone danger' data-a=supprimer_compte data-id='" + H(cpt.Id) + "' title='" + H(L.T("cpt.supprimer")) + "' aria-label='" + H(L.T("cpt.supprimer") + " : " + cpt.Nom) + "'>" + Corbeille + "</button>" +
                             "</div>");
                }
                // Each server ends with its own add-account button, whose data-id is the server Id
                // rather than an account Id.
                c.Append("<button class=petit data-a=ajouter_compte data-id='" + H(s.Id) + "'>+ " + H(L.T("cpt.ajouter")) + "</button>" +
                         "</div></div></section>");
            }
            // Actions on this page use data-a and data-id instead of element ids. The script sends
            // data-a, a newline and data-id, or an empty string when there is none; for example,
            // "supprimer_compte\n" is followed by the account Id.
            c.Append("<div class='boutons centre'>" +
                     "<button class='plein moyen' data-a=ajouter_serveur>+ " + H(L.T("srv.ajouter")) + "</button>" +
                     (peutRevenir ? "<button class=discret data-a=annuler>" + H(L.T("ecr.annuler")) + "</button>" : "") + "</div>");
            c.Append("</div><div class=version>" + H(L.T("ecr.version", version)) + "</div>");
            // Every data-a button posts its own action and stops the click from bubbling, so a
            // pencil inside a foldable header does not also fold it. The header handler also
            // ignores clicks inside any button. Folding toggles the class locally and posts plier,
            // a newline, the server Id, a tab, then 1 for open or 0 for closed. Enter and Space
            // act only when the header itself has focus, and preventDefault stops Space from
            // scrolling the page.
            c.Append(@"<script>
document.querySelectorAll('[data-a]').forEach(b => b.onclick = (e) => { e.stopPropagation(); chrome.webview.postMessage(b.dataset.a + '\n' + (b.dataset.id || '')); });
// 0.128 : clic (ou Entrée / Espace) sur l'en-tête d'un serveur = ouvrir / fermer ses comptes ; le choix est gardé par l'appli
document.querySelectorAll('.srv.pliable .srv-tete').forEach(t => {
  const plier = () => {
    const s = t.closest('.srv'), o = !s.classList.contains('ouvert');
    s.classList.toggle('ouvert', o); t.setAttribute('aria-expanded', o);
    chrome.webview.postMessage('plier\n' + s.dataset.srv + '\t' + (o ? '1' : '0'));
  };
  t.onclick = (e) => { if (!e.target.closest('button')) plier(); };
  t.onkeydown = (e) => { if ((e.key === 'Enter' || e.key === ' ') && e.target === t) { e.preventDefault(); plier(); } };
});
const a = document.querySelector('.ouvrir.actuel') || document.querySelector('.ouvrir'); if (a) a.focus();
</script>");
            // Page rewrites both postMessage calls in this script, so item actions and fold
            // reports each carry the token.
            return Page("AssAI", c.ToString());
        }

        /// <summary>Affichée pendant le test ou la connexion (qui ont lieu en arrière-plan).</summary>
        public static string PageAttente(string texte)
        {
            // This page has only the logo and the encoded text after an hourglass. It has no
            // script and sends nothing back, yet Page still draws a new token for it, replacing
            // Cle.
            return Page("AssAI",
                "<div class=carte>" + Logo + "<p class=intro>⏳ " + H(texte) + "</p></div>");
        }

        /// <summary>Affichée à la place de la page quand l'adresse ne répond pas.</summary>
        public static string PageErreur(string adresse, string detail)
        {
            // The reason paragraph appears only when detail is non-empty. Both buttons send their
            // action followed by an empty data line. The doubled backslash in the C# string
            // becomes a \n escape in the JavaScript, so the message reads action, then newline.
            var c = "<div class=carte>" + Logo + "<h1>" + H(L.T("ecr.err_titre")) + "</h1>" +
                    "<p class=intro>" + H(L.T("ecr.err_texte")) + "</p>" +
                    "<p>" + H(L.T("ecr.err_adresse")) + " <span class=adr>" + H(adresse) + "</span></p>" +
                    (string.IsNullOrEmpty(detail) ? "" : "<p class=raison>" + H(L.T("ecr.err_raison", detail)) + "</p>") +
                    "<div class=boutons><button id=reessayer class=plein>" + H(L.T("ecr.reessayer")) + "</button>" +
                    "<button id=changer>" + H(L.T("ecr.changer")) + "</button></div></div>" +
                    "<script>\n" +
                    "const envoyer = (action) => chrome.webview.postMessage(action + '\\n');\n" +
                    "document.getElementById('reessayer').onclick = () => envoyer('reessayer');\n" +
                    "document.getElementById('changer').onclick = () => envoyer('changer');\n" +
                    "document.getElementById('reessayer').focus();\n</script>";
            // The tab title is the error tab text rather than the application name used by the
            // other pages.
            return Page(L.T("ecr.err_onglet"), c);
        }
    }
}
