/*
 * Runs an update hand-off from a hidden window, started on the UI thread by a one-shot timer once
 * the form exists. The arguments give an operation, an updater file, a base program file and an
 * optional SHA-256 hash, all resolved against the current directory. After its checks it waits
 * until no process with the base program's file name is running, then runs the updater to
 * completion and offers the change history. At the end it relaunches the base program with
 * update.finished, or with update.failed after most errors. Every exit path goes through
 * change_screen, and the form closes only after that sets close_flag.
 */
using System;
using System.IO;
using System.Timers;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Diagnostics;

class updatorForm : Form {
  /// <summary>
  /// Static, so it is shared by every instance; it fires once, 100 ms after timer_start enables it.
  /// </summary>
  private static System.Timers.Timer timer = new System.Timers.Timer();
  string[] args;
  /// <summary>
  /// Stays false until change_screen runs, so formClosing cancels any other close request.
  /// </summary>
  bool close_flag = false;

  public updatorForm(string[] args) {
    this.args = args;
    this.FormClosing += new FormClosingEventHandler(formClosing);
    Opacity = 0;
    ControlBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    this.Text = "作業中";
    timer_start();
  }

  void timer_start() {
    timer.Interval = 100;
    timer.Elapsed += new ElapsedEventHandler(update_run);
    // Raises Elapsed on the form's UI thread, so update_run can show dialogs and change Text
    // directly.
    timer.SynchronizingObject = this;
    timer.AutoReset = false;
    timer.Enabled = true;
  }

  void update_run(object sender, ElapsedEventArgs e) {
    // Expected order: operation, updater file, base program file, optional hash.
    if(args.Length < 3) {
      change_screen();
      return;
    }
    string currentDir = Directory.GetCurrentDirectory() + @"\";
    string operation = args[0];
    string updatorProg = args[1];
    string baseProg = args[2];
    string hash = "";
    if(args.Length >= 4) {
      hash = args[3];
    }

    if(operation != "update.run") {
      change_screen();
      return;
    }
    if(!File.Exists(currentDir + baseProg)) {
      MessageBox.Show(this, "対象ソフトのファイルが見つかりません。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      change_screen();
      return;
    }
    if(!File.Exists(currentDir + updatorProg)) {
      MessageBox.Show(this, "アップデータのファイルが見つかりません。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      ProgStart(currentDir + baseProg, "update.failed");
      change_screen();
      return;
    }

    if(hash != "") {
      // The hash is the hex SHA-256 of the updater with dashes removed, and it is compared to the
      // given hash case-insensitively.
      using(FileStream fs = new FileStream(updatorProg, FileMode.Open, FileAccess.Read)) {
        string comp = BitConverter.ToString(SHA256.Create().ComputeHash(fs)).Replace("-", "");
        if(hash.ToLower() != comp.ToLower()) {
          MessageBox.Show("アップデート用のファイルのハッシュが指定されたものと一致しません。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
          ProgStart(currentDir + baseProg, "update.failed");
          change_screen();
          return;
        }
      }
    }

    this.Text = "プログラムの終了を大気中";
    // Polls until CheckRunning finds no process with the base file name, and DoEvents keeps the
    // window responsive meanwhile.
    do {
      System.Threading.Thread.Sleep(1);
      Application.DoEvents();
    } while(CheckRunning(baseProg));

    this.Text = "アップデートを適用中";
    try {
      Process p = Process.Start(currentDir + updatorProg);
      p.WaitForExit();
    }catch{
      MessageBox.Show(this, "アップデートの適用に失敗しました。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      ProgStart(currentDir + baseProg, "update.failed");
      change_screen();
      return;
    }
    try {
      // A leftover updater file is tolerated, since any delete error is ignored.
      File.Delete(currentDir + updatorProg);
    }catch{}

    if(MessageBox.Show(this, "アップデートが完了しました。\n更新履歴を開きますか？", "確認", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
      String helpFile, historyFile;
      // The first match wins: help.chm opened by hh.exe at its history page, else history.txt,
      // else history.html.
      if(File.Exists(currentDir + "help.chm")) {
        helpFile = "hh.exe";
        historyFile = String.Format("\"{0}{1} {2}\"", currentDir, "help.chm", "::/html/history.html");
      }else if(File.Exists(currentDir + "history.txt")) {
        helpFile = currentDir + "history.txt";
        historyFile = "";
      }else if(File.Exists(currentDir + "history.html")) {
        helpFile = currentDir + "history.html";
        historyFile = "";
      }else{
        helpFile = "";
        historyFile = "";
      }
      if(helpFile == "") {
        MessageBox.Show(this, "更新履歴のファイルが見つかりません。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }else{
        this.Text = "更新履歴を閲覧中";
        try {
          Process p = new Process();
          p.StartInfo.FileName = helpFile;
          if(historyFile != "") {
            p.StartInfo.Arguments = historyFile;
          }
          p.Start();
          // The form is hidden while the viewer is open and shown again after the viewer exits.
          this.Hide();
          p.WaitForExit();
          this.Show();
        }catch{
          MessageBox.Show(this, "更新履歴を開けませんでした。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
      }
    }

    this.Text = "処理完了";
    System.Threading.Thread.Sleep(500);
    ProgStart(currentDir + baseProg, "update.finished");
    change_screen();
  }

  //終了チェックメソッド
  bool CheckRunning(string searchFileName)
  {
    //小文字に
    searchFileName = searchFileName.ToLower();

    foreach(Process p in Process.GetProcesses())
    {
      //フルパスを取得する
      //取得に失敗した時は""を返す
      string path;
      try{
        // Throws for processes whose modules can't be read, and the empty path makes the loop skip
        // those.
        path = p.MainModule.FileName;
      }catch{
        path = "";
      }

      //パスが取れた時
      if (path.Length > 0) {
        //ファイル名を取得する
        path = Path.GetFileName(path);
        // Only file names are compared, so a program with the same name in any folder counts as
        // running.
        if (searchFileName == path.ToLower())
        {
          return true;
        }
      }
    }

    return false;
  }

  void ProgStart(string filename, string parameter = "") {
    try {
      // An empty parameter starts the program without arguments.
      if(parameter == "") {
        Process p = Process.Start(filename);
      }else{
        Process p = Process.Start(filename, parameter);
      }
    }catch{
      MessageBox.Show("ソフトの起動に失敗しました。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }
    return;
  }

  void change_screen() {
    close_flag = true;
    Close();
  }

  void formClosing(object sender, FormClosingEventArgs e) {
    if(!close_flag) {
      e.Cancel = true;
    }
  }
}
