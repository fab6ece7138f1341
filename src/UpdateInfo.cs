/*
 * Holds one application from an Info line (name, version, path suffix and registry folder), the
 * UpdateFile entries applied to it, and the locations and doUpdate flag that SearchApp fills in
 * later.
 */
namespace update {
    class UpdateInfo {
        public bool doUpdate;             //アップデートを行うかどうか(対象のバージョンが低ければ更新する)
        public string appName;             //ｱﾌﾟﾘｹｰｼｮﾝ名
        public double appVersion;          //ｱﾌﾟﾘｹｰｼｮﾝﾊﾞｰｼﾞｮﾝ
        public string appSuffix;           //ｱﾌﾟﾘｹｰｼｮﾝ接尾辞
        public string appLocation;         //ｶﾚﾝﾄｱﾌﾟﾘｹｰｼｮﾝ位置
        public string appAllLocation;      //ｶﾚﾝﾄｱﾌﾟﾘｹｰｼｮﾝ位置(個別)
        public string appUserLocation;     //ｶﾚﾝﾄﾕｰｻﾞ位置
        public UpdateFile[] appFiles;        //ｱﾌﾟﾘｹｰｼｮﾝﾌｧｲﾙ
        public string appRegFolder;        //ﾚｼﾞｽﾄﾘ位置

        public UpdateInfo(string[] info, UpdateFile[] files) {
            doUpdate = false;
            appName = info[0];
            try {
                // A malformed version becomes 0, so only a negative registry version could count
                // as older.
                appVersion = double.Parse(info[1]);
            } catch {
                appVersion = 0;
            }
            appSuffix = info[2];
            appRegFolder = info[3];
            appLocation = "";
            appAllLocation = "";
            appUserLocation = "";
            appFiles = files;
        }
    }
}
