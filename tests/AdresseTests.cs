/*
 * Checks Adresse through tables of inputs. Normaliser must complete addresses to a fixed form or
 * refuse them with a localized message, and Locale must tell local-network hosts from others.
 */
using System;
using AssAI;
using Xunit;

namespace AssAI.Tests
{
    public class AdresseTests : Essai
    {
        [Theory]
        [InlineData("192.168.1.20", "http://192.168.1.20:8100/")]           // http et 8100 implicites
        [InlineData(" nas :9000/assai", "http://nas:9000/assai/")]          // espaces ôtés, port et chemin gardés
        [InlineData("HTTPS://Assai.Exemple.fr", "https://assai.exemple.fr/")] // https : pas de port ajouté
        [InlineData("http://[fd00::1]:81", "http://[fd00::1]:81/")]         // IPv6 entre crochets
        public void Normaliser_complete_l_adresse(string saisie, string attendu)
        {
            Assert.Equal(attendu, Adresse.Normaliser(saisie));
        }

        [Theory]
        [InlineData("  ", "adr.vide")]
        [InlineData("ftp://nas", "adr.schema")]
        [InlineData("http://assai.exemple.fr", "adr.https")]   // en clair hors du réseau local
        [InlineData("http://:80", "adr.incomplete")]
        public void Normaliser_refuse(string saisie, string cle)
        {
            // Compares against L.T of the key, which matches because each test starts in French.
            Assert.Equal(L.T(cle), Assert.Throws<ArgumentException>(() => Adresse.Normaliser(saisie)).Message);
        }

        [Theory]
        [InlineData("10.0.0.1", true)]
        [InlineData("172.16.0.1", true)]
        [InlineData("172.32.0.1", false)]
        [InlineData("100.64.1.1", true)]     // tailscale
        [InlineData("8.8.8.8", false)]
        [InlineData("fe80::1", true)]
        [InlineData("2001:db8::1", false)]
        [InlineData("nas", true)]
        [InlineData("box.home.arpa", true)]
        [InlineData("exemple.fr", false)]
        public void Locale_reconnait_le_reseau_local(string hote, bool locale)
        {
            // Covers private IPv4 ranges, link-local IPv6, bare host names and home.arpa as local.
            // A public address, a documentation IPv6 prefix and a public domain are not local.
            Assert.Equal(locale, Adresse.Locale(hote));
        }
    }
}
