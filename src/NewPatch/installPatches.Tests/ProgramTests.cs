/*
 * End-to-end tests that start the built executable under Mono, as a user would, against a
 * throwaway copy of the stub install tree, then check files, exit code and the log it writes.
 * Install copies the tree and seeds files, Work builds a working folder with config.xml and patch
 * zips, and Run starts the program there with a chosen registry folder and reads back
 * installpatch.log.txt. Each test uses fresh GUID-named temp folders, so runs share no files.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace installPatches.Tests
{
    // Runs the built installPatches.exe under Mono as a user does, on a copy of stubs/evasys.
    public class ProgramTests
    {
        static string Temp()
        {
            // A new GUID per call keeps every install, work, content and registry folder distinct.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A copy of stubs/evasys with files in the folders the program empties.
        static string Install()
        {
            string stub = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder, one parent at a time, until it reaches a
            // folder that holds "stubs".
            while (!Directory.Exists(Path.Combine(stub, "stubs")))
                stub = Path.GetDirectoryName(stub.TrimEnd('/'));
            string install = Path.Combine(Temp(), "evasys");
            // cp -r into a path that does not yet exist makes install the copy itself rather than
            // a nested folder; waiting ensures the tree exists before seeding.
            Process.Start("cp", "-r \"" + Path.Combine(stub, "stubs", "evasys") + "\" \"" + install + "\"").WaitForExit();
            // The ui and style/restyle files, including the nested old/ folder, are the ones the
            // first test expects gone; keep/k.txt must survive.
            foreach (string file in new[] { "public/ui/app.js", "public/ui/old/x.js", "public/style/restyle/a.css", "public/keep/k.txt" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(install, file)));
                File.WriteAllText(Path.Combine(install, file), file);
            }
            return install;
        }

        // A working folder with config.xml and a zip for each patch that holds the given file.
        static string Work(string evapath, params string[] patchFiles)
        {
            string work = Temp();
            string patches = "";
            for (int i = 0; i < patchFiles.Length; i++)
            {
                string zip = "patch" + i + ".zip";
                // Every index gets a config entry even when its file is null, so Work("", "a",
                // null) lists patch0.zip and patch1.zip but writes only patch0.zip.
                patches += "<Patch><Id>" + i + "</Id><File>" + zip + "</File></Patch>";
                if (patchFiles[i] == null)
                    continue;
                string content = Temp();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(content, patchFiles[i])));
                File.WriteAllText(Path.Combine(content, patchFiles[i]), "patched");
                // Zipping the whole content folder recursively with no filter stores the entry
                // under its relative path, e.g. public/js/one.js.
                new FastZip().CreateZip(Path.Combine(work, zip), content, true, null);
            }
            File.WriteAllText(Path.Combine(work, "config.xml"), "<Patchfiles><evapath>" + evapath + "</evapath>" + patches + "</Patchfiles>");
            return work;
        }

        static int Run(string work, string registry, out string log)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installPatches.exe") + "\"");
            start.WorkingDirectory = work;
            start.UseShellExecute = false;
            // Stdin is closed straight away, so a wait for a key press ends instead of hanging;
            // stdout is drained before WaitForExit so a full pipe cannot block the child.
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Points Mono's emulated registry at the given folder, so each test sees only the keys
            // it writes.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process ps = Process.Start(start))
            {
                ps.StandardInput.Close();
                ps.StandardOutput.ReadToEnd();
                ps.WaitForExit();
                log = File.ReadAllText(Path.Combine(work, "installpatch.log.txt"));
                return ps.ExitCode;
            }
        }

        [Fact]
        public void EvapathJobEmptiesFoldersExtractsPatchesAndRunsLaminas()
        {
            string install = Install();
            string work = Work(install, "public/js/one.js", "lib/two.php");
            string log;

            Assert.Equal(0, Run(work, Temp(), out log));

            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(install, "public/ui")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(install, "public/style/restyle")));
            Assert.True(File.Exists(Path.Combine(install, "public/keep/k.txt")));
            Assert.Equal("patched", File.ReadAllText(Path.Combine(install, "public/js/one.js")));
            Assert.Equal("patched", File.ReadAllText(Path.Combine(install, "lib/two.php")));
            // Ids are zero-based from Work, so 1 is the second patch.
            Assert.Contains("Id       : 1", log);
            Assert.Contains("Filename : patch1.zip", log);
            // Passes only if update-database appears and comes no later than cache-clear.
            Assert.InRange(log.IndexOf("laminas update-database"), 0, log.IndexOf("laminas cache-clear -t -f"));
            Assert.DoesNotContain("press any key", log);
        }

        [Fact]
        public void RegistryJobPatchesInstallFolderAndGoesOnAfterMissingZip()
        {
            string registry = Temp();
            // Set in this process too, so the key written below lands in the same folder the child
            // reads.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            string install = Install();
            // Mono writes a registry value to disk later unless the key is flushed.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Wow6432Node\\GarroLin GmbH\\EvaSys\\{5AAB1E81-D0D3-48B8-898B-F5F6DCAE6E0B}"))
            {
                key.SetValue("Install Folder", install);
                key.Flush();
            }
            // Empty evapath forces the registry lookup; the null entry leaves patch1.zip missing,
            // yet exit code 0 is still expected.
            string work = Work("", "public/js/one.js", null);
            string log;

            Assert.Equal(0, Run(work, registry, out log));

            Assert.True(File.Exists(Path.Combine(install, "public/js/one.js")));
            Assert.Contains("patch1.zip", log);
            Assert.Contains("press any key to close this window...", log);
            Assert.Contains("laminas cache-clear -t -f", log);
        }

        [Fact]
        public void NoInstallFolderExitsWithOne()
        {
            string log;

            // No patches, an empty evapath and an empty registry folder leave nowhere to find the
            // install folder.
            Assert.Equal(1, Run(Work(""), Temp(), out log));

            Assert.Contains("Unable to detect evasys install folder. Exiting", log);
        }
    }
}
