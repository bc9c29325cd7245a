/*
 * Runs an UpdatorForm, built from the command-line arguments, as the application's main window.
 */
using System;
using System.Windows.Forms;

class Program {
    [STAThread]
    static void Main(string[] args) {
        Application.Run(new UpdatorForm(args));
    }
}
