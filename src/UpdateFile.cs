/*
 * Turns one trimmed, comma-split File line into an action record. Fields 0 to 3 choose the action,
 * target folder kind, overwrite flag and platform from single letters. Fields 4 and 5 give the
 * source and target paths, and INI actions add section, key, value and, for version edits, a
 * search value. The enum values are stored as plain ints, which Program compares by cast.
 */
using System;
using System.Linq;

/// <summary>
/// ファイルに関する情報を記録するｸﾗｽ
/// </summary>
namespace update {
    class UpdateFile {
        public enum doKind {
            Copy = 0,
            Delete,
            IniChg,
            IniVerChg,
            Other
        };

        public enum folderKind {
            Program = 0,
            All,
            User,
            Other
        };

        public enum platformKind {
            Com = 0,
            Win32,
            X64
        };

        public int doCopyOrDel;    //ｺﾋﾟｰ&削除
        public int fileTo;              //配置先
        public bool isOverwrite;        //強制上書きするかどうか
        public int OSPlatform;          //プラットフォーム
        public string fromFilePath;     //ｺﾋﾟｰ・削除元ﾌｧｲﾙﾊﾟｽ
        public string toFilePath;       //配置先ﾌｧｲﾙﾊﾟｽ
        public string appName;          //ｾｸｼｮﾝ名
        public string keyName;          //ｷｰ名
        public string value;            //値
        public string searchValue;      //検索値

        /// <summary>
        /// ｺﾝｽﾄﾗｸﾀ
        /// </summary>
        public UpdateFile(string[] file) {
            // Letters compare case-insensitively; an unknown action letter gives Other, which
            // Install skips.
            if (file[0].Equals("C", StringComparison.CurrentCultureIgnoreCase)) {
                doCopyOrDel = ((int)doKind.Copy);
            } else if (file[0].Equals("D", StringComparison.CurrentCultureIgnoreCase)) {
                doCopyOrDel = ((int)doKind.Delete);
            } else if (file[0].Equals("I", StringComparison.CurrentCultureIgnoreCase)) {
                doCopyOrDel = ((int)doKind.IniChg);
            } else if (file[0].Equals("V", StringComparison.CurrentCultureIgnoreCase)) {
                doCopyOrDel = ((int)doKind.IniVerChg);
            } else {
                doCopyOrDel = ((int)doKind.Other);
            }

            // An unknown folder letter gives Other, and SetupInfo then leaves toFilePath as
            // written.
            if (file[1].Equals("P", StringComparison.CurrentCultureIgnoreCase)) {
                fileTo = ((int)folderKind.Program);
            } else if (file[1].Equals("A", StringComparison.CurrentCultureIgnoreCase)) {
                fileTo = ((int)folderKind.All);
            } else if (file[1].Equals("U", StringComparison.CurrentCultureIgnoreCase)) {
                fileTo = ((int)folderKind.User);
            } else {
                fileTo = ((int)folderKind.Other);
            }

            // Only F sets isOverwrite; T and anything else leave it false.
            if (file[2].Equals("F", StringComparison.CurrentCultureIgnoreCase)) {
                isOverwrite = true;
            } else if (file[2].Equals("T", StringComparison.CurrentCultureIgnoreCase)) {
                isOverwrite = false;
            } else {
                isOverwrite = false;
            }

            // An unrecognised platform letter leaves the field at its default 0, which is Com, so
            // the entry runs in both 32-bit and 64-bit processes.
            if (file[3].Equals("C", StringComparison.CurrentCultureIgnoreCase)) {
                OSPlatform = ((int)platformKind.Com);
            } else if (file[3].Equals("3", StringComparison.CurrentCultureIgnoreCase)) {
                OSPlatform = ((int)platformKind.Win32);
            } else if (file[3].Equals("6", StringComparison.CurrentCultureIgnoreCase)) {
                OSPlatform = ((int)platformKind.X64);
            }

            // At least six fields are needed; fewer make these indexes throw
            // IndexOutOfRangeException, which initialize does not catch.
            fromFilePath = file[4];
            toFilePath = file[5];
            // IniChg needs nine fields and IniVerChg ten: "V,P,F,C,,conf.ini,Main,Key,1.3,Tool"
            // gives section Main, key Key, value 1.3 and searchValue Tool.
            if (doCopyOrDel == ((int)doKind.IniChg) | doCopyOrDel == ((int)doKind.IniVerChg)) {
                appName = file[6];
                keyName = file[7];
                value = file[8];
                if (doCopyOrDel == ((int)doKind.IniVerChg)) {
                    searchValue = file[9];
                } else {
                    searchValue = "";
                }
            } else {
                appName = "";
                keyName = "";
                value = "";
                searchValue = "";
            }
        }
    }
}
