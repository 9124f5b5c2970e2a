/*
 * Starts the program by decoding the first command-line argument from Base64 and running
 * SirialForm with those bytes.
 */
namespace RemovableStorage {
    using System;
    using System.Windows.Forms;

    static class Program {
        /// <summary>
        /// エントリポイント
        /// </summary>
        /// <param name="args">管理画面の復号化キー(Base64)</param>
        [STAThread]
        static void Main(string[] args) {
            // Main throws before any window opens if there is no argument or it is not valid
            // Base64.
            Application.Run(new SirialForm(Convert.FromBase64String(args[0])));
        }
    }
}
