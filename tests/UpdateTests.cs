using System;
using System.IO;
using System.Linq;
using Xunit;

namespace update.Tests {
    public class UpdateTests {
        /// <summary>
        /// The fields are application, target version, the suffix put in place of &lt;SUFFIX&gt;,
        /// and Adpro, the registry key Register writes under.
        /// </summary>
        const string Info = "Info,AppX,2.0,_X,Adpro";

        [Fact]
        public void Start_ReadsUpdateTxtBesideItselfRunsAndCloses() {
            var run = new UpdateRun();
            run.Register("AppX", "1.0", run.Program);

            string log = run.Run(Info);

            // Target version 2.0 appears as 2 in the start line.
            Assert.Contains("AppX の 2 へのｱｯﾌﾟﾃﾞｰﾄを行ないます。", log);
        }

        [Fact]
        public void Targets_OnlyApplicationsBelowTheTargetAreUpdatedInTheirAdproLocation() {
            var run = new UpdateRun();
            string newer = Path.Combine(run.Root, "newer");
            Directory.CreateDirectory(newer);
            run.Register("AppX", "1.0", run.Program);
            // AppY at 10.0 is newer than 9.5 only in a numeric comparison; as text, "10.0" sorts
            // first.
            run.Register("AppY", "10.0", newer);

            // AppX qualifies, AppY is skipped as newer, and AppZ has no registry entry, so only
            // AppX's folder gets the copy.
            string log = run.Run(Info, "Info,AppY,9.5,_Y,Adpro", "Info,AppZ,2.0,_Z,Adpro",
                "File,C,P,F,C," + run.Src("a.dll", "new") + ",a.dll");

            Assert.True(File.Exists(Path.Combine(run.Program, "a.dll")));
            Assert.False(File.Exists(Path.Combine(newer, "a.dll")));
            Assert.Contains("既に新しいﾊﾞｰｼﾞｮﾝのｼｽﾃﾑ(AppY)がｲﾝｽﾄｰﾙされています。", log);
            Assert.Contains("ｱｯﾌﾟﾃﾞｰﾄ対象のｼｽﾃﾑ(AppZ)が見つかりません。", log);
            Assert.DoesNotContain("AppY の", log);
            Assert.DoesNotContain("AppZ の", log);
        }

        [Fact]
        public void Targets_EveryFileLineAppliesToEachApplicationWithItsSuffixAndFolder() {
            var run = new UpdateRun();
            run.Register("AppX", "1.0", run.Program);
            run.Register("AppY", "1.0", run.Program);
            string other = Path.Combine(run.Root, "other");
            Directory.CreateDirectory(other);
            string source = run.Src("a.dll", "new");

            // Each File line runs once per qualifying application with <SUFFIX> replaced, so each
            // line yields a _X and a _Y copy.
            run.Run(Info, "Info,AppY,2.0,_Y,Adpro",
                "File,C,P,F,C," + source + ",a<SUFFIX>.dll",
                "File,C,U,F,C," + source + ",u<SUFFIX>.dll",
                "File,C,O,F,C," + source + "," + other + "/o<SUFFIX>.dll");

            // U resolves to the folder set through XDG_CONFIG_HOME, and O takes its folder from
            // the target path.
            foreach (string suffix in new[] { "_X", "_Y" }) {
                Assert.True(File.Exists(Path.Combine(run.Program, "a" + suffix + ".dll")));
                Assert.True(File.Exists(Path.Combine(run.User, "u" + suffix + ".dll")));
                Assert.True(File.Exists(Path.Combine(other, "o" + suffix + ".dll")));
            }
        }

