/*
 * Starts the built program as a separate process, through mono outside Windows, with its own
 * settings profile. It checks three things: the first output line announces the AssAI page, the
 * saved page contains the server address field, and exactly one WebView2Loader.dll was extracted.
 * The process is then killed and its folder deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using AssAI;
using Xunit;

namespace AssAI.Tests
{
    public class DemarrageTests : Essai
    {
        // Le programme entier, comme on le lance : le loader sorti, puis le formulaire du serveur
        [Fact]
        public void Le_premier_lancement_montre_le_formulaire_du_serveur()
        {
            string exe = new Uri(typeof(Fenetre).Assembly.CodeBase).LocalPath;   // pas la copie de xunit
            var info = Environment.OSVersion.Platform == PlatformID.Win32NT ? new ProcessStartInfo(exe)
                : new ProcessStartInfo("mono", "\"" + exe + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = info.RedirectStandardInput = true;
            string profil = "tests-demarrage-" + Process.GetCurrentProcess().Id;
            // The process id keeps this profile apart from other runs. The folder is computed as a
            // sibling of this test's own local folder.
            info.EnvironmentVariables["ASSAI_PROFIL"] = profil;
            string local = Path.Combine(Path.GetDirectoryName(Reglages.DossierLocal), "AssAI-" + profil);
            using (Process p = Process.Start(info))
            {
                try
                {
                    Assert.Equal("[WebView2] page: AssAI", p.StandardOutput.ReadLine());
                    Assert.Contains("<input id=adresse", File.ReadAllText(Path.Combine(local, "WebView2", "page.html")));
                    Assert.Single(Directory.GetFiles(Path.Combine(local, "bin"), "WebView2Loader.dll", SearchOption.AllDirectories));
                }
                finally
                {
                    // The application runs until closed, so it is killed even when the assertions
                    // fail.
                    if (!p.HasExited) p.Kill();
                    Directory.Delete(local, true);
                }
            }
        }
    }
}
