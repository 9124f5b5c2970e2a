/*
 * Watches Windows device-change messages for volumes; when a USB or SCSI disk gets a drive letter,
 * it finds the disk's Plug and Play device ID through WMI and shows a SelectSubmit dialog with the
 * product ID and serial number parsed from that ID. WndProc turns the message's lParam into
 * stDevBroadcastVolume to get the drive letter, then runs DeviceChangeProc through a delegate and
 * waits for it. On arrival, the dialog is offered only if three things hold: chkSecListFormOpen
 * decrypts the value from RsReg.getRegFormOpen to the expected string, no dialog is already open,
 * and the device differs from the one last recorded at that letter. Removal forgets the letter.
 * Static fields carry state between messages: blnView, blnPhysical (set during the WMI search and
 * handed to the dialog) and dictPrevID (keyed by drive letter).
 */
namespace RemovableStorage {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows.Forms;
    
    /// <summary>
    /// 画面
    /// </summary>
    public class SirialForm : Form {
        
        // デバイス変化時送信メッセージ
        private enum WM : uint {
            /// <summary>
            /// Only this message is inspected in WndProc; every other message goes straight to the
            /// base handler.
            /// </summary>
            WM_DEVICECHANGE = 0x0219,   // ハードウェアの構成が変わった
        }
        
        // イベントの種類
        public enum DBT : uint {
            /// <summary>
            /// WndProc acts only on arrival and remove-complete; the other codes are listed but
            /// pass through unhandled.
            /// </summary>
            DBT_DEVICEARRIVAL = 0x8000,         // システム上にデバイスが追加された
            DBT_DEVICEQUERYREMOVE = 0x8001,     // デバイスを削除します。[申請できます]
            DBT_DEVICEQUERYREMOVEFAILED = 0x8002,   // デバイスの削除が失敗しました
            DBT_DEVICEREMOVEPENDING = 0x8003,       // デバイスの削除が保留中です
            DBT_DEVICEREMOVECOMPLETE = 0x8004,      // デバイスが削除されました。
            DBT_DEVICETYPESPECIFIC = 0x8005,        // デバイス固有のイベント
            DBT_CUSTOMEVENT = 0x8006,               // ユーザー通知
        }
        
        /// <summary>
        /// SirialFormクラスで使用するデリゲート
        /// </summary>
        /// <param name="dbt"></param>
        /// <param name="txt"></param>
        public delegate void DelegateDeviceChange(DBT dbt, ref string txt);
        
        // デバイス情報
        private struct stDevBroadcastVolume {
            /// <summary>
            /// Read-only views of the marshalled fields; Flags widens the ushort field to uint.
            /// </summary>
            public uint Size { get {return size;} }
            public uint Devicetype { get {return devicetype;} }
            public uint Reserved { get {return reserved;} }
            public uint Unitmask { get {return unitmask;} }
            public uint Flags { get {return flags;} }

            // 以下のフィールドのレイアウトは
            // DEV_BROADCAST_VOLUME構造体とまったく同じです。
            private uint size;        // サイズ(DEV_BROADCAST_VOLUME構造体と同じ)
            private uint devicetype;  // デバイスタイプ(DBT_DEVTYP_VOLUMEのとき)
            private uint reserved;    // 予約領域
            private uint unitmask;    // 影響を受けるデバイス(ビットマスク)
            private ushort flags;     // フラグ

            /// <summary>
            /// Value of the header's device type when the header is a volume header; GetDriveLetter
            /// reads the unit mask only for this type.
            /// </summary>
            private const uint DBT_DEVTYP_VOLUME = 0x00000002;  // ボリューム
            
            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="obj">stDevBroadcastVolume構造体のオブジェクト</param>
            public stDevBroadcastVolume(stDevBroadcastVolume obj) : this() {
                // 自身のオブジェクトにコピー
                size = obj.size;
                // Every field but flags is copied, so a copy made here has flags 0.
                devicetype = obj.devicetype;
                reserved = obj.reserved;
                unitmask = obj.unitmask;
            }
            
            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="lParam">Windowsメッセージ受信時に渡されるパラメータ</param>
            public stDevBroadcastVolume(IntPtr lParam) : this() {
                // パラメータがnullのときは何もしない
                if (lParam != IntPtr.Zero) {
                    // Reads a whole DEV_BROADCAST_VOLUME-shaped block from lParam into a
                    // temporary, then copies its fields into this instance.
                    stDevBroadcastVolume dbv =
                        (stDevBroadcastVolume)Marshal.PtrToStructure(lParam, typeof(stDevBroadcastVolume));
                    // メッセージから取得したデバイス情報を自身のオブジェクトにセット
                    this.size = dbv.Size;
                    this.devicetype = dbv.Devicetype;
                    this.reserved = dbv.Reserved;
                    this.unitmask = dbv.Unitmask;
                    this.flags = dbv.flags;
                }
            }
            
