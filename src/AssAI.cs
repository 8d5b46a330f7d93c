/*
 * Starts the app, loads the assemblies it depends on from embedded resources, copies the native
 * WebView2 loader for the process architecture into a per-version folder, and then runs the main
 * window, or shows an error and stops if that copy fails. Hello stores one password in a roaming
 * file named after the current Cle, encrypted with Windows data protection for the current user,
 * and records whether reading it back is gated by a Windows Hello check. Cle must be set before
 * Garder, Lire or Enregistre are called, and Preparer fills Disponible and Etat.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Windows.Security.Credentials.UI;
using Windows.Foundation;

namespace AssAI
{
    static class Program
    {
        /// <summary>
        /// WinForms and the COM calls made from the window need a single-threaded apartment on the
        /// UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Les DLL sont dans le .exe (une seule glissée dans l'appli) : sinon Windows les cherche tout à côté
            AppDomain.CurrentDomain.AssemblyResolve += ChargerDllInterne;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Because Lancer is a separate method, the types it uses are resolved when it is first
            // compiled, which happens after the resolve handler above is installed.
            Lancer();
        }

        static void Lancer()
        {
            // If the loader cannot be copied, the user gets a message box and no window is
            // created.
            try { Fenetre.DossierLoader = SortirLoader(); }
            catch (Exception exc)
            {
                MessageBox.Show(L.T("wv.prepare", exc.Message), "AssAI",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Application.Run(new Fenetre());
        }

        static Assembly ChargerDllInterne(object sender, ResolveEventArgs args)
        {
            // Only the simple name is kept, so "Microsoft.Web.WebView2.Core, Version=…,
            // Culture=neutral" looks up the resource "dll.Microsoft.Web.WebView2.Core.dll".
            string nom = new AssemblyName(args.Name).Name;
            using (Stream flux = Assembly.GetExecutingAssembly().GetManifestResourceStream("dll." + nom + ".dll"))
            {
                // Returning null lets the runtime carry on with its usual lookup and failure.
                if (flux == null) return null;
                byte[] octets = new byte[flux.Length];
                flux.Read(octets, 0, octets.Length);
                return Assembly.Load(octets);
            }
        }

        // La WebView a besoin d'un dossier où son "loader" natif s'étale
        static string SortirLoader()
        {
            // Arm64 maps to "arm64" and X86 to "x86", and every other architecture falls back to
            // "x64".
            string processeur = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64"
                : RuntimeInformation.ProcessArchitecture == Architecture.X86 ? "x86" : "x64";
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string dossier = Path.Combine(Reglages.DossierLocal, "bin", version + "-" + processeur);
            string fichier = Path.Combine(dossier, "WebView2Loader.dll");

            using (Stream flux = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("loader." + processeur + ".WebView2Loader.dll"))
            {
                // Lancer catches this exception and shows it.
                if (flux == null) throw new InvalidOperationException(L.T("wv.loader"));
                // An existing file is reused when its length matches the resource. Only the length
                // is compared.
                if (File.Exists(fichier) && new FileInfo(fichier).Length == flux.Length) return dossier;
                Directory.CreateDirectory(dossier);
                // The copy is written to a .tmp file first, so a partial copy never sits under the
                // final name.
                string temporaire = fichier + ".tmp";
                using (FileStream sortie = File.Create(temporaire)) flux.CopyTo(sortie);
                // File.Move throws if the target exists, so the old file is deleted first.
                if (File.Exists(fichier)) File.Delete(fichier);
                File.Move(temporaire, fichier);
            }
            return dossier;
        }
    }

    static class Hello
    {
        /// <summary>
        /// Each key has its own file, "admin-&lt;cle&gt;.dat", in the roaming folder.
        /// </summary>
        static string FichierDe(string cle)
        {
            return Path.Combine(Reglages.DossierRoaming, "admin-" + cle + ".dat");
        }
        /// <summary>
        /// This depends on the current Cle, so changing Cle points every method at a different
        /// file.
        /// </summary>
        static string Fichier { get { return FichierDe(Cle); } }

        /// <summary>
        /// Moves the older single admin.dat to the per-key file, but only when its first line
        /// equals ancienneAdresse. The first line is then replaced by cle. The old file is deleted
        /// once it has been read, whether or not it matched, and all errors are ignored.
        /// </summary>
        public static void Reprendre(string ancienneAdresse, string cle)
        {
            try
            {
                string ancien = Path.Combine(Reglages.DossierRoaming, "admin.dat");
                if (!File.Exists(ancien)) return;
                string[] lignes = File.ReadAllLines(ancien);
                if (lignes.Length >= 2 && lignes[0] == ancienneAdresse)
                {
                    lignes[0] = cle;
                    File.WriteAllLines(FichierDe(cle), lignes);
                }
                File.Delete(ancien);
            }
            catch { }
        }

        /// <summary>
        /// This is extra entropy for ProtectedData. The same bytes are needed to decrypt, so
        /// changing them makes every stored password unreadable.
        /// </summary>
        static readonly byte[] Sel = Encoding.UTF8.GetBytes("AssAI-admin-Windows-Hello");
        /// <summary>
        /// An empty Cle makes Enregistre return false.
        /// </summary>
        public static string Cle = "";

        public static bool Disponible { get; private set; }
        public static string Etat { get; private set; } = "?";
        /// <summary>
        /// Etat holds the availability enum name, or the exception type and message when the check
        /// throws.
        /// </summary>
        public static async Task Preparer()
        {
            try
            {
                UserConsentVerifierAvailability d = await Attendre<UserConsentVerifierAvailability>(
                    UserConsentVerifier.CheckAvailabilityAsync());
                Disponible = d == UserConsentVerifierAvailability.Available;
                Etat = d.ToString();
            }
            catch (Exception exc) { Disponible = false; Etat = exc.GetType().Name + " : " + exc.Message; }
        }

        public static bool Enregistre(string serveur)
        {
            try
            {
                if (Cle == "" || !File.Exists(Fichier)) return false;
                string[] l = File.ReadAllLines(Fichier);
                // A file counts as registered only if it has at least two lines and its first line
                // matches the current Cle.
                return l.Length >= 2 && l[0] == Cle;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null when the user is verified and a localized message otherwise. Any exception
        /// becomes "Windows Hello : " plus its message.
        /// </summary>
        public static async Task<string> Verifier(IntPtr fenetre, string message)
        {
            try
            {
                // The interop factory lets the prompt be tied to a desktop window handle instead
                // of calling RequestVerificationAsync.
                IUserConsentVerifierInterop interop = (IUserConsentVerifierInterop)
                    WindowsRuntimeMarshal.GetActivationFactory(typeof(UserConsentVerifier));
                // The IID tells the factory which async interface to return.
                Guid iid = typeof(IAsyncOperation<UserConsentVerificationResult>).GUID;
                UserConsentVerificationResult etat = await Attendre(
                    interop.RequestVerificationForWindowAsync(fenetre, message, ref iid));
                switch (etat)
                {
                    case UserConsentVerificationResult.Verified: return null;
                    case UserConsentVerificationResult.Canceled: return L.T("pont.annule");
                    case UserConsentVerificationResult.DeviceNotPresent:
                    case UserConsentVerificationResult.NotConfiguredForUser: return L.T("hello.pas_regle");
                    case UserConsentVerificationResult.DisabledByPolicy: return L.T("hello.coupe");
                    case UserConsentVerificationResult.RetriesExhausted: return L.T("hello.trop");
                    // This covers the remaining results, such as DeviceBusy.
                    default: return L.T("hello.occupe");
                }
            }
            catch (Exception exc) { return "Windows Hello : " + exc.Message; }
        }

        [ComImport, Guid("39E050C3-4E74-441A-8DC0-B81104DF949C"),
         InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
        private interface IUserConsentVerifierInterop
        {
            IAsyncOperation<UserConsentVerificationResult> RequestVerificationForWindowAsync(
                IntPtr appWindow, [MarshalAs(UnmanagedType.HString)] string message, [In] ref Guid riid);
        }

        /// <summary>
        /// Wraps a WinRT IAsyncOperation in a Task. Completed sets the result, Canceled cancels the
        /// Task, and any other status faults it with ErrorCode or a generic exception. The Try*
        /// calls make a second completion harmless.
        /// </summary>
        private static Task<T> Attendre<T>(IAsyncOperation<T> op)
        {
            var tcs = new TaskCompletionSource<T>();
            op.Completed = delegate (IAsyncOperation<T> o, AsyncStatus etat)
            {
                try
                {
                    if (etat == AsyncStatus.Completed) tcs.TrySetResult(o.GetResults());
                    else if (etat == AsyncStatus.Canceled) tcs.TrySetCanceled();
                    else tcs.TrySetException(o.ErrorCode ?? new Exception("échec"));
                }
                catch (Exception exc) { tcs.TrySetException(exc); }
            };
            return tcs.Task;
        }

        public static void Garder(string serveur, string motDePasse, bool avecHello)
        {
            // With CurrentUser scope, only the same Windows user on this machine can decrypt the
            // result.
            byte[] chiffre = ProtectedData.Protect(Encoding.UTF8.GetBytes(motDePasse), Sel,
                DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(Fichier));
            // On note la manière dont on a verrouillé : si Windows Hello est retiré, on retombe sur
            // le simple au lieu d'une appli qui propose un mécanisme disparu
            File.WriteAllLines(Fichier, new[] { Cle, Convert.ToBase64String(chiffre),
                avecHello ? "hello" : "simple" });
        }

        public static bool AvecHello(string serveur)
        {
            try { string[] l = File.ReadAllLines(Fichier); return l.Length < 3 || l[2] != "simple"; }
            catch { return true; }
        }

        public static string Lire(string serveur)
        {
            // This throws if the file is missing, and Unprotect throws if another user or
            // corrupted data is involved.
            string[] lignes = File.ReadAllLines(Fichier);
            if (lignes.Length < 2 || lignes[0] != Cle) throw new InvalidOperationException(L.T("hello.aucun"));
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(lignes[1]), Sel,
                DataProtectionScope.CurrentUser));
        }

        public static void Oublier()
        {
            Oublier(Cle);
        }
        /// <summary>
        /// Deletes the file for the given key and ignores any error.
        /// </summary>
        public static void Oublier(string cle)
        {
            try
            {
                if (File.Exists(FichierDe(cle))) File.Delete(FichierDe(cle));
            }
            catch { }
        }
    }
}
