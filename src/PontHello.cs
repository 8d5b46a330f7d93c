/*
 * This object is exposed to COM with a dual interface. It forwards calls to the Hello store and to
 * the window, and most of its methods first check fenetre.SurLeServeur().
 */
using System.Runtime.InteropServices;

namespace AssAI
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PontHello
    {
        readonly Fenetre fenetre;
        internal PontHello(Fenetre f) { fenetre = f; }

        public bool Disponible() { return fenetre.SurLeServeur(); }
        public bool Enregistre() { return fenetre.SurLeServeur() && Hello.Enregistre(Reglages.Adresse); }
        public string Nom()
        {
            // With nothing stored, the name depends on whether Hello is available. Otherwise it
            // depends on the mode recorded in the file.
            if (!Hello.Enregistre(Reglages.Adresse)) return Hello.Disponible ? "Windows Hello" : "le mot de passe retenu";
            return Hello.AvecHello(Reglages.Adresse) ? "Windows Hello" : "le mot de passe retenu";
        }
        public string Lieu()
        {
            return "ce PC";
        }
        public void Oublier() { if (fenetre.SurLeServeur()) Hello.Oublier(); }
        public void Enregistrer(string motDePasse) { fenetre.HelloEnregistrer(motDePasse); }
        public void Lire() { fenetre.HelloLire(); }
    }
}