            /// <summary>
            /// ドライブレター取得
            /// </summary>
            /// <returns>ドライブレター (例 A:)</returns>
            public string GetDriveLetter() {
                // A zero mask, or a header of another device type (whose bytes there hold no unit
                // mask), gives an empty string. This also happens when lParam was IntPtr.Zero,
                // because every field then stays 0.
                if (devicetype == DBT_DEVTYP_VOLUME && unitmask != 0) {
                    // The mask is widened to long so that negating it below gives the
                    // two's-complement value instead of wrapping as uint.
                    long bin = unitmask;
                    bin = (bin & -bin) - 1;     // 最下位ビットのみ取り出して-1
                    // Counting the bits below the lowest set bit gives its index. For example,
                    // unitmask 0x14 (bits 2 and 4) gives bin & -bin = 0x04, minus 1 = 0x03, two
                    // bits, so 'A' + 2 = "C:". Only the lowest letter is returned when several
                    // bits are set.
                    return ((char)('A' + count_bits(bin))).ToString() + ":";
                }
                return string.Empty;
            }
            
            /// <summary>
            /// ビット数を取得
            /// </summary>
            /// <param name="bits">ビット値</param>
            /// <returns>ビット数</returns>
            private long count_bits(long bits) {
                // Parallel bit count: it adds neighbouring 1-bit, 2-bit, 4-bit, 8-bit and then
                // 16-bit groups, so it counts the set bits of the low 32 bits. For example, 0x0F
                // yields 4.
                bits = (bits & 0x55555555) + ((bits >> 1) & 0x55555555);
                bits = (bits & 0x33333333) + ((bits >> 2) & 0x33333333);
                bits = (bits & 0x0f0f0f0f) + ((bits >> 4) & 0x0f0f0f0f);
                bits = (bits & 0x00ff00ff) + ((bits >> 8) & 0x00ff00ff);
                return (bits & 0x0000ffff) + ((bits >> 16) & 0x0000ffff);
            }
        }


        
        // ストレージ関連
        private class clsSrialID {
            /// <summary>
            /// Holds one identifier string; it stays null until something assigns it.
            /// </summary>
            public string strID { get; set ; }
            public bool Compare(string id) {
                // IDの比較
                if (string.Compare(strID, id) == 0) {
                    return true;
                }
                
                return false;
            }
        }
        
        // USBストレージID関連
        private class clsUsbStorageID {
            /// <summary>
            /// Markers around the product part of the second backslash-separated segment of a PNP
            /// device ID.
            /// </summary>
            private const string PRODUCT_ID_STR = "PROD_";
            private const string PRODUCT_ID_END = "&REV_";
            
            public clsSrialID Serial { get; set; }
            public clsSrialID Product { get; set; }
            public clsSrialID PNPDeviceID { get; set; }
            
            public clsUsbStorageID() {
                Serial = new clsSrialID();
                Product = new clsSrialID();
                PNPDeviceID = new clsSrialID();
            }

            /// <summary>
            /// Copies the strings into fresh clsSrialID holders, so the new object does not share
            /// holder objects with obj.
            /// </summary>
            public clsUsbStorageID(clsUsbStorageID obj) : this() {
                Serial.strID = obj.Serial.strID;
                Product.strID = obj.Product.strID;
                PNPDeviceID.strID = obj.PNPDeviceID.strID;
            }
            
            /// <summary>
            /// The PNP ID is stored as given, and product and serial are parsed from it right away.
            /// </summary>
            public clsUsbStorageID(string pnpDeviceID) : this() {
                PNPDeviceID.strID = pnpDeviceID;
                ConvertPnpDeviceIDToSerialNumber(pnpDeviceID);
            }
            
            ~clsUsbStorageID() {
                Serial = null;
                Product = null;
                PNPDeviceID = null;
            }
            
