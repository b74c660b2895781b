/*
 * Applies zipped patches to an installed web application. Main reads config.xml for an install
 * path override, falls back to a registry value, and exits with code 1 if neither yields a path.
 * patchInstallation then empties the public ui and restyle folders, extracts every zip listed
 * under /Patchfiles/Patch into the install root, and runs the laminas batch script twice, first to
 * update the database and then to clear the cache. Each helper catches its own exceptions, logs
 * the message, waits for Enter and returns, so later steps still run.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace installPatches
{
    class Program
    {
        static string Logfile = "installpatch.log.txt";

        /// <summary>
        /// Opens the log in append mode for each message, so the file is created on first use and
        /// closed after every line; the same text is echoed to the console.
        /// </summary>
        static void WriteToLog(String WhatToWrite) {
            using (StreamWriter w = File.AppendText(Logfile))
            {
                Log(WhatToWrite, w);
                Console.WriteLine(WhatToWrite);
            }
        }

        public static void Log(string logMessage, TextWriter w)
        {
            // The date and time formats follow the current culture.
            w.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "  " + logMessage );
        }

        static void laminasCall(string instPath, string call)
        {
            // The script path is built by appending to instPath, so instPath must be the install
            // root.
            string laminasCli = instPath + "\\vendor\\bin\\laminas.bat";

            try
            {
                using (System.Diagnostics.Process ps = new System.Diagnostics.Process())
                {
                    ps.StartInfo.FileName = laminasCli;
                    ps.StartInfo.Arguments = call;
                    // Shell execution must be off for standard output to be redirected.
                    ps.StartInfo.UseShellExecute = false;
                    ps.StartInfo.RedirectStandardOutput = true;
                    ps.Start();

                    // ReadToEnd blocks until the script closes its output, so the whole output is
                    // logged as one entry.
                    WriteToLog(ps.StandardOutput.ReadToEnd());
                }
            }
            catch (Exception e) {
                WriteToLog(e.Message);

                WriteToLog("");
                WriteToLog("press any key to close this window...");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// With isRootDir true the folder itself is kept and only its contents are removed; a
        /// missing folder is a no-op.
        /// </summary>
        static void RecursiveDelete(DirectoryInfo baseDir, bool isRootDir)
        {

            try
            {
                if (!baseDir.Exists)
                    return;

                foreach (var dir in baseDir.EnumerateDirectories())
                {
                    RecursiveDelete(dir, false);
                }
                foreach (System.IO.FileInfo file in baseDir.GetFiles())
                {
                    // Clearing the read-only flag lets Delete remove such files instead of
                    // throwing.
                    file.IsReadOnly = false;
                    file.Delete();
                }
                // Subfolders reach this point with isRootDir false, after they have been emptied.
                if (!isRootDir)
                    baseDir.Delete();
            }

            catch (Exception e)
            {
                WriteToLog(e.Message);

                WriteToLog("");
                WriteToLog("press any key to close this window...");
                Console.ReadLine();
            }
        }

        static void unzipPatches(string evaFolder) {
            try 
            { 
                XmlDocument doc = new XmlDocument();
                doc.Load("config.xml");

                // An absolute XPath, so only Patch elements directly under a Patchfiles root are
                // processed.
                XmlNodeList nodes = doc.DocumentElement.SelectNodes("/Patchfiles/Patch");

                WriteToLog("Processing patch files...");
                WriteToLog(" ");
                foreach (XmlNode node in nodes)
                {
                    WriteToLog("Id       : " + node.SelectSingleNode("Id").InnerText);
                    WriteToLog("Filename : " + node.SelectSingleNode("File").InnerText);
                    WriteToLog(" ");

                    String filename = node.SelectSingleNode("File").InnerText;
                    WriteToLog("trying to extract to folder: " + evaFolder);
                    WriteToLog(" ");
                    //        unzip patch files

                    FastZip fastZip = new FastZip();

                    // A null filter extracts all entries; a relative file name resolves against
                    // the working directory.
                    fastZip.ExtractZip(filename, evaFolder, null);

                    WriteToLog("done!");
                    WriteToLog(" ");
                }
            }
            catch(Exception e)
            {
                // The try wraps the whole loop, so one failing patch skips all remaining patches.
                WriteToLog(e.Message);

                WriteToLog("");
                WriteToLog("press any key to close this window...");
                Console.ReadLine();
            }
        }

        static void patchInstallation(string evaInstallPath) {
        //         remove UI folder from public
        {
                DirectoryInfo UiPubDirectory = new DirectoryInfo(evaInstallPath + "\\public\\ui");
                DirectoryInfo RestylePubDirectory = new DirectoryInfo(evaInstallPath + "\\public\\style\\restyle\\");

                // Both folders are emptied before extraction, so files removed from a patch do not
                // linger.
                RecursiveDelete(UiPubDirectory, true);
                RecursiveDelete(RestylePubDirectory, true);
            }

            // extract patches files;
            unzipPatches(evaInstallPath);
            //            database update
            laminasCall(evaInstallPath, "update-database");
            //            cache clear

            laminasCall(evaInstallPath, "cache-clear -t -f");
        }

        static void Main(string[] args)
        {   
            String evaInstallPath = "";

            WriteToLog("checking config.xml for path override");

            XmlDocument configDoc = new XmlDocument();
            configDoc.Load("config.xml");

            XmlNode xmlnodeEvaPath = configDoc.SelectSingleNode("/Patchfiles/evapath");

            // A missing or empty evapath node falls through to the registry lookup.
            if (xmlnodeEvaPath != null && !string.IsNullOrEmpty(xmlnodeEvaPath.InnerText))
            {
                WriteToLog("found node, value: " + xmlnodeEvaPath.InnerText);
                evaInstallPath = xmlnodeEvaPath.InnerText;
                patchInstallation(evaInstallPath);
            }
            else
            {
                WriteToLog("evapath node in config.xml is empty, reading registry key..");
//             get the evasys base folder from registry
                evaInstallPath=(String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\GarroLin GmbH\\EvaSys\\{5AAB1E81-D0D3-48B8-898B-F5F6DCAE6E0B}", "Install Folder", null);
                // Registry.GetValue returns null when the key or value is absent.
                if (string.IsNullOrEmpty(evaInstallPath))
                {
                    WriteToLog("Unable to detect evasys install folder. Exiting");
                    Environment.Exit(1);
                }
                patchInstallation(evaInstallPath);
            }
        }
    }
}
