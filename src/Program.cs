/*
 * Updates the application in place from a zip archive whose URL is the first command-line
 * argument. It waits until no XService process remains, downloads and extracts the archive under
 * the temp folder, copies the result over the executable's directory, then starts XService.exe.
 * Any failure is printed and sets exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

namespace XServiceUpdater
{
    internal class Program
    {
        static async Task Main(string[] args)
        {
            Console.Title = "XService Güncelleyici";

            // With no URL argument it returns before touching any files or processes.
            if (args.Length == 0)
            {
                Console.WriteLine("❌ İndirme adresi belirtilmedi.");
                return;
            }

            string zipUrl = args[0];
            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            string tempZip = Path.Combine(Path.GetTempPath(), "XServiceUpdate.zip");
            string tempExtractDir = Path.Combine(Path.GetTempPath(), "XServiceUpdateExtract");

            Console.WriteLine("🔍 XService.exe kapatılıyor...");
            // Waiting first keeps the copy from overwriting files the running service may hold
            // open.
            await WaitForProcessToExit("XService");

            try
            {
                Console.WriteLine("⬇️ Güncelleme paketi indiriliyor...");
                using (var client = new HttpClient())
                {
                    var data = await client.GetByteArrayAsync(zipUrl);
                    File.WriteAllBytes(tempZip, data);
                }

                Console.WriteLine("📦 Arşiv çıkarılıyor...");
                // ExtractToDirectory throws if an extracted file already exists, so any leftover
                // directory from an earlier run is removed first.
                if (Directory.Exists(tempExtractDir))
                    Directory.Delete(tempExtractDir, true);

                ZipFile.ExtractToDirectory(tempZip, tempExtractDir);

                Console.WriteLine("🔁 Dosyalar güncelleniyor...");
                // Same-named files are overwritten; files absent from the archive stay as they
                // are.
                CopyAll(new DirectoryInfo(tempExtractDir), new DirectoryInfo(currentDir));

                Console.WriteLine("🚀 XService başlatılıyor...");
                Process.Start(Path.Combine(currentDir, "XService.exe"));

                Console.WriteLine("✅ Güncelleme tamamlandı.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Güncelleme hatası: " + ex.Message);
                Environment.ExitCode = 1;
            }

            // The final message stays on screen for two seconds before the process exits.
            await Task.Delay(2000);
        }

        static async Task WaitForProcessToExit(string processName)
        {
            while (true)
            {
                // Polls once per second with no timeout, so this waits indefinitely while a
                // matching process runs.
                var processes = Process.GetProcessesByName(processName);
                if (processes.Length == 0)
                    break;

                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Recursively copies source into target, creating subdirectories before descending into
        /// them; target itself must already exist.
        /// </summary>
        static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (var file in source.GetFiles())
            {
                string destPath = Path.Combine(target.FullName, file.Name);
                file.CopyTo(destPath, true);
            }

            foreach (var dir in source.GetDirectories())
            {
                string destSubDir = Path.Combine(target.FullName, dir.Name);
                Directory.CreateDirectory(destSubDir);
                CopyAll(dir, new DirectoryInfo(destSubDir));
            }
        }
    }
}