        [Fact]
        public void Targets_PlatformStepsRunOnlyInTheirProcessBitness() {
            var run = new UpdateRun();
            run.Register("AppX", "1.0", run.Program);
            string source = run.Src("a.dll", "new");

            // Platform C runs in either bitness, 3 only in a 32-bit process and 6 only in a 64-bit
            // one, as judged from the test process.
            run.Run(Info, "File,C,P,F,C," + source + ",common.dll",
                "File,C,P,F,3," + source + ",x86.dll", "File,C,P,F,6," + source + ",x64.dll");

            Assert.True(File.Exists(Path.Combine(run.Program, "common.dll")));
            Assert.Equal(!Environment.Is64BitProcess, File.Exists(Path.Combine(run.Program, "x86.dll")));
            Assert.Equal(Environment.Is64BitProcess, File.Exists(Path.Combine(run.Program, "x64.dll")));
        }

        [Fact]
        public void Copy_CopiesOverOlderAndReadOnlyTargetsAndCreatesFolders() {
            var run = new UpdateRun();
            run.Register("AppX", "1.0", run.Program);
            string source = run.Src("a.dll", "new");
            File.SetAttributes(source, FileAttributes.ReadOnly);
            string older = Path.Combine(run.Program, "older.dll");
            File.WriteAllText(older, "old");
            // A write time in 2000 makes the target older than the source, so T still replaces it.
            File.SetLastWriteTime(older, new DateTime(2000, 1, 1));
            File.SetAttributes(older, FileAttributes.ReadOnly);
            Directory.CreateDirectory(Path.Combine(run.Source, "sub"));

            // A folder as the source creates a folder of that name.
            string log = run.Run(Info, "File,C,P,T,C," + source + ",absent.dll", "File,C,P,T,C," + source + ",older.dll",
                "File,C,P,T,C," + Path.Combine(run.Source, "sub") + ",sub");

            Assert.Equal("new", File.ReadAllText(Path.Combine(run.Program, "absent.dll")));
            Assert.Equal("new", File.ReadAllText(older));
            // The target ends up writable although both the source and the old target were
            // read-only.
            Assert.Equal((FileAttributes)0, File.GetAttributes(older) & FileAttributes.ReadOnly);
            Assert.True(Directory.Exists(Path.Combine(run.Program, "sub")));
            // Logged paths join folder and name with a backslash.
            Assert.Contains("ﾌｧｲﾙをｺﾋﾟｰしました。\t" + run.Program + "\\older.dll", log);
            Assert.Contains("ﾌｫﾙﾀﾞを作成しました。\t" + run.Program + "\\sub", log);
        }

        [Fact]
        public void Copy_NewerTargetIsKeptUnlessOverwriteIsForced() {
            var run = new UpdateRun();
            run.Register("AppX", "1.0", run.Program);
            string source = run.Src("a.dll", "new");
            foreach (string name in new[] { "kept.dll", "forced.dll" }) {
                File.WriteAllText(Path.Combine(run.Program, name), "newer");
                // Both targets are a day newer than the source.
                File.SetLastWriteTime(Path.Combine(run.Program, name), DateTime.Now.AddDays(1));
            }

            // T keeps the newer kept.dll and logs it, while F overwrites forced.dll.
            string log = run.Run(Info, "File,C,P,T,C," + source + ",kept.dll", "File,C,P,F,C," + source + ",forced.dll");

            Assert.Equal("newer", File.ReadAllText(Path.Combine(run.Program, "kept.dll")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(run.Program, "forced.dll")));
            Assert.Contains("最新のﾌｧｲﾙが存在します。\t" + run.Program + "\\kept.dll", log);
        }

        [Fact]
        public void Delete_DeletesTheTargetAndLogsAnAbsentOne() {
            var run = new UpdateRun();
            run.Register("AppX", "1.0", run.Program);
            File.WriteAllText(Path.Combine(run.Program, "gone.dll"), "old");

            // Delete lines leave the source empty, and an absent target still exits with code 0.
            string log = run.Run(Info, "File,D,P,F,C,,gone.dll", "File,D,P,F,C,,absent.dll");

            Assert.False(File.Exists(Path.Combine(run.Program, "gone.dll")));
            Assert.Contains("ﾌｧｲﾙを削除しました。\t" + run.Program + "\\gone.dll", log);
            // The absent case is logged with a half-width period instead of 。.
            Assert.Contains("ﾌｧｲﾙを削除しました.\t" + run.Program + "\\absent.dll", log);
        }