            public bool CompareUsbStorageID(string serialID, string productID, string pnpdeviceID) {
                // True if any one of the three IDs matches; the comparisons short-circuit from
                // left to right.
                return CompareSerialID(serialID) || CompareProductID(productID) || ComparePNPDeviceID(pnpdeviceID);
            }

            public bool CompareSerialID(string serialID) {
                return Serial.Compare(serialID);
            }
            
            public bool CompareProductID(string productID) {
                return Product.Compare(productID);
            }
            
            public bool ComparePNPDeviceID(string pnpDeviceID) {
                return PNPDeviceID.Compare(pnpDeviceID);
            }

            
            private void ConvertPnpDeviceIDToSerialNumber(string pnpDeiveID) {
                // The ID needs at least three backslash-separated parts, or the indexing below
                // throws. For example, "USBSTOR\DISK&VEN_V&PROD_P&REV_1.00\123ABC&0" gives product
                // "P" and serial "123ABC&0".
                var str = pnpDeiveID.Split("\\".ToCharArray());
                Product.strID = getProductID(str[1]);
                Serial.strID = str[2];
            }
            
            private string getProductID(string strValue) {
                var strIdentifier = String.Empty;
                
                try {
                    int intPos1 = 0;
                    int intPos2 = 0;
                    
                    // When "PROD_" is absent, IndexOf returns -1 and the start becomes 4.
                    intPos1 = strValue.IndexOf(PRODUCT_ID_STR);
                    intPos1 = intPos1 + PRODUCT_ID_STR.Length;
                    intPos2 = strValue.IndexOf(PRODUCT_ID_END);
                    
                    // When "&REV_" is absent or comes before the start, the length is negative and
                    // Substring throws; the catch turns that into an empty product ID.
                    strIdentifier = strValue.Substring(intPos1, intPos2 - intPos1);
                } catch {
                    strIdentifier = String.Empty;
                }
                
                return strIdentifier;
            }
        }


        // 復号化した値と比較する文字列
        private const string FORMOPNE_FLG = "CcaHakkendenSecureInfo";

        private IContainer components;

        /// <summary>
        /// Stays false while a SelectSubmit dialog is open, so that arrivals handled meanwhile do
        /// not open a second one.
        /// </summary>
        private static bool blnView;
        
        // USBストレージ情報保存用
        private static List<string> lstNowSecure;
        
        // PhysicalDriveのデバイスか
        private static bool blnPhysical;
        
        // 復号化キー
        private byte[] Viewer_cryptKey;
        
        // ドライブレターごとのストレージID保存用
        private static Dictionary<string, clsUsbStorageID> dictPrevID;

