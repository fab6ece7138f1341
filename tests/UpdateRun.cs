using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace update.Tests {
    /// <summary>
    /// Starts the built update.exe as a user does: from its own folder beside an update.txt,
    /// with Mono's registry, the temp folder and the user's data folder in a new folder.
    /// </summary>
    class UpdateRun {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "update-test-" + Guid.NewGuid().ToString("N"));
        public string App => Path.Combine(Root, "app");
        public string Program => Path.Combine(Root, "prog");
        public string Source => Path.Combine(Root, "src");
        public string User => Path.Combine(Root, "user");
        public string Temp => Path.Combine(Root, "tmp");
        public string LogPath => Path.Combine(Temp, "update.log");

        public UpdateRun() {
            foreach (string dir in new[] { App, Program, Source, User, Temp }) {
                Directory.CreateDirectory(dir);
            }
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.exe"), Path.Combine(App, "update.exe"));
        }

        /// <summary>Registers app as installed in version under HKLM\SOFTWARE\Adpro, as Mono keeps it.</summary>
        public void Register(string app, string version, string location) {
            string key = Path.Combine(Root, "reg", "LocalMachine", "software", "adpro", app.ToLowerInvariant(), version);
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values>\n<value name=\"AdproLocation\" type=\"string\">" + location + "</value>\n</values>\n");
        }

        public string Src(string name, string text) {
            string path = Path.Combine(Source, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>With this set, Run answers each message box with Enter and counts it in Answered.</summary>
        public bool AnswerMessages;
        public int Answered;

        /// <summary>Runs update.exe over the given update.txt lines and returns the log.</summary>
        public string Run(params string[] lines) {
            File.WriteAllLines(Path.Combine(App, "update.txt"), lines);
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(App, "update.exe") + "\"") {
                UseShellExecute = false,
                WorkingDirectory = Root,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "reg");
            start.EnvironmentVariables["TMPDIR"] = Temp;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = User;
            using (var process = Process.Start(start)) {
                for (Answered = 0; !process.WaitForExit(AnswerMessages ? 3000 : 60000); Answered++) {
                    if (!AnswerMessages || Answered == 10) {
                        process.Kill();
                        Assert.Fail("update.exe did not close: a message box is waiting");
                    }
                    Process.Start("xdotool", "key Return").WaitForExit();
                }
                Assert.Equal(0, process.ExitCode);
            }
            return File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
        }

        public static string ReadIni(string path) {
            return File.ReadAllText(path, Encoding.GetEncoding("shift_jis"));
        }

        public static void WriteIni(string path, string text) {
            File.WriteAllText(path, text, Encoding.GetEncoding("shift_jis"));
        }
    }
}
