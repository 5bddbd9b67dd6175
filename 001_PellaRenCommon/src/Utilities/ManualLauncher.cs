/*
 * Locates and opens the installed user manual in the common documents folder. It tries an HTML
 * copy, then a CHM, then a PDF, and stops at the first one that launches. A message box reports
 * failure and tells apart manuals that exist but would not open from manuals that are missing.
 */
using DevExpress.Xpf.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace PellaRen.Common.Utilities
{
    public static class ManualLauncher
    {
        /// <summary>
        /// ANSI ShellExecute from Shell32. A return value above 32 means the launch succeeded.
        /// </summary>
        [DllImport("Shell32.dll")]
        public static extern int ShellExecuteA(IntPtr hwnd, string lpOperation,
           string lpFile, string lpParameters, string lpDirecotry, int nShowCmd);

        /// <summary>
        /// True if any one of the three manual formats exists. StartManual rebuilds the same three
        /// paths.
        /// </summary>
        public static bool IsHelpEnabled()
        {
            var htmlPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\CalvoMex\\PellaRen\\Manuals\\HTML\\index.html";
            var chmPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\CalvoMex\\PellaRen\\Manuals\\CHM\\EZSlamX_Manual.chm";
            var pdfPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\CalvoMex\\PellaRen\\Manuals\\PDF\\EZSlamX_Manual.pdf";

            if (File.Exists(htmlPath) || File.Exists(chmPath) || File.Exists(pdfPath)) return true;

            return false;
        }

        public static void StartManual()
        {
            var htmlPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\CalvoMex\\PellaRen\\Manuals\\HTML\\index.html";
            var chmPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\CalvoMex\\PellaRen\\Manuals\\CHM\\EZSlamX_Manual.chm";
            var pdfPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\CalvoMex\\PellaRen\\Manuals\\PDF\\EZSlamX_Manual.pdf";

            bool manualOpened = false;

            if (File.Exists(htmlPath))
            {
                try
                {
                    try
                    {
                        // First asks the shell to open the HTML page in the Microsoft Edge app,
                        // passing the page path as its parameter. A result of 32 or less counts as
                        // failure.
                        manualOpened = ShellExecuteA(IntPtr.Zero, "open", "shell:Appsfolder\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe!MicrosoftEdge", htmlPath, null, 10) > 32;
                    }
                    catch (Exception)
                    {
                        manualOpened = false;
                    }

                    if (!manualOpened)
                    {
                        // If Edge could not be launched, the page is handed to Process.Start. An
                        // exception there falls through to the CHM attempt.
                        Process.Start(htmlPath);
                        manualOpened = true;
                    }
                }
                catch (Exception)
                {
                    manualOpened = false;
                }
            }

            // Each later format is tried only if nothing has opened yet.
            if (!manualOpened && File.Exists(chmPath))
            {
                try
                {
                    Process.Start(chmPath);
                    manualOpened = true;
                }
                catch (Exception)
                {
                    manualOpened = false;
                }
            }

            if (!manualOpened && File.Exists(pdfPath))
            {
                try
                {
                    Process.Start(pdfPath);
                    manualOpened = true;
                }
                catch
                {
                    manualOpened = false;
                }
            }

            // Existence is checked again so the warning can tell manuals that are present but
            // would not open from manuals that are missing.
            if (IsHelpEnabled() && !manualOpened)
            {
                DXMessageBox.Show("Help files are present but were unable to start. \n\n Manually open them at " + Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\\\CalvoMex\\\\PellaRen\\\\Manuals\\", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!manualOpened)
            {
                DXMessageBox.Show("Manuals are not found. \n\n Please re-install EZSlamX or contact support@vendor.example for assistance", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
