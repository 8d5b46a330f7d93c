/*
 * Builds a modal dialog with an explanation, one or two text fields, optional checkboxes, a red
 * message line, and OK and Cancel buttons. OK awaits the Valider callback. A null result closes
 * the dialog with DialogResult.OK, while a string is shown in red and the dialog stays open.
 * Callers set Valider and add any checkboxes before showing it, then read Champ1 and Champ2
 * afterwards.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AssAI
{
    sealed class Dialogue : Form
    {
        public readonly TextBox Champ1;
        /// <summary>
        /// This stays null when libelle2 is null.
        /// </summary>
        public readonly TextBox Champ2;
        public Func<Task<string>> Valider;   // message d'erreur, ou rien si réussite
        readonly Label msg;
        readonly Button ok;
        /// <summary>
        /// The table is kept so AjouterCase can insert rows after construction.
        /// </summary>
        readonly TableLayoutPanel table;

        public Dialogue(string titre, string texte, string libelle1, bool secret1,
            string libelle2, bool secret2)
        {
            Text = titre;
            AutoScaleMode = AutoScaleMode.None;   // le coefficient du fichier de réglages, pas celui de l'écran
            Font = Fenetre.Police(10);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Barre.Carte;
            ForeColor = Barre.Texte;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // With a single column, controls stack top to bottom in the order they are added.
            var t = new TableLayoutPanel { ColumnCount = 1, AutoSize = true,
                Padding = new Padding(Fenetre.P(16)), Dock = DockStyle.Fill };
            table = t;
            t.Controls.Add(new Label { Text = texte, AutoSize = true, MaximumSize = new Size(Fenetre.P(380), 0),
                ForeColor = Barre.Gris, Margin = new Padding(0, 0, 0, 10) });
            Champ1 = ChampTexte(t, libelle1, secret1);
            if (libelle2 != null) Champ2 = ChampTexte(t, libelle2, secret2);
            msg = new Label { AutoSize = true, MaximumSize = new Size(Fenetre.P(380), 0),
                ForeColor = Barre.Rouge, Margin = new Padding(0, 6, 0, 6) };
            t.Controls.Add(msg);
            // RightToLeft puts the first button added, OK, at the far right.
            var boutons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
                Dock = DockStyle.Fill, Margin = new Padding(0) };
            ok = Bouton(L.T("dlg.ok"), true);
            var annuler = Bouton(L.T("dlg.annuler"), false);
            // Cancel closes the dialog through its DialogResult and never runs Valider.
            annuler.DialogResult = DialogResult.Cancel;
            boutons.Controls.Add(ok);
            boutons.Controls.Add(annuler);
            t.Controls.Add(boutons);
            Controls.Add(t);
            // Enter triggers the OK click and therefore validation, and Escape cancels.
            AcceptButton = ok;
            CancelButton = annuler;
            // Le contrôle se fait dans le dialogue : lancer avec "serveur ?" ou "ident ?" ne disait
            // rien et refermait la fenêtre. Windows Hello bloque plusieurs secondes : sans ce blocage,
            // on pouvait enregistrer deux fois de suite, les yeux hors de l'écran.
            ok.Click += async delegate
            {
                ok.Enabled = false;
                msg.ForeColor = Barre.Gris;
                msg.Text = "⏳ …";
                string erreur;
                // A null Valider accepts at once, and an exception thrown by Valider is shown as
                // the error text.
                try { erreur = Valider == null ? null : await Valider(); }
                catch (Exception exc) { erreur = exc.Message; }
                // The dialog may have been closed, for example with Cancel, while Valider was
                // running. In that case its controls are left untouched.
                if (IsDisposed) return;
                ok.Enabled = true;
                if (erreur == null) { DialogResult = DialogResult.OK; Close(); }
                else { msg.ForeColor = Barre.Rouge; msg.Text = erreur; }
            };
        }

        /// <summary>
        /// Shows an error without running validation, for example before the dialog is displayed.
        /// </summary>
        public void MontrerErreur(string texte)
        {
            msg.ForeColor = Barre.Rouge;
            msg.Text = texte;
        }

        // Cases à cocher (réglages permanents comme l'emploi de Windows Hello), libellé replié sur plusieurs lignes
        public CheckBox AjouterCase(string texte, bool coche)
        {
            var c = new CheckBox { Text = texte, Checked = coche, AutoSize = true, ForeColor = Barre.Texte,
                Margin = new Padding(0, 4, 0, 2), MaximumSize = new Size(Fenetre.P(380), 0) };
            table.Controls.Add(c);
            // avant le message d'erreur
            table.Controls.SetChildIndex(c, table.Controls.GetChildIndex(msg));
            return c;
        }

        /// <summary>
        /// Adds the label and then the field, and returns the field to the caller.
        /// </summary>
        static TextBox ChampTexte(TableLayoutPanel t, string libelle, bool secret)
        {
            t.Controls.Add(new Label { Text = libelle, AutoSize = true, Margin = new Padding(0, 4, 0, 2) });
            var champ = new TextBox { Width = Fenetre.P(380), UseSystemPasswordChar = secret,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Barre.Carte2, ForeColor = Barre.Texte,
                Margin = new Padding(0, 0, 0, 6) };
            t.Controls.Add(champ);
            return champ;
        }

        static Button Bouton(string texte, bool principal)
        {
            return new Button { Text = texte, AutoSize = true, FlatStyle = FlatStyle.Flat,
                Padding = new Padding(10, 2, 10, 2), Margin = new Padding(8, 0, 0, 0),
                BackColor = principal ? Barre.Vert : Barre.Carte2,
                ForeColor = principal ? Barre.TexteSurVert : Barre.Texte,
                FlatAppearance = { BorderColor = Barre.Vert } };
        }
    }
}
