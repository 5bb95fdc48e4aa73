/*
 * Packages a plugin project into a zip. Main stages the config, the optional license, Resources
 * and the bin output from the folder in args[0] into a fresh temp folder, then zips that folder
 * into bin/<project>.zip. In Debug mode it also copies the staged files to a shared documents
 * folder. CopyFolder does the recursive copies, skipping named files and build artifacts, and
 * MakeFileNotReadOnly clears the read-only flag on each copy so later overwrites and deletes
 * succeed. The temp folder is deleted in finally even when a step throws.
 */
using Fenlelin;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace PluginPackageTool
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Begin");

            // The first argument is the folder holding PluginConfig.json, Resources and bin;
            // without it, indexing throws before anything is created.
            string path = args[0];

            bool isDebug = false;
            // Debug mode turns on only with exactly two arguments whose second is exactly "Debug",
            // compared case-sensitively.
            if (args.Length == 2)
            {
                if (args[1] == "Debug")
                {
                    isDebug = true;
                }
            }

            // A GUID name gives each run its own empty staging folder.
            string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempFolder);

            try
            {
                // 拷贝 config
                File.Copy(Path.Combine(path, "PluginConfig.json"), Path.Combine(tempFolder, "PluginConfig.json"));

                if (File.Exists(Path.Combine(path, "LICENSE.txt")))
                {
                    File.Copy(Path.Combine(path, "LICENSE.txt"), Path.Combine(tempFolder, "LICENSE.txt"));
                    MakeFileNotReadOnly(Path.Combine(tempFolder, "LICENSE.txt"));
                }

                MakeFileNotReadOnly(Path.Combine(tempFolder, "PluginConfig.json"));

                // 拷贝 Resources
                CopyFolder(Path.Combine(path, "Resources"), Path.Combine(tempFolder, "Resources"));

                // 拷贝 bin（排除不需要的 dll）
                CopyFolder(Path.Combine(path, "bin"), tempFolder,
                    new HashSet<string>() { "GrapeCity.Fenlelin.Plugin.dll", "Fenlelin.Commands.dll", "GrapeCity.Fenlelin.CellTypes.dll" });


                // 打包成压缩包
                string projectName = Path.GetFileName(Path.GetDirectoryName(path));

                // The project name is the last folder name of GetDirectoryName(path). For example,
                // path C:\Proj\MyPlugin\ gives C:\Proj\MyPlugin and so MyPlugin. An existing zip
                // is cleared of read-only and deleted first, because CreateFromDirectory throws
                // when the target exists.
                string zipFile = Path.Combine(path, "bin", string.Format("{0}.zip", projectName));
                if (File.Exists(zipFile))
                {
                    MakeFileNotReadOnly(zipFile);

                    File.Delete(zipFile);
                }

                // The bin contents were copied straight into tempFolder, so they sit at the
                // archive root beside PluginConfig.json and Resources.
                ZipFile.CreateFromDirectory(
                    tempFolder,
                    zipFile
                );

                if (isDebug)
                {
                    // The two template projects are never copied out in Debug mode.
                    if (projectName != "CustomCommandProjectTemplate" && projectName != "CustomCellTypeProjectTemplate")
                    {
                        string dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                        // The target is <CommonDocuments>\FenlelinPluginv6\<projectName>, and
                        // CopyFolder overwrites matching files there.
                        dir = Path.Combine(dir, string.Format("FenlelinPlugin{0}", FenlelinVersion.MainVersionString), projectName);

                        CopyFolder(tempFolder, dir);
                    }
                }

            }
            finally
            {
                Directory.Delete(tempFolder, true);
            }
        }

        /// <summary>
        /// Clears only the ReadOnly bit and keeps the other attributes; a missing file is ignored.
        /// </summary>
        public static void MakeFileNotReadOnly(string fileName)
        {
            if (File.Exists(fileName))
            {
                if ((File.GetAttributes(fileName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(fileName, File.GetAttributes(fileName) & ~FileAttributes.ReadOnly);
                }
            }
        }

        public static void CopyFolder(string sourcePath, string destinationPath, HashSet<string> skipfiles = null)
        {
            if (!Directory.Exists(destinationPath))
            {
                Directory.CreateDirectory(destinationPath);
            }

            // Subfolders are created first so every file copy below has its target directory.
            // Paths are mapped by replacing sourcePath with destinationPath in the string.
            string[] directories = Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories);
            foreach (string dirPath in directories)
            {
                Directory.CreateDirectory(dirPath.Replace(sourcePath, destinationPath));
            }

            string[] files = Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories);
            foreach (string file_path in files)
            {
                if (skipfiles != null)
                {
                    if (skipfiles.Contains(Path.GetFileName(file_path)))
                    {
                        continue;
                    }
                }
                // Debug symbols, TypeScript sources, source maps and zips are skipped, which keeps
                // an earlier package zip in bin out of the new one. Only the .js.map test ignores
                // case.
                if (Path.GetExtension(file_path) == ".pdb"
                    || Path.GetExtension(file_path) == ".ts"
                    || Path.GetFileName(file_path).ToLower().EndsWith(".js.map")
                    || Path.GetExtension(file_path) == ".zip")
                {
                    // 不需要拷贝这些类型
                   continue;
                }

                string file = file_path.Replace(sourcePath, destinationPath);
                File.Copy(file_path, file, true);

                MakeFileNotReadOnly(file);
            }
        }
    }
}
