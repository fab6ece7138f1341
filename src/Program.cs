/*
 * Reads update instructions from a text file named after the executable and checks each listed
 * application against its install record under HKEY_LOCAL_MACHINE. For the applications that
 * record shows as older than the update's version, it copies, deletes or edits files. initialize
 * parses Info and File lines into the shared UpdateInfos list. SearchApp marks which applications
 * qualify and records their folders, and SetupInfo turns each target into a full path. doUpdate
 * then walks that list through Install, so initialize must run first. Progress is appended to a
 * log in the temp folder through LogInfo, and failures are shown in a message box through
 * DispInfo.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace update {
    internal static class Program {
        /// <summary>
        /// Shared state filled by initialize and read by doUpdate; it is never cleared, so a second
        /// call to initialize appends a second copy of every application.
        /// </summary>
        static internal List<UpdateInfo> UpdateInfos = new List<UpdateInfo>();

        [DllImport("kernel32.dll")]
        private static extern uint
        GetPrivateProfileString(string lpApplicationName, string lpEntryName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);

        [DllImport("kernel32.dll")]
        private static extern uint
        WritePrivateProfileString(string lpApplicationName, string lpEntryName, string lpEntryString, string lpFileName);

        [DllImport("kernel32.dll")]
        private static extern uint
        GetPrivateProfileSection(string lpApplicationName, IntPtr lpReturnedString, uint nSize, string lpFileName);

        /// <summary>
        /// Unlike the other imports this one marshals strings as UTF-16 and binds the
        /// wide-character entry point; doIniChg passes it a whole section as null-separated lines.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint
        WritePrivateProfileSection(string lpApplicationName, string lpEntryString, string lpFileName);


        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the form closes; Main itself does no update work.
            Application.Run(new Form1());

        }

        /// <summary>
        /// アップデートプログラムの初期化を行う
        /// </summary>
        static public void initialize() {
            // Reused as a scratch buffer for each application and cleared once its contents are
            // copied into that application's array.
            List<UpdateFile> ListFiles = new List<UpdateFile>();
            string[][] appFiles = new string[1000][];
            string[][] appInfos = new string[100][];

            // Initialize does nothing on arrays of a reference type, so every slot stays null as
            // created.
            appFiles.Initialize();
            appInfos.Initialize();

            //外部インストールファイルを読む
            GetData(appFiles, appInfos);

            // Reading stops at the first null slot, which GetData leaves after its last filled
            // entry; the fixed sizes cap input at 100 Info and 1000 File lines, and any extra line
            // makes GetData show the error and leave no Info entries.
            foreach (string[] info in appInfos) {
                if (info == null) {
                    break;
                }
                // Every application receives all File lines, each parsed into a new UpdateFile, so
                // no two applications share an UpdateFile object; SetupInfo relies on this because
                // it rewrites toFilePath in place per application.
                foreach (string[] file in appFiles) {
                    if (file == null) {
                        break;
                    }
                    ListFiles.Add(new UpdateFile(file));
                }
                UpdateFile[] updatefiles = new UpdateFile[ListFiles.Count];
                ListFiles.CopyTo(updatefiles);
                ListFiles.Clear();
                UpdateInfos.Add(new UpdateInfo(info, updatefiles));
            }

            //引数のアプリケーション分のアプリケーションが対象かどうか調査する
            SearchApp(UpdateInfos);

            //アプリケーションごとにフォルダ情報を付加する
            SetupInfo(UpdateInfos);

        }

        /// <summary>
        /// 外部インストールファイルからアップデート情報を取得する
        /// </summary>
        /// <param name="appFiles"></param>
        /// <param name="appInfos"></param>
        static public void GetData(string[][] appFiles, string[][] appInfos) {
            try {
                string[] args = Environment.GetCommandLineArgs();
                char[] delimiter = new char[] { ',' };
                int cntfile = 0, cntinfo = 0;
                string filename = args[0].Substring(0, args[0].LastIndexOf(@"."));
                filename += ".txt";
                if (!File.Exists(filename)) {
                    DispInfo("ｱｯﾌﾟﾃﾞｰﾄ情報ﾌｧｲﾙ(" + filename + ")が見つかりません。");
                    return;
                }
                using (StreamReader infile = new StreamReader(filename)) {
                    string line;
                    while ((line = infile.ReadLine()) != null) {
                        // Only lines starting with File or Info, matched case-sensitively, are
                        // used; every other line is ignored.
                        if (line.StartsWith("File")) {  //File
                            line = line.Substring(line.IndexOf("File") + "File".Length); //計算対象をずらして
                            // Skips past the first comma after the keyword: "File, C, P, F, 3,
                            // a.dll, b.dll" becomes " C, P, F, 3, a.dll, b.dll", which is then
                            // split and trimmed into C, P, F, 3, a.dll, b.dll. With no comma
                            // IndexOf gives -1, so the whole remainder is kept, and no field can
                            // itself contain a comma.
                            line = line.Substring(line.IndexOf(",") + ",".Length); //計算
                            appFiles[cntfile] = line.Split(delimiter);
                            for (int jj = 0; jj < appFiles[cntfile].Length; jj++) {
                                appFiles[cntfile][jj] = appFiles[cntfile][jj].Trim();
                            }
                            cntfile++;
                        } else if (line.StartsWith("Info")) {  //Info
                            line = line.Substring(line.IndexOf("Info") + "Info".Length); //計算対象をずらして
                            line = line.Substring(line.IndexOf(",") + ",".Length); //計算
                            appInfos[cntinfo] = line.Split(delimiter);
                            for (int jj = 0; jj < appInfos[cntinfo].Length; jj++) {
                                appInfos[cntinfo][jj] = appInfos[cntinfo][jj].Trim();
                            }
                            cntinfo++;
                        }
                    }
                    infile.Close();
                }
            } catch (Exception ex) {
                // An unreadable file, or more lines than the arrays hold, leaves no instructions.
                Array.Clear(appInfos, 0, appInfos.Length);
                DispInfo("ｱｯﾌﾟﾃﾞｰﾄ情報ﾌｧｲﾙの読み込みに失敗しました。" + "\n" + ex.Message);
                return;
            }
        }

        /// <summary>
        /// アップデートを行う
        /// </summary>
        static public void doUpdate() {
            // Relies on initialize having filled UpdateInfos; on an empty list nothing is
            // installed.
            Install(UpdateInfos);
        }

        /// <summary>
        /// レジストリからアップデートプログラムの対象となるプログラムの情報を取得する
        /// </summary>
        static private void SearchApp(List<UpdateInfo> infos) {
            foreach (UpdateInfo info in infos) {
                // Each subkey name under this key is read as a version number of an installed
                // copy.
                string subKeyPath = @"SOFTWARE\" + info.appRegFolder + @"\" + info.appName;
                // OpenSubKey opens the key read-only and returns null when it is missing, in which
                // case the application keeps doUpdate false.
                RegistryKey softTopKey = Registry.LocalMachine.OpenSubKey(subKeyPath);
                if (softTopKey == null) {
                    LogInfo("ｱｯﾌﾟﾃﾞｰﾄ対象のｼｽﾃﾑ(" + info.appName + ")が見つかりません。");
                    continue;
                }
                //バージョンキー毎にループ
                foreach (string verKey in softTopKey.GetSubKeyNames()) {
                    double verRead;
                    try {
                        // Parsed with the current culture; a name that does not parse counts as
                        // version 0, which is older than any positive update version.
                        verRead = double.Parse(verKey);
                    } catch {
                        verRead = 0;
                    }
                    // The first subkey, in the order GetSubKeyNames returns them, that is below
                    // the update version and has AdproLocation selects the install. Keys at or
                    // above the update version only log, so a later older key can still match:
                    // with version 2.0, subkeys 3.0 then 1.5 log once and then match at 1.5.
                    if (verRead < info.appVersion) {
                        RegistryKey softinfoKey = Registry.LocalMachine.OpenSubKey(subKeyPath + @"\" + verKey);
                        object location = softinfoKey.GetValue("AdproLocation");
                        softinfoKey.Close();
                        // A version key without its location is skipped.
                        if (location == null) {
                            continue;
                        }
                        info.appLocation = location.ToString();
                        // The shared and per-user data folders come from the running machine and
                        // user, not from the registry.
                        info.appAllLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        info.appUserLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        info.doUpdate = true;
                        break;
                    } else {
                        LogInfo("既に新しいﾊﾞｰｼﾞｮﾝのｼｽﾃﾑ(" + info.appName + ")がｲﾝｽﾄｰﾙされています。");
                        continue;
                    }
                }
                softTopKey.Close();
            }
        }

        /// <summary>
        /// アプリケーションの情報を取得する
        /// </summary>
        static private void SetupInfo(List<UpdateInfo> infos) {
            foreach (UpdateInfo info in infos) {
                foreach (UpdateFile file in info.appFiles) {
                    // Other leaves toFilePath as written. For an application SearchApp did not
                    // match the locations are empty, so a target becomes a backslash plus the
                    // relative path; Install skips such applications.
                    switch (file.fileTo) {
                        case (int)UpdateFile.folderKind.Program:
                            file.toFilePath = info.appLocation + @"\" + file.toFilePath;
                            break;
                        case (int)UpdateFile.folderKind.All:
                            file.toFilePath = info.appAllLocation + @"\" + file.toFilePath;
                            break;
                        case (int)UpdateFile.folderKind.User:
                            file.toFilePath = info.appUserLocation + @"\" + file.toFilePath;
                            break;
                        default:
                            break;
                    }
                    // Only the target is substituted: appSuffix "2" turns
                    // "C:\App\conf<SUFFIX>.ini" into "C:\App\conf2.ini", while fromFilePath is
                    // used exactly as written.
                    file.toFilePath = file.toFilePath.Replace("<SUFFIX>", info.appSuffix);
                }
            }
        }

        /// <summary>
        /// インストールを実行する
        /// </summary>
        static private void Install(List<UpdateInfo> infos) {
            foreach (UpdateInfo info in infos) {
                if (info.doUpdate == false) {
                    continue;
                }
                //ヘッダ情報を記録
                LogInfo(@"--------------------------------------------------------------------------------");
                LogInfo(info.appName + @" の " + info.appVersion + @" へのｱｯﾌﾟﾃﾞｰﾄを行ないます。");
                LogInfo(@"--------------------------------------------------------------------------------");
                foreach (UpdateFile file in info.appFiles) {
                    // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so Win32 and X64
                    // entries run only in the matching process and Com entries run in either.
                    if (file.OSPlatform == (int)UpdateFile.platformKind.Win32) {
                        if (IntPtr.Size != 4) {
                            continue;
                        }
                    } else if (file.OSPlatform == (int)UpdateFile.platformKind.X64) {
                        if (IntPtr.Size != 8) {
                            continue;
                        }
                    }
                    switch (file.doCopyOrDel) {
                        case ((int)UpdateFile.doKind.Copy):
                            doCopy(file.fromFilePath, file.toFilePath, file.isOverwrite);
                            break;
                        case ((int)UpdateFile.doKind.Delete):
                            // A target that is already absent is logged as deleted without showing
                            // an error.
                            if (File.Exists(file.toFilePath)) {
                                try {
                                    File.Delete(file.toFilePath);
                                    LogInfo("ﾌｧｲﾙを削除しました。\t" + file.toFilePath);
                                } catch (Exception ex) {
                                    // A failed delete is reported and the loop moves on to the
                                    // next entry.
                                    DispInfo("ﾌｧｲﾙの削除に失敗しました。\n" + file.toFilePath + "\n" + ex.Message);
                                }
                            } else {
                                LogInfo("ﾌｧｲﾙを削除しました.\t" + file.toFilePath);
                            }
                            break;
                        case ((int)UpdateFile.doKind.IniChg):
                        case ((int)UpdateFile.doKind.IniVerChg):
                            doIniChg(file);
                            break;
                        default:
                            // Entries of kind Other are skipped without any log line.
                            continue;
                    }
                }
                //フッタ情報を記録
                LogInfo(@"--------------------------------------------------------------------------------");
                LogInfo(info.appName + @" の " + info.appVersion + @" へのｱｯﾌﾟﾃﾞｰﾄが終了しました。");
                LogInfo(@"--------------------------------------------------------------------------------");
                // LogInfo treats this text specially and writes the log file's own path instead.
                LogInfo(@"end.");
            }
        }

        /// <summary>
        /// ファイルコピーを行う
        /// </summary>
        static private void doCopy(string fromPath, string toPath, bool isOverwrite) {
            try {
                // A source that is neither a file nor a folder stops this entry only; Install
                // continues with the next one.
                if (!File.Exists(fromPath) & !Directory.Exists(fromPath)) {
                    DispInfo("ｺﾋﾟｰ元のﾌｧｲﾙが存在しません。" + "\n" + fromPath);
                    return;
                }
                // GetLastWriteTime on a missing path returns the earliest file time instead of
                // throwing, so a missing target always counts as older and gets copied.
                var toTime = File.GetLastWriteTime(toPath); //コピー先のファイルの最終更新日時を取得
                var fromTime = File.GetLastWriteTime(fromPath); //コピー元のファイルの最終更新日時を取得

                // Copies when the target is strictly older or isOverwrite is set; equal times with
                // isOverwrite false only log that the newest file already exists.
                if (toTime.CompareTo(fromTime) < 0 | isOverwrite) {
                    // A folder source only makes sure the target folder exists; its contents are
                    // not copied here.
                    if (Directory.Exists(fromPath)) {
                        if (!Directory.Exists(toPath)) {
                            Directory.CreateDirectory(toPath);
                            LogInfo("ﾌｫﾙﾀﾞを作成しました。\t" + toPath);
                        }
                    } else {
                        if (File.Exists(toPath)) {
                            // The read-only flag is cleared before copying because File.Copy
                            // cannot overwrite a read-only target, and again afterwards since the
                            // copy carries the source's attributes; the XOR runs only when the
                            // flag is set, so it always clears it.
                            if ((File.GetAttributes(toPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                File.SetAttributes(toPath, File.GetAttributes(toPath) ^ FileAttributes.ReadOnly);
                        }
                        File.Copy(fromPath, toPath, true);
                        if (File.Exists(toPath)) {
                            if ((File.GetAttributes(toPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                File.SetAttributes(toPath, File.GetAttributes(toPath) ^ FileAttributes.ReadOnly);
                        }
                        LogInfo("ﾌｧｲﾙをｺﾋﾟｰしました。\t" + toPath);
                    }
                } else {
                    LogInfo("最新のﾌｧｲﾙが存在します。\t" + toPath);
                }
            } catch (Exception ex) {
                DispInfo("ﾌｧｲﾙのｺﾋﾟｰに失敗しました。" + "\n" + toPath + "\n" + ex.Message);
            }
        }

        /// <summary>
        /// Iniファイルを変更する
        /// </summary>
        static private void doIniChg(UpdateFile file) {
            // IniChg writes a single key. IniVerChg rewrites the whole section, because
            // WritePrivateProfileSection replaces every line of the section with the ones passed,
            // so unchanged lines must be sent back too.
            List<string> keys = new List<string>();
            try {
                uint written;
                if (file.doCopyOrDel == (int)UpdateFile.doKind.IniVerChg) {
                    GetPrivateProfileStringByValueString(file, keys);
                    StringBuilder updval = new StringBuilder();
                    foreach (string key in keys) {
                        // A line passes through unchanged unless it contains both _Ver. and _S/N:
                        // and also the searchValue.
                        if (!key.Contains("_Ver.") | !key.Contains("_S/N:")) {
                            updval.Append((updval.Length == 0 ? "" : "\0") + key);
                            continue;
                        }
                        if (!key.Contains(file.searchValue)) {
                            updval.Append((updval.Length == 0 ? "" : "\0") + key);
                            continue;
                        }
                        // The text between the first _Ver. and the first _S/N: is replaced by
                        // value: "Tool=Tool_Ver.1.2_S/N:0001" with value 1.3 becomes
                        // "Tool=Tool_Ver.1.3_S/N:0001".
                        var updkeywrdhead = key.Substring(0, key.IndexOf(@"_Ver.") + "_Ver.".Length);
                        var updkeywrdsn = key.Substring(key.IndexOf(@"_S/N:"));
                        updval.Append((updval.Length == 0 ? "" : "\0") + updkeywrdhead + file.value + updkeywrdsn);
                    }
                    // This null after the last line, together with the terminator added when the
                    // string is marshaled, ends the list with the double null the API expects.
                    updval.Append("\0");
                    written = WritePrivateProfileSection(file.appName, updval.ToString(), file.toFilePath);
                } else {
                    written = WritePrivateProfileString(file.appName, file.keyName, file.value, file.toFilePath);
                }
                // Both API calls return zero on failure; throwing sends that case to the same
                // message as any other error.
                if (written == 0) {
                    throw new IOException();
                }
                LogInfo(@"INIﾌｧｲﾙを変更しました。" + "\t" + file.toFilePath + "\t[" + file.appName + "]\t[" + file.keyName + "]\t[" + file.value + "]");
            } catch (Exception ex) {
                DispInfo("INIﾌｧｲﾙの変更に失敗しました。" + "\n" + file.toFilePath + "\n" + ex.Message);
            }
        }

        /// <summary>
        /// The file is read directly as Shift-JIS instead of through the profile API, so whole
        /// lines, comments too and blank ones left out, are kept in file order. The section ends at
        /// the first later line that begins with "[", blanks aside.
        /// </summary>
        static private bool GetPrivateProfileStringByValueString(UpdateFile file, List<string> keys) {
            bool sectionflg = false;
            keys.Clear();
            // A missing target file throws here, and doIniChg reports it.
            using (var sr = new StreamReader(file.toFilePath, Encoding.GetEncoding("shift_jis"))) {
                var line = "";
                while ((line = sr.ReadLine()) != null) {
                    // A header ends the scan only after the target section has been entered;
                    // headers before it are passed over.
                    if (sectionflg & line.TrimStart().StartsWith("[")) {
                        sectionflg = false;
                        break;
                    }
                    // Matched with Contains, so text may surround the bracketed name, and the name
                    // is compared case-sensitively.
                    if (line.Contains("[" + file.appName + "]")) {
                        sectionflg = true;
                        continue;
                    }
                    if (!sectionflg) {
                        continue;
                    }
                    if (line.Trim().Length > 0) {
                        keys.Add(line);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// ログを記録
        /// </summary>
        /// <param name="msg">メッセージ</param>
        static public void LogInfo(string msg) {
            // Named after the executable, kept in the temp folder and appended to across runs.
            string strLogPath = Path.GetTempPath() + Path.GetFileNameWithoutExtension(Application.ExecutablePath) + ".log";
            try {
                using (var sw = System.IO.File.AppendText(strLogPath)) {
                    if (msg.Equals("end.")) {
                        sw.WriteLine(DateTime.Now.ToString() + "\t" + "(" + strLogPath + ")");
                    } else {
                        sw.WriteLine(DateTime.Now.ToString() + "\t" + msg);
                    }
                    sw.Close();
                }
            } catch (Exception ex) {
                // Errors while writing the log are ignored, so logging does not stop the update.
                ex.ToString();
            }
        }

        /// <summary>
        /// 情報を表示
        /// </summary>
        /// <param name="msg">メッセージ</param>
        static public void DispInfo(string msg) {
            // MessageBox.Show blocks until the user closes it, so each failure pauses the run at
            // that point.
            System.Windows.Forms.MessageBox.Show(msg, "adpack シリーズ アップデートプログラム");
        }
    }
}
