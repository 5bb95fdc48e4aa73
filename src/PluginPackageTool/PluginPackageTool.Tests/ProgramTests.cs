/*
 * Tests a plugin packaging tool by invoking its assembly's entry point directly with a project
 * directory and an optional configuration name. The tests then check the zip written to the
 * project's bin folder and, for Debug, the copy under the common documents plugin folder. Each
 * test builds a fake project under a unique temp root through Layout. Layout records each project
 * name so Dispose can remove both the temp tree and any plugin folders created.
 */
using Fenlelin;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

namespace PluginPackageTool.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Sorted ordinally to match how Entries and the copied-file list are ordered; the pdb,
        /// map, ts, framework dlls and the zip itself must not appear.
        /// </summary>
        static readonly string[] PackedFiles = { "LICENSE.txt", "MyPlugin.dll", "PluginConfig.json", "Resources/Images/icon.png", "Scripts/a.js" };

        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// A unique name keeps runs from colliding in the shared common documents folder, which
        /// lies outside the temp root.
        /// </summary>
        readonly string name = "Plugin" + Guid.NewGuid().ToString("N");
        readonly List<string> projects = new List<string>();

        // Lays out a plugin project folder, less the files named, and returns it as $(ProjectDir) gives it.
        string Layout(string project, params string[] leaveOut)
        {
            projects.Add(project);
            // The trailing separator mirrors $(ProjectDir). ZipPath relies on it: GetDirectoryName
            // of "root/proj/" gives "root/proj", whose file name is the project.
            string dir = Path.Combine(root, project) + Path.DirectorySeparatorChar;
            string[] files = { "PluginConfig.json", "LICENSE.txt", "Resources/Images/icon.png", "bin/MyPlugin.dll", "bin/MyPlugin.pdb",
                "bin/GrapeCity.Fenlelin.Plugin.dll", "bin/Fenlelin.Commands.dll", "bin/GrapeCity.Fenlelin.CellTypes.dll",
                "bin/x.ts", "bin/Scripts/a.js", "bin/Scripts/a.js.map", "bin/" + project + ".zip" };
            foreach (string file in files.Except(leaveOut))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dir + file));
                File.WriteAllText(dir + file, file);
                // A read-only LICENSE must still be packed, and a stale read-only zip must end up
                // with the packed entries.
                if (file == "LICENSE.txt" || file.EndsWith(project + ".zip"))
                {
                    File.SetAttributes(dir + file, FileAttributes.ReadOnly);
                }
            }
            return dir;
        }

        static void Run(params string[] args)
        {
            // Anything the tool throws arrives wrapped in TargetInvocationException.
            typeof(FenlelinVersion).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        static string ZipPath(string dir)
        {
            return Path.Combine(dir, "bin", Path.GetFileName(Path.GetDirectoryName(dir)) + ".zip");
        }

        static string[] Entries(string dir)
        {
            using (ZipArchive zip = ZipFile.OpenRead(ZipPath(dir)))
            {
                return zip.Entries.Select(e => e.FullName).OrderBy(e => e, StringComparer.Ordinal).ToArray();
            }
        }

        static string DebugDir(string project)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "FenlelinPluginv6", project);
        }

        [Fact]
        public void PacksThePluginIntoBinZip()
        {
            string dir = Layout(name);
            Run(dir);
            Assert.Equal(PackedFiles, Entries(dir));
            Assert.False(Directory.Exists(DebugDir(name)));
        }

        [Fact]
        public void DebugAlsoCopiesThePackedFilesToThePluginFolder()
        {
            string dir = Layout(name);
            Run(dir, "Release");
            Assert.False(Directory.Exists(DebugDir(name)));

            Run(dir, "Debug");
            string[] copied = Directory.GetFiles(DebugDir(name), "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(DebugDir(name), f).Replace(Path.DirectorySeparatorChar, '/'))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            Assert.Equal(PackedFiles, copied);

            // A project named like the template is not copied, even in Debug.
            Run(Layout("CustomCellTypeProjectTemplate"), "Debug");
            Assert.False(Directory.Exists(DebugDir("CustomCellTypeProjectTemplate")));
        }

        [Fact]
        public void MissingFilesOfTheProject()
        {
            string dir = Layout(name, "LICENSE.txt");
            Run(dir);
            Assert.Equal(PackedFiles.Skip(1), Entries(dir));

            // Leaving out the stale zip lets the final assertion show that no zip is written when
            // the config is missing.
            dir = Layout(name + "NoConfig", "PluginConfig.json", "bin/" + name + "NoConfig.zip");
            TargetInvocationException e = Assert.Throws<TargetInvocationException>(() => Run(dir));
            Assert.IsType<FileNotFoundException>(e.InnerException);
            Assert.False(File.Exists(ZipPath(dir)));
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
            foreach (string project in projects.Where(p => Directory.Exists(DebugDir(p))))
            {
                Directory.Delete(DebugDir(project), true);
            }
            // The shared parent folder is removed only when empty, so other plugins there are
            // kept.
            string plugins = Path.GetDirectoryName(DebugDir(name));
            if (Directory.Exists(plugins) && !Directory.EnumerateFileSystemEntries(plugins).Any())
            {
                Directory.Delete(plugins);
            }
        }
    }
}
