/*
 * Applies an update for another program from a hidden window. The constructor arms a one-shot
 * timer. UpdateRun then runs on the UI thread: it checks the arguments, optionally verifies the
 * updater's SHA-256, and waits until the target program has exited. It then runs the updater and
 * deletes it. Afterwards it offers to show a history file and relaunches the target with
 * "update.finished", or with "update.failed" on most errors. Every exit goes through ChangeScreen,
 * because formClosing cancels any close until closeFlag is set.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Timers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

class UpdatorForm : Form {
    private string[] args;
    /// <summary>
    /// Set only by ChangeScreen. While it is false, formClosing cancels every attempt to close the
    /// form, including the user's.
    /// </summary>
    private bool closeFlag = false;
    private System.Timers.Timer timer = new System.Timers.Timer();

    // アッセンブリがあるディレクトリ
    private readonly string startupDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
    public UpdatorForm(string[] args) {
        this.args = args;
        this.FormClosing += formClosing;
        // With zero opacity the window is invisible, but it still exists as the owner of the
        // message boxes and as the timer's synchronizing object.
        Opacity = 0;
        ControlBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        this.Text = "作業中";
        TimerStart();
    }
    /// <summary>
    /// Fires UpdateRun once, about 100 ms after starting, because AutoReset is false.
    /// </summary>
    void TimerStart() {
        timer.Interval = 100;
        timer.Elapsed += UpdateRun;
        // UpdateRun touches the form, so the timer raises it on the form's UI thread.
        timer.SynchronizingObject = this;
        timer.AutoReset = false;
        timer.Enabled = true;
    }
    /// <summary>
    /// Expected arguments are the mode, the updater path, the target program path and, optionally,
    /// a SHA-256 hex digest of the updater. The form closes without doing anything if there are too
    /// few arguments, the mode is not "update.run", or either path is blank or fails
    /// IsAbsolutePath.
    /// </summary>
    void UpdateRun(object sender, ElapsedEventArgs e) {
        if (args.Length < 3) {
            ChangeScreen();
            return;
        }
        string mode = args[0];
        string updaterFile = args[1];
        string softFile = args[2];
        string hash = "";
        if (args.Length >= 4) {
            hash = args[3];
        }

        if (mode != "update.run") {
            ChangeScreen();
            return;
        }

        // 各ファイル名チェック
        if (string.IsNullOrWhiteSpace(softFile) || string.IsNullOrWhiteSpace(updaterFile)) {
            ChangeScreen();
            return;
        }
        if (!IsAbsolutePath(softFile) || !IsAbsolutePath(updaterFile)) {
            ChangeScreen();
            return;
        }
        // If the target itself is missing there is nothing to relaunch, so only the dialog is
        // shown and the form closes. Later failures restart the target with "update.failed".
        if (!File.Exists(softFile)) {
            ErrorDialog("対象ソフトのファイルが見つかりません。", close:true);
            return;
        }
        if (!File.Exists(updaterFile)) {
            ErrorDialog("アップデータのファイルが見つかりません。", () => {
                ProgStart(softFile, "update.failed");
            });
            return;
        }

        // ハッシュチェック
        if (!string.IsNullOrWhiteSpace(hash)) {
            using (var fs = new FileStream(updaterFile, FileMode.Open, FileAccess.Read)) {
                var sha256 = SHA256.Create();
                var hashBytes = sha256.ComputeHash(fs);
                var hashString = BitConverter.ToString(hashBytes).Replace("-", "");
                if (hash.ToLower() != hashString.ToLower()) {
                    ErrorDialog("アップデート用のファイルのハッシュが指定されたものと一致しません。", () => {
                        ProgStart(softFile, "update.failed");
                    });
                    return;
                }
            }
        }

        string targetDir = Path.GetDirectoryName(softFile);
        // The name comes from the file's version resource, so renaming the file does not change
        // it. Names like "deczip64w.exe" match the pattern. For files that match, isDecArc is
        // true and the updater is given "/D=" plus the target directory. A file without a version
        // resource has no name and does not match.
        bool isDecArc = Regex.IsMatch(FileVersionInfo.GetVersionInfo(updaterFile).OriginalFilename ?? "", "^dec(cab|lha|zip)(64)?w?\\.exe$", RegexOptions.IgnoreCase);
        // A file whose name does not match must already sit in the target's directory. Otherwise
        // it is deleted and refused.
        if (!isDecArc && targetDir != Path.GetDirectoryName(updaterFile)) {
            FileDelete(updaterFile);
            ErrorDialog("このアップデートファイルは利用できません。\n詳しくは、ソフト名とバージョンを添えて作者へお問い合わせください。\nご不便をおかけして申し訳ありません。", () => {
                ProgStart(softFile, "update.failed");
            });
            return;
        }
        // For a matching updater whose target directory is C:\App, the argument is /D=C:\App. Any
        // other updater is started with no arguments.
        string updateParam = isDecArc ? "/D=" + targetDir : "";

        // 対象ソフトが起動していたら終了する
        this.Text = "プログラムの終了を大気中";
        // Polls until no running process has softFile as its main module path. DoEvents keeps the
        // hidden form pumping messages during the wait, which has no timeout.
        do {
            Thread.Sleep(1);
            Application.DoEvents();
        } while (CheckRunning(softFile));

        // アップデート
        this.Text = "アップデートを適用中";
        // Any exception while starting or waiting on the updater deletes the updater and
        // relaunches the target as failed.
        try {
            Process updateProc = new Process();
            updateProc.StartInfo.FileName = updaterFile;
            updateProc.StartInfo.Arguments = updateParam;
            updateProc.Start();
            updateProc.WaitForExit();
        } catch (Exception) {
            FileDelete(updaterFile);
            ErrorDialog("アップデートの適用に失敗しました。", () => {
                ProgStart(softFile, "update.failed");
            });
            return;
        }
        // The updater is deleted once it has exited. If the delete fails, that is ignored.
        FileDelete(updaterFile);

        // 更新履歴を開く
        DialogResult dr = MessageBox.Show(this, "アップデートが完了しました。\n更新履歴を開きますか？", "確認", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
        // help.chm takes precedence over the plain files. hh.exe gets the chm path and the
        // history.html topic inside it as one quoted argument. Otherwise the first existing file
        // among history.txt, history.html and docs\history.html is started directly.
        if (dr == DialogResult.Yes) {
            string helpFile = "";
            string helpParam = "";
            string helpChm = Path.Combine(targetDir, "help.chm");
            if (File.Exists(helpChm)) {
                helpFile = "hh.exe";
                helpParam = "\"" + helpChm + " ::/html/history.html\"";
            } else {
                string[] history = { Path.Combine(targetDir, "history.txt"),
                                        Path.Combine(targetDir, "history.html"),
                                        Path.Combine(targetDir, "docs", "history.html") };
                foreach (string h in history) {
                    if (File.Exists(h)) {
                        helpFile = h;
                        break;
                    }
                }
            }
            if (string.IsNullOrWhiteSpace(helpFile)) {
                // close:false lets the flow go on to relaunch the target even when the history
                // cannot be shown.
                ErrorDialog("更新履歴のファイルが見つかりません。", close:false);
            } else {
                this.Text = "更新履歴を閲覧中";
                try {
                    Process historyProc = new Process();
                    historyProc.StartInfo.FileName = helpFile;
                    if (!string.IsNullOrWhiteSpace(helpParam)) {
                        historyProc.StartInfo.Arguments = helpParam;
                    }
                    historyProc.Start();
                    // The form is hidden while the viewer runs, because WaitForExit blocks the UI
                    // thread until the viewer is closed.
                    this.Hide();
                    historyProc.WaitForExit();
                    this.Show();
                } catch {
                    ErrorDialog("更新履歴を開けませんでした。", close:false);
                }
            }
        }

        // ソフト起動と終了
        this.Text = "処理完了";
        Thread.Sleep(500);
        ProgStart(softFile, "update.finished");
        ChangeScreen();
    }
    /// <summary>
    /// Compares full paths case-insensitively. Processes whose MainModule cannot be read throw,
    /// leave filename empty and count as not matching.
    /// </summary>
    bool CheckRunning(string searchFileName) {
        searchFileName = searchFileName.ToLower();
        foreach (Process p in Process.GetProcesses()) {
            string filename = "";
            try {
                filename = p.MainModule.FileName;
            } catch { }
            if (filename.Length > 0 && searchFileName == filename.ToLower()) {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// An empty parameter starts the file with no arguments. A start failure shows an error but
    /// does not close the form.
    /// </summary>
    void ProgStart(string filename, string parameter = "") {
        try {
            if (parameter == "") {
                Process.Start(filename);
            } else {
                Process.Start(filename, parameter);
            }
        } catch {
            ErrorDialog("ソフトの起動に失敗しました。", close:false);
        }
    }
    void ChangeScreen() {
        closeFlag = true;
        this.Close();
    }

    /// <summary>
    /// Cancels any close not requested through ChangeScreen, so the user cannot dismiss the window
    /// while an update is in progress.
    /// </summary>
    void formClosing(object sender, FormClosingEventArgs e) {
        if (!closeFlag) {
            e.Cancel = true;
        }
    }
    /// <summary>
    /// Accepts only paths whose root has a drive letter and colon. C:\App\a.exe has root C:\ and
    /// passes, and C:a.exe also passes with root C:. \App\a.exe (root \) and UNC paths such as
    /// \\server\share\a.exe fail the StartsWith check.
    /// </summary>
    bool IsAbsolutePath(string path) {
        if (string.IsNullOrWhiteSpace(path)) {
            return false;
        }
        if (Path.IsPathRooted(path)) {
            string root = Path.GetPathRoot(path);
            return !(string.IsNullOrEmpty(root) || root.StartsWith(@"\") || root.Length < 2 || root[1] != ':');
        }
        return false;
    }
    /// <summary>
    /// Shows the warning, then runs action, which in this form relaunches the target as failed. It
    /// then closes the form unless close is false. The action runs before ChangeScreen ends the
    /// form.
    /// </summary>
    void ErrorDialog(string message, Action action = null, bool close = true) {
        MessageBox.Show(this, message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        if (action != null) {
            action();
        }
        if (close) {
            ChangeScreen();
        }
    }
    /// <summary>
    /// Returns true when the file is absent or has been deleted, and false if deletion throws. A
    /// locked file therefore never raises an exception here.
    /// </summary>
    bool FileDelete(string path) {
        if (!File.Exists(path)) {
            return true;
        }
        try {
            File.Delete(path);
        } catch {
            return false;
        }
        return true;
    }
}
