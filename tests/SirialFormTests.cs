namespace RemovableStorage.Tests {
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using RemovableStorage.Stubs;
    using Xunit;

    /// <summary>
    /// Each test starts the program through its entry point, as the device host does, and plugs disks
    /// through the host's delivery code into SirialForm's WndProc.
    /// </summary>
    public class SirialFormTests : IDisposable {
        private const string FLASH = "USBSTOR\\DISK&VEN_ABC&PROD_FLASH&REV_1.00\\123456&0";
        /// <summary>
        /// Sixteen bytes 1 to 16, an AES-128 key, passed to the program as Base64 just as the
        /// device host passes its argument.
        /// </summary>
        private static readonly byte[] KEY = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        /// <summary>
        /// A fixed IV keeps each written flag the same from run to run; WriteFormOpen would
        /// otherwise take Aes.Create's random one.
        /// </summary>
        private static readonly byte[] IV = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();

        private readonly string table = Path.GetTempFileName();
        private readonly Thread program;
        private readonly SirialForm form;

        public SirialFormTests() {
            Environment.SetEnvironmentVariable(DeviceHost.DISK_TABLE, table);
            // The false argument lets this pass when the key is absent; deleting it leaves no
            // Submit entry from an earlier test for Submitted to find.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\RemovableStorage", false);
            // Written before the program starts, as the open command would, so arrivals find the
            // management screen open.
            DeviceHost.WriteFormOpen(KEY, IV, DeviceHost.OpenFlagText());
            program = DeviceHost.Start(new[] { Convert.ToBase64String(KEY) });
            form = (SirialForm)DeviceHost.WaitForForm(f => f is SirialForm && f.IsHandleCreated);
        }

        public void Dispose() {
            // Closes the form, and any dialog that a failed test left in front of it, until Main returns.
            for (int i = 0; i < 100 && program.IsAlive; i++) {
                try {
                    // ToArray takes a snapshot, because closing forms changes OpenForms while it
                    // is walked.
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToArray()) {
                        open.BeginInvoke(new MethodInvoker(open.Close));
                    }
                } catch (InvalidOperationException) {
                    // OpenForms changed while it was read, or a form closed meanwhile
                }
                program.Join(100);
            }
            Assert.False(program.IsAlive, "Main did not return after its form closed");
            File.Delete(table);
        }

        /// <summary>The next open window other than SirialForm and the one given.</summary>
        private static Form WaitForDialog(Form previous = null) {
            // Skipping the previous form keeps a message that is still closing from being found a
            // second time.
            return DeviceHost.WaitForForm(f => !(f is SirialForm) && f != previous && f.Visible);
        }

        private static void Finished(IAsyncResult delivery) {
            // The delivery completes only when WndProc returns, which it does not while a modal
            // dialog is in front, hence the ten-second wait.
            Assert.True(delivery.AsyncWaitHandle.WaitOne(10000), "WndProc is still busy: a dialog is open");
        }

        private static SelectSubmit Submit(string productID, string serial, bool blnPhysical) {
            SelectSubmit dialog = Assert.IsType<SelectSubmit>(WaitForDialog());
            string text = string.Join("\n", dialog.Controls.OfType<Label>().Select(l => l.Text));
            // A newline is appended after the last label, so each expected line must match a whole
            // label through its end and a longer value fails.
            Assert.Contains("製品ID: " + productID + "\n", text + "\n");
            Assert.Contains("シリアル番号: " + serial + "\n", text + "\n");
            Assert.Equal(blnPhysical, dialog.BlnPhysical);
            return dialog;
        }

        private static void Press(SelectSubmit dialog, IAsyncResult delivery, bool submit) {
            IButtonControl button = submit ? dialog.AcceptButton : dialog.CancelButton;
            // The click runs on the program's UI thread; the test thread then waits for the
            // blocked WndProc to return.
            dialog.Invoke(new MethodInvoker(button.PerformClick));
            Finished(delivery);
        }

        private static void CloseMessage(string text, IAsyncResult delivery, int count) {
            Form message = null;
            for (int i = 0; i < count; i++) {
                message = WaitForDialog(message);
                // The message text is read from the dialog's private msgbox_text field by
                // reflection.
                Assert.Equal(text, message.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(message));
                message.Invoke(new MethodInvoker(message.Close));
            }
            Finished(delivery);
        }

        private static RegistryKey Submitted(string serial) {
            return Registry.CurrentUser.OpenSubKey("Software\\RemovableStorage\\Submit\\" + serial);
        }

        [Fact]
        public void StartRunsHiddenFormWithIconAndReturnsOnClose() {
            Assert.Equal(new System.Drawing.Size(16, 16), form.Icon.Size);
            Assert.False(form.ShowInTaskbar);
            Assert.Equal(0D, form.Opacity);
            // Dispose closes the form and checks that Main returns.
        }

        [Fact]
        public void ArrivalOpensDialogAndSubmitStoresDevice() {
            // The table is empty, so Plug names this disk PHYSICALDRIVE1 with partition E:.
            IAsyncResult delivery = DeviceHost.Plug(form, "E:", FLASH);
            Press(Submit("FLASH", "123456&0", false), delivery, true);
            using (RegistryKey key = Submitted("123456&0")) {
                Assert.Equal("FLASH", key.GetValue("ProductID"));
                Assert.Equal(0, key.GetValue("Physical"));
            }
        }

        [Fact]
        public void CancelStoresNothingAndOnlyRemovalLetsTheSameDeviceOpenAgain() {
            IAsyncResult delivery = DeviceHost.Plug(form, "E:", FLASH);
            Press(Submit("FLASH", "123456&0", false), delivery, false);
            // OpenSubKey gives null for a missing key, so a cancel leaves no Submit entry.
            Assert.Null(Submitted("123456&0"));

            // The same device again on the same letter, without a removal: nothing opens.
            Finished(DeviceHost.Send(form, SirialForm.DBT.DBT_DEVICEARRIVAL, "E:"));

            Finished(DeviceHost.Unplug(form, "E:"));
            delivery = DeviceHost.Plug(form, "E:", FLASH);
            Press(Submit("FLASH", "123456&0", false), delivery, false);
        }

        [Fact]
        public void ManagementScreenClosedUndecryptableOrUnreadableOpensNothing() {
            // The table is written directly, so every arrival below finds the disk without a
            // second Plug.
            File.WriteAllText(table, "\\\\.\\PHYSICALDRIVE1 USB " + FLASH + " E:\n");

            DeviceHost.WriteFormOpen(KEY, IV, "closed");
            Finished(DeviceHost.Send(form, SirialForm.DBT.DBT_DEVICEARRIVAL, "E:"));

            // chkSecListFormOpen runs twice on each arrival, so each message shows twice.
            DeviceHost.WriteFormOpen(KEY.Reverse().ToArray(), IV, DeviceHost.OpenFlagText());
            // A reversed key encrypts the flag differently from the program's key, so decryption
            // fails.
            CloseMessage("復号化失敗", DeviceHost.Send(form, SirialForm.DBT.DBT_DEVICEARRIVAL, "E:"), 2);

            // With the whole key gone the flag cannot be read at all.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\RemovableStorage");
            CloseMessage("起動チェック失敗", DeviceHost.Send(form, SirialForm.DBT.DBT_DEVICEARRIVAL, "E:"), 2);
        }

        [Fact]
        public void WmiFindsScsiDiskNotIdeAndPartitionlessDiskSetsPhysical() {
            string[] disks = {
                "\\\\.\\PHYSICALDRIVE1 USB USBSTOR\\DISK&VEN_ABC&PROD_EMPTY&REV_1.00\\111&0",
                "\\\\.\\PHYSICALDRIVE2 IDE IDE\\DISKHDD\\222&0 F:",
                "\\\\.\\PHYSICALDRIVE3 SCSI SCSI\\DISK&VEN_XYZ&PROD_CARD&REV_2.00\\333&0 G:",
            };
            File.WriteAllLines(table, disks);
            // F: lies on the IDE disk; the delivery finishing shows that no dialog opened.
            Finished(DeviceHost.Send(form, SirialForm.DBT.DBT_DEVICEARRIVAL, "F:"));

            // A USB disk whose PNP ID doesn't end in '0', listed before G:'s disk, is not taken for G:
            // (the lookup's 6.2-or-higher branch; OSVersion here is the Linux kernel's).
            File.WriteAllLines(table, disks.Take(2).Concat(new[] {
                "\\\\.\\PHYSICALDRIVE4 USB USBSTOR\\DISK&VEN_ABC&PROD_LUN1&REV_1.00\\444&1 H:",
            }).Concat(disks.Skip(2)));
            IAsyncResult delivery = DeviceHost.Send(form, SirialForm.DBT.DBT_DEVICEARRIVAL, "G:");
            // G: lies on the SCSI disk, so the dialog offers a physical drive and Physical is
            // stored as 1.
            Press(Submit("CARD", "333&0", true), delivery, true);
            using (RegistryKey key = Submitted("333&0")) {
                Assert.Equal(1, key.GetValue("Physical"));
            }

            // F: is on no USB or SCSI disk: then that disk is taken, as a physical drive.
            delivery = DeviceHost.Send(form, SirialForm.DBT.DBT_DEVICEARRIVAL, "F:");
            Press(Submit("LUN1", "444&1", true), delivery, false);
        }

        [Fact]
        public void PnpDeviceIDWithoutRevisionGivesEmptyProductID() {
            // Without a REV segment the product ID is expected to be empty, while the serial is
            // unchanged.
            IAsyncResult delivery = DeviceHost.Plug(form, "E:", "USBSTOR\\DISK&VEN_ABC&PROD_FLASH\\123456&0");
            Press(Submit("", "123456&0", false), delivery, false);
        }
    }
}
