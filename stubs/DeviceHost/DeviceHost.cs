// Stand-in for Windows' device broadcast and for the management screen (another program), neither
// of which exists off Windows. It runs the real program's entry point in this process, with the
// same arguments (the Base64 crypt key), and reads commands on standard input, one a line:
//   open                   writes the management screen's open flag, encrypted with the key
//   close                  writes the flag of a closed management screen
//   plug E: <PNPDeviceID>  adds a USB disk to the WMI stand-in's table, then sends the arrival
//   unplug E:              removes that disk from the table, then sends the removal
namespace RemovableStorage.Stubs {
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.Win32;

    public static class DeviceHost {
        // The WMI stand-in's table of attached disks
        public const string DISK_TABLE = "WMI_DISK_TABLE";

        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVTYP_VOLUME = 2;

        static void Main(string[] args) {
            if (Environment.GetEnvironmentVariable(DISK_TABLE) == null) {
                Environment.SetEnvironmentVariable(DISK_TABLE, Path.GetTempFileName());
            }
            byte[] key = Convert.FromBase64String(args[0]);
            Thread program = Start(args);
            SirialForm form = (SirialForm)WaitForForm(f => f is SirialForm && f.IsHandleCreated);
            string line;
            while (program.IsAlive && (line = Console.ReadLine()) != null) {
                string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                switch (words.FirstOrDefault()) {
                case "open":
                    WriteFormOpen(key, null, OpenFlagText());
                    break;
                case "close":
                    WriteFormOpen(key, null, "closed");
                    break;
                case "plug":
                    Plug(form, words[1], words[2]);
                    break;
                case "unplug":
                    Unplug(form, words[1]);
                    break;
                }
            }
            form.BeginInvoke(new MethodInvoker(form.Close));
            program.Join();
        }

        /// <summary>Runs the program's entry point on a UI thread of its own.</summary>
        public static Thread Start(string[] args) {
            Thread program = new Thread(() => typeof(SirialForm).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            program.SetApartmentState(ApartmentState.STA);
            program.IsBackground = true;
            program.Start();
            return program;
        }

        /// <summary>The first open form that matches, once there is one.</summary>
        public static Form WaitForForm(Func<Form, bool> match) {
            for (int i = 0; i < 200; i++) {
                try {
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
                    if (form != null) {
                        return form;
                    }
                } catch (InvalidOperationException) {
                    // OpenForms changed while it was read
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("no such form opened");
        }

        /// <summary>The text whose encryption marks the management screen open: SirialForm's own.</summary>
        public static string OpenFlagText() {
            return (string)typeof(SirialForm).GetField("FORMOPNE_FLG", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>Writes the flag as the management screen does: the IV, then AES-CBC/PKCS7 of the UTF-8 text.</summary>
        public static void WriteFormOpen(byte[] key, byte[] iv, string text) {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            using (Aes aes = Aes.Create())
            using (RegistryKey reg = Registry.CurrentUser.CreateSubKey("Software\\RemovableStorage")) {
                iv = iv ?? aes.IV;
                using (ICryptoTransform encryptor = aes.CreateEncryptor(key, iv)) {
                    reg.SetValue("FormOpen", iv.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray(), RegistryValueKind.Binary);
                }
            }
        }

        public static IAsyncResult Plug(SirialForm form, string letter, string pnpDeviceID) {
            string table = Environment.GetEnvironmentVariable(DISK_TABLE);
            int drive = File.ReadAllLines(table).Length + 1;
            File.AppendAllText(table, "\\\\.\\PHYSICALDRIVE" + drive + " USB " + pnpDeviceID + " " + letter + "\n");
            return Send(form, SirialForm.DBT.DBT_DEVICEARRIVAL, letter);
        }

        public static IAsyncResult Unplug(SirialForm form, string letter) {
            string table = Environment.GetEnvironmentVariable(DISK_TABLE);
            File.WriteAllLines(table, File.ReadAllLines(table).Where(line => !line.Split(' ').Skip(3).Contains(letter)).ToArray());
            return Send(form, SirialForm.DBT.DBT_DEVICEREMOVECOMPLETE, letter);
        }

        /// <summary>
        /// Sends WM_DEVICECHANGE with a DEV_BROADCAST_VOLUME for the letter into SirialForm's WndProc
        /// on its UI thread. It returns at once: the program may be showing a dialog until it ends.
        /// </summary>
        public static IAsyncResult Send(SirialForm form, SirialForm.DBT dbt, string letter) {
            return form.BeginInvoke(new MethodInvoker(() => {
                IntPtr lParam = Marshal.AllocHGlobal(20);
                try {
                    Marshal.WriteInt32(lParam, 0, 20);                      // size
                    Marshal.WriteInt32(lParam, 4, DBT_DEVTYP_VOLUME);       // devicetype
                    Marshal.WriteInt32(lParam, 8, 0);                       // reserved
                    Marshal.WriteInt32(lParam, 12, 1 << (letter[0] - 'A'));   // unitmask
                    Marshal.WriteInt32(lParam, 16, 0);                      // flags and padding
                    Message m = Message.Create(form.Handle, WM_DEVICECHANGE, (IntPtr)(int)dbt, lParam);
                    typeof(SirialForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { m });
                } finally {
                    Marshal.FreeHGlobal(lParam);
                }
            }));
        }
    }
}
