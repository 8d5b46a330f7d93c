using System.Collections.Generic;

namespace AssAI {
// Un serveur AssAI : son nom et ses adresses, essayées dans l'ordre à l'ouverture d'un compte.
class Serveur {
    public string Id;
    public string Nom;
    public List<string> Adresses = new List<string>();
}

// Un compte sur un serveur, avec son propre profil WebView2 (ses cookies, donc sa session).
class Compte {
    public string Id;
    public string Serveur;       // Id du serveur
    public string Nom;
    public string Identifiant;
    public string Profil;        // "" = profil par défaut de la WebView
    public bool   Retenir;       // garder le mot de passe (chiffré pour l'utilisateur Windows)
    public bool   AvecHello;     // demander Windows Hello avant de le remplir
}
}