        [DllImport("getUsbStorId.dll", EntryPoint = "GetPndDeviceID", CharSet = CharSet.Auto)]
        private static extern bool GetPndDeviceID(char driveLetter, StringBuilder pndDeviceID, int nPndDeviceID);

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="cryptKey">復号化キー</param>
        public SirialForm(byte[] cryptKey) {
            InitializeComponent();
            // This key is used only to decrypt the value checked in chkSecListFormOpen.
            Viewer_cryptKey = cryptKey;
            blnView = true;
            // These collections are static, so constructing another form resets the state shared
            // with any earlier instance. The capacity of 26 matches the letters A to Z.
            lstNowSecure = new List<string>();
            dictPrevID = new Dictionary<string, clsUsbStorageID>(26);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SirialForm));
            this.SuspendLayout();
            // 
            // SirialForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(284, 24);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.ImeMode = ImeMode.On;
            this.MaximizeBox = false;
            this.Name = "SirialForm";
            this.Opacity = 0D;
            this.ShowInTaskbar = false;
            this.Text = "発見伝Select";
            this.WindowState = FormWindowState.Minimized;
            this.Load += new EventHandler(this.SirialForm_Load);
            this.ResumeLayout(false);
        }

        private void SirialForm_Load(object sender, EventArgs e) {
        }

        /// <summary>
        /// Windowsメッセージ処理
        /// </summary>
        /// <param name="m">メッセージ</param>
        protected override void WndProc(ref Message m) {
            WM msg = (WM)m.Msg;
            if (msg == WM.WM_DEVICECHANGE) {
                debugprint("WM_DEVICECHANGEきた");
                // For device-change messages, WParam carries the event code and LParam points to
                // the device header.
                DBT dbt = (DBT)m.WParam.ToInt32();
                if (dbt == DBT.DBT_DEVICEARRIVAL || dbt == DBT.DBT_DEVICEREMOVECOMPLETE) {
                    debugprint("    dbt値:" + dbt);
                    string strDevice = string.Empty;
                    // An IntPtr.Zero LParam leaves every field 0, so no drive letter is found.
                    stDevBroadcastVolume dbv = new stDevBroadcastVolume(m.LParam);
                    strDevice = dbv.GetDriveLetter();
                    debugprint("    strDevice=" + strDevice);

                    // ドライブレターとビットマスクのデバッグ出力
                    string strLine = "    ";
                    // Debug dump with 31 columns, one per unit-mask bit 0 to 30: first a header
                    // line of characters, then a line of 0s and 1s.
                    for (int i = 0; i < 31; i++) {
                        strLine = strLine + (char)('A' + i);
                    }
                    debugprint(strLine);
                    strLine = "    ";
                    for (int i = 0; i < 31; i++) {
                        strLine += (dbv.Unitmask & (1 << i)) != 0 ? "1" : "0";
                    }
                    debugprint(strLine);

                    // Processing continues even without a letter. The WMI search can then still
                    // return a physical-drive ID, and the empty string becomes a dictPrevID key.
                    if (string.IsNullOrEmpty(strDevice)) {
                        debugprint("    このイベントではドライブレターが取得できなかった");
                    }

                    DelegateDeviceChange deviceChange = new DelegateDeviceChange(DeviceChangeProc);
                    debugprint("    DeviceChangeProc()呼び出し");
                    // BeginInvoke runs DeviceChangeProc on a thread-pool thread. EndInvoke blocks
                    // until it finishes and copies back the ref string, so WndProc does not return
                    // before processing ends.
                    IAsyncResult ar = deviceChange.BeginInvoke(dbt, ref strDevice, null, string.Empty);
                    deviceChange.EndInvoke(ref strDevice, ar);
                    debugprint("    DeviceChangeProc()呼び出し終了");
                }
            }
            // Called after the handling above, so default processing still happens for every
            // message.
            base.WndProc(ref m);
        }

        /// <summary>
        /// デバイス変化時の処理
        /// </summary>
        /// <param name="dbt">イベントの種類</param>
        /// <param name="txt">ドライブレター</param>
        private void DeviceChangeProc(DBT dbt, ref string txt) {
            List<string> strList = new List<string>();
            switch (dbt) {
            case DBT.DBT_DEVICEARRIVAL:
                debugprint("        DeviceChangeProc(): 管理画面は開いているか" + chkSecListFormOpen());
                // The check decrypts a value on every arrival; when it fails, no WMI lookup is
                // made.
                if (!chkSecListFormOpen()) {
                    break;
                }
                // Cleared first, so a value left from an earlier arrival is not passed to this
                // dialog.
                blnPhysical = false;
                debugprint("        DeviceChangeProc(): USBStorageSerials()呼び出し。txt=" + txt);
                strList = USBStorageSerials(txt);
                debugprint("        DeviceChangeProc(): USBStorageSerials()呼んだ");
                debugprint("        DeviceChangeProc(): blnView=" + blnView + " strList.Count=" + strList.Count);
                // An empty list means no PNP ID was found or the same device was already recorded
                // at this letter.
                if (!blnView || strList.Count == 0) {
                    break;
                }
                // The dialog is modal on this worker thread; blnView is restored to true after it
                // closes, whatever the result.
                using (SelectSubmit frmSubmit = new SelectSubmit(strList)) {
                    blnView = false;
                    frmSubmit.BlnPhysical = blnPhysical;
                    if (frmSubmit.ShowDialog() == DialogResult.OK) {
                        frmSubmit.Dispose();
                    }
                    blnView = true;
                }
                break;
            case DBT.DBT_DEVICEREMOVECOMPLETE:
                // Forgetting the letter means the next arrival there counts as new, even for the
                // same device.
                DelUSBStorageSerials(txt);
                break;
            }
        }

        /// <summary>
        /// ドライブレターからUSBストレージの製品IDとシリアル番号を取得
        /// </summary>
        /// <param name="driveLetter">ドライブレター</param>
        /// <returns>製品ID、シリアル番号のリスト</returns>
        private List<string> USBStorageSerials(string driveLetter) {
            List<string> lstResult = new List<string>();
            // The shared list is emptied on each call; it is returned below only on the not-found
            // path.
            lstNowSecure.Clear();
            bool blnNew = true;
            string strPNPDeviceID = USBSerialFromDriveLetter(driveLetter);
            if (string.IsNullOrEmpty(strPNPDeviceID)) {
                debugprint("            USBStorageSerials() - pndDeviceIdFromDriveLetterが空なので終了");
                return lstNowSecure;
            }
            // The ID is upper-cased so that comparisons with earlier stored IDs do not depend on
            // letter case.
            strPNPDeviceID = strPNPDeviceID.ToUpper();
            clsUsbStorageID usbID = new clsUsbStorageID(strPNPDeviceID);
            if (dictPrevID.ContainsKey(driveLetter)) {
                // A different device at the same letter replaces the stored entry and is reported
                // as new.
                if (dictPrevID[driveLetter].ComparePNPDeviceID(usbID.PNPDeviceID.strID)) {
                    // 前回と同じデバイス
                    blnNew = false;
                } else {
                    dictPrevID[driveLetter] = usbID;
                }
            } else {
                dictPrevID.Add(driveLetter, usbID);
            }
            if (blnNew) {
                // Product first, then serial; SelectSubmit receives the list in this order.
                lstResult.Add(dictPrevID[driveLetter].Product.strID);
                lstResult.Add(dictPrevID[driveLetter].Serial.strID);
            }
            return lstResult;
        }

        /// <summary>
        /// 削除されたUSBストレージの情報を破棄
        /// </summary>
        /// <param name="driveLetter">ドライブレター</param>
        /// <returns>結果</returns>
        private bool DelUSBStorageSerials(string driveLetter) {
            // Returns false when nothing was recorded for the letter.
            return dictPrevID.Remove(driveLetter);
        }

        /// <summary>
        /// 管理画面が開いているかチェック
        /// </summary>
        /// <returns>開いていればtrue</returns>
        private bool chkSecListFormOpen() {
            // Starts true; each failed step below sets it to false.
            bool blnResult = true;
            byte[] bytEncrypted = new byte[0];
            byte[] bytDecrypted = new byte[0];
            char[] chrValue = null;
            try {
                bytEncrypted = RsReg.getRegFormOpen();
                // On a failed decryption a message is shown, but the conversion and comparison
                // below still run.
                if (!SelectCommon.g_getDecryption(Viewer_cryptKey, bytEncrypted, ref bytDecrypted)) {
                    MessageBox.Show("復号化失敗", "発見伝Select", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    blnResult = false;
                }
                // The decrypted bytes are decoded as UTF-8 before the comparison.
                chrValue = SelectCommon.g_getBytToChr(bytDecrypted, SelectCommon.CONV_CHR.CONV_UTF8);
                string strValue = new string(chrValue);
                if (strValue.CompareTo(FORMOPNE_FLG) != 0) {
                    blnResult = false;
                }
            } catch {
                // Any exception from reading, decrypting or converting shows a message and reports
                // the screen as closed.
                MessageBox.Show("起動チェック失敗", "発見伝Select", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                blnResult = false;
            }
            return blnResult;
        }

        /// <summary>
        /// ドライブレターからsirial番号を取得
        /// </summary>
        /// <param name="strDriveLetter">ドライブレター</param>
        /// <returns>sirial番号(PNPDeviceID)</returns>
        private string USBSerialFromDriveLetter(string strDriveLetter) {
            debugprint("USBSerialFromDriveLetter() start");
            string strPhysicalPNPDeviceID = null;
            // Only disks whose InterfaceType is USB or SCSI are searched.
            using (ManagementObjectSearcher mojWMISeacher = new ManagementObjectSearcher(
                "root\\CIMV2", "SELECT * FROM Win32_DiskDrive Where InterfaceType='USB' or InterfaceType='SCSI'")) {
                ManagementObjectCollection mocDiskDrives = mojWMISeacher.Get();
                debugprint(" - mocDiskDrives.count = " + mocDiskDrives.Count);
                foreach (ManagementObject moj in mocDiskDrives) {
                    string strDriveDeviceID = moj.GetPropertyValue("DeviceID").ToString();
                    debugprint(" -      strDriveDeviceID = " + strDriveDeviceID);
                    
                    // The same searcher is reused: each Get after QueryString changes runs the new
                    // query, which here lists the partitions of this disk.
                    mojWMISeacher.Query.QueryString = "ASSOCIATORS OF {Win32_DiskDrive.DeviceID="
                        + @"'" + strDriveDeviceID + @"'} WHERE AssocClass = Win32_DiskDriveToDiskPartition";
                    debugprint(" -      mojWMISeacher.Query.QueryString = " + mojWMISeacher.Query.QueryString);
                    ManagementObjectCollection mocPartitions = mojWMISeacher.Get();
                    debugprint(" -      mocPartitions.count = " + mocPartitions.Count);
                    
                    if (mocPartitions.Count == 0) {
                        // パーティションがなければPHYSICALDRIVEを含むか判定
                        blnPhysical = strDriveDeviceID.Contains("PHYSICALDRIVE");
                        
                        debugprint(" -      このフラグ = " + blnPhysical.ToString() + " →次");
                    }
                    
                    foreach (ManagementObject mojPartition in mocPartitions) {
                        string strPartitionDeviceID = mojPartition.GetPropertyValue("DeviceID").ToString();
                        
                        // Next level of the chain: the logical disks on this partition, whose
                        // DeviceID has the form "E:".
                        mojWMISeacher.Query.QueryString = "ASSOCIATORS OF {Win32_DiskPartition.DeviceID="
                            + @"'" + strPartitionDeviceID + @"'} WHERE AssocClass = Win32_LogicalDiskToPartition";
                        debugprint(" -      mojWMISeacher.Query.QueryString = " + mojWMISeacher.Query.QueryString);
                        ManagementObjectCollection mocLogicalDisks = mojWMISeacher.Get();
                        debugprint(" -      mocLogicalDisks.Count = " + mocLogicalDisks.Count);
                        
                        if (mocLogicalDisks.Count != 0) {
                            foreach (ManagementObject mojLogicalDisk in mocLogicalDisks) {
                                string strLogicalDeviceID = mojLogicalDisk.GetPropertyValue("DeviceID").ToString();
                                // The returned ID belongs to the outer disk, not to the logical
                                // disk or the partition.
                                string strPNPDeviceID = moj.GetPropertyValue("PNPDeviceID").ToString();
                                
                                debugprint(" -      strLogicalDeviceID = " + strLogicalDeviceID + ", strDriveLetter = " + strDriveLetter);
                                // An exact, case-sensitive match with the letter from
                                // GetDriveLetter, for example "E:"; the first match ends the whole
                                // search.
                                if (strLogicalDeviceID == strDriveLetter) {
                                    debugprint(" -      見つけた。これを返す" + strPNPDeviceID);
                                    return strPNPDeviceID;
                                }
                                
                                // This branch runs from version 6.2 on. There, the first disk
                                // whose PNP ID does not end in '0' and whose DeviceID contains
                                // PHYSICALDRIVE is kept, and returned when no disk has the letter
                                // asked for. An empty PNP ID makes Substring throw.
                                if (Environment.OSVersion.Version >= new Version(6, 2)) {
                                    // PNPDeviceIDの末尾が0以外のとき
                                    if (strPNPDeviceID.Substring(strPNPDeviceID.Length - 1, 1) != "0") {
                                        // PHYSICALDRIVEを含むなら、ドライブレターの一致するディスクがないときにこれを返す
                                        if (strDriveDeviceID.Contains("PHYSICALDRIVE") && strPhysicalPNPDeviceID == null) {
                                            strPhysicalPNPDeviceID = strPNPDeviceID;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            // Reached only when no logical disk matched. A kept physical-drive ID is then
            // returned, and blnPhysical tells the dialog so.
            if (strPhysicalPNPDeviceID != null) {
                blnPhysical = true;
                debugprint(" -      見つけた。これを返す" + strPhysicalPNPDeviceID);
                return strPhysicalPNPDeviceID;
            }
            
            // Empty result means no USB or SCSI disk matched, nor was one kept above. The caller
            // then skips the dialog.
            debugprint(" -      見つからず");
            return string.Empty;
        }

        /// <summary>
        /// デバッグ出力
        /// </summary>
        /// <param name="msg">メッセージ</param>
        private void debugprint(string msg) {
        }
    }
}