        [Fact]
        public void Ini_SetsAKeyInItsSection() {
            var run = new UpdateRun();
            run.Register("AppX", "1.0", run.Program);
            string ini = Path.Combine(run.Program, "app.ini");
            UpdateRun.WriteIni(ini, "[Other]\r\nMode=old\r\n\r\n[Opt]\r\n; 設定\r\nMode=old\r\n\r\n");
            run.AnswerMessages = true;

            string log = run.Run(Info, "File,I,P,F,C,,app.ini,Opt,Mode,new", "File,I,P,F,C,,app.ini,Opt,Added,値",
                "File,I,P,F,C,,absent\\app.ini,Opt,Mode,new");

            Assert.True(run.Answered > 0);
            Assert.DoesNotContain("absent", log);
            // Only [Opt]'s Mode changes, the comment stays, Added goes after the section's last
            // key, and the file stays Shift_JIS.
            Assert.Equal("[Other]\r\nMode=old\r\n\r\n[Opt]\r\n; 設定\r\nMode=new\r\nAdded=値\r\n\r\n", UpdateRun.ReadIni(ini));
            Assert.Contains("INIﾌｧｲﾙを変更しました。\t" + run.Program + "\\app.ini" + "\t[Opt]\t[Added]\t[値]", log);
        }

        [Fact]
        public void Ini_RewritesTheVersionOfEntriesHoldingTheSearchValue() {
            var run = new UpdateRun();
            run.Register("AppX", "1.0", run.Program);
            string ini = Path.Combine(run.Program, "app.ini");
            const string other = "[Other]\r\nX_Ver.1.0_S/N:9=abc\r\n\r\n";
            UpdateRun.WriteIni(ini, other + "[Lic]\r\nX_Ver.1.0_S/N:9=abc\r\n名前=[日本語]\r\nY_Ver.1.0_S/N:7=zzz\r\n\r\n[Opt]\r\nMode=old\r\n");

            // V lines add section, key prefix, new version and the value to search for.
            run.Run(Info, "File,V,P,F,C,,app.ini,Lic,X,2.0,abc");

            // Only the [Lic] entry starting with X and holding abc gets Ver.2.0; the [Other] copy
            // and the Y entry are kept.
            Assert.Equal(other + "[Lic]\r\nX_Ver.2.0_S/N:9=abc\r\n名前=[日本語]\r\nY_Ver.1.0_S/N:7=zzz\r\n\r\n[Opt]\r\nMode=old\r\n",
                UpdateRun.ReadIni(ini));
        }

        [Fact]
        public void Log_HoldsHeaderStepsFooterAndItsPathAndIsAppendedTo() {
            var run = new UpdateRun();
            run.Register("AppX", "1.0", run.Program);
            File.WriteAllText(Path.Combine(run.Program, "gone.dll"), "old");

            run.Run(Info, "File,D,P,F,C,,gone.dll");
            run.Run(Info, "File,D,P,F,C,,gone.dll");
            // Drops each line up to its first tab, keeping the message and any tab-separated path.
            string[] lines = File.ReadAllLines(run.LogPath).Select(line => line.Substring(line.IndexOf('\t') + 1)).ToArray();

            string rule = new string('-', 80);
            string[] once = { rule, "AppX の 2 へのｱｯﾌﾟﾃﾞｰﾄを行ないます。", rule, "ﾌｧｲﾙを削除しました。\t" + run.Program + "\\gone.dll",
                rule, "AppX の 2 へのｱｯﾌﾟﾃﾞｰﾄが終了しました。", rule, "(" + run.LogPath + ")" };
            Assert.Equal(once, lines.Take(8));
            // Each run writes eight lines, so two runs giving sixteen shows the log is appended
            // to.
            Assert.Equal(16, lines.Length);
            // The footer is the log's own path in parentheses.
            Assert.Equal("(" + run.LogPath + ")", lines.Last());
        }
    }
}
