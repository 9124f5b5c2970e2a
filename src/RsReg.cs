/*
 * Shares state with the management screen through the registry. The program reads an encrypted
 * open flag from FormOpen and writes each submitted device under Submit, keyed by serial number.
 */
namespace RemovableStorage {
    using Microsoft.Win32;

    /// <summary>
    /// 管理画面と共有するレジストリ (HKEY_CURRENT_USER\Software\RemovableStorage)
    /// </summary>
    public static class RsReg {
        private const string REG_KEY = "Software\\RemovableStorage";

        /// <summary>
        /// 管理画面が書き込んだ起動フラグを取得
        /// </summary>
        /// <returns>暗号化された起動フラグ</returns>
        public static byte[] getRegFormOpen() {
            // 読めないときの例外は呼び出し元で処理する
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_KEY)) {
                // If the key is missing, OpenSubKey gives null and the call throws
                // NullReferenceException. A missing value gives null, and a value that is not
                // binary makes the cast throw.
                return (byte[])key.GetValue("FormOpen");
            }
        }

        /// <summary>
        /// 申請されたUSBストレージを管理画面向けに保存
        /// </summary>
        /// <param name="strSerial">シリアル番号</param>
        /// <param name="strProductID">製品ID</param>
        /// <param name="blnPhysical">PhysicalDriveのデバイスか</param>
        public static void setRegSubmit(string strSerial, string strProductID, bool blnPhysical) {
            // CreateSubKey opens an existing subkey, so resubmitting a serial overwrites its
            // values. A backslash in the serial produces nested subkeys.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_KEY + "\\Submit\\" + strSerial)) {
                key.SetValue("ProductID", strProductID);
                // An int value is written as REG_DWORD, so Physical is stored as 1 or 0.
                key.SetValue("Physical", blnPhysical ? 1 : 0);
            }
        }
    }
}
