/*
 * Builds the top bar of the window. A title label fills the left side, and two buttons are docked
 * on the right: one calls back the owner to show the account choice, the other opens a menu of the
 * languages in L.Codes. The colour properties read the static Clair flag each time they are
 * called, so after Clair changes the owner calls Colorer again. After a language is picked, the
 * menu item calls apresLangue, and the owner then calls Textes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AssAI
{
    // La barre du haut : le serveur et le compte ouverts, le retour au choix du compte, la langue.
    // Ses couleurs sont celles des pages internes (Ecrans), en sombre ou en clair comme la page.
    sealed class Barre : Panel
    {
        /// <summary>
        /// Read once from the settings when the type is first used, and any value other than "1"
        /// means dark. Fenetre sets it when a server page reports its theme.
        /// </summary>
        public static bool Clair = Reglages.Lire("clair") == "1";

        static Color Teinte(string sombre, string clair) { return ColorTranslator.FromHtml(Clair ? clair : sombre); }
        public static Color Carte { get { return Teinte("#1c1f24", "#ffffff"); } }
        public static Color Carte2 { get { return Teinte("#23272d", "#f1f4f3"); } }
        public static Color Texte { get { return Teinte("#e8e6e1", "#1b1f23"); } }
        public static Color Gris { get { return Teinte("#9aa0a6", "#59616a"); } }
        public static Color Rouge { get { return Teinte("#ff6b6b", "#c62828"); } }
        public static Color Vert { get { return Teinte("#4fbf8b", "#17875a"); } }
        public static Color TexteSurVert { get { return Teinte("#0d2318", "#ffffff"); } }

        public readonly Button Choix;
        public readonly Button Langue;
        public readonly ContextMenuStrip Langues = new ContextMenuStrip();
        readonly Label titre;

        public Barre(Action choisir, Action apresLangue)
        {
            Dock = DockStyle.Top;
            Height = Fenetre.P(40);
            titre = new Label { Text = "AssAI", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true, Font = Fenetre.Police(11), Padding = new Padding(Fenetre.P(10), 0, 0, 0) };
            Choix = Bouton();
            Choix.Click += delegate { choisir(); };
            Langue = Bouton();
            Langue.Click += delegate { Langues.Show(Langue, 0, Langue.Height); };
            for (int i = 0; i < L.Codes.Length; i++)
            {
                // Copied on each pass because a lambda capturing i would see the loop's final
                // value, which is past the end of the array.
                string code = L.Codes[i];
                Langues.Items.Add(L.Noms[i], null, delegate { L.Choisir(code); apresLangue(); });
            }
            // la dernière ajoutée se cale la première, tout à droite
            Controls.Add(titre);
            Controls.Add(Choix);
            Controls.Add(Langue);
            Textes();
            Colorer();
        }

        public string Titre { set { titre.Text = value; } }

        static Button Bouton()
        {
            return new Button { Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat, Font = Fenetre.Police(10), Margin = new Padding(0), Padding = new Padding(Fenetre.P(8), 0, Fenetre.P(8), 0) };
        }

        public void Textes()
        {
            Choix.Text = L.T("barre.comptes");
            // Noms and Codes are parallel arrays. The button shows the name at the current code's
            // index, and menu item i is ticked only when Codes[i] is the current code.
            Langue.Text = L.Noms[Array.IndexOf(L.Codes, L.Code)];
            for (int i = 0; i < L.Codes.Length; i++)
                ((ToolStripMenuItem)Langues.Items[i]).Checked = L.Codes[i] == L.Code;
        }

        public void Colorer()
        {
            BackColor = Carte;
            titre.ForeColor = Texte;
            foreach (Button b in new[] { Choix, Langue })
            {
                b.BackColor = Carte2;
                b.ForeColor = Texte;
                // The border takes the bar colour, so the flat buttons show no separate edge.
                b.FlatAppearance.BorderColor = Carte;
            }
        }
    }
}
