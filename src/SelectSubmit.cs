/*
 * Shows a modal dialog with one device's product ID and serial number. If the user presses 申請, the
 * device is recorded in the registry through RsReg for the management screen, and the dialog
 * closes with OK. Cancel closes it without writing anything.
 */
namespace RemovableStorage {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// USBストレージ登録申請画面
    /// </summary>
    public class SelectSubmit : Form {
        private Label lblProductID;
        private Label lblSerial;
        private Button btnSubmit;
        private Button btnCancel;

        // 製品ID
        private string strProductID;

        // シリアル番号
        private string strSerial;

        // PhysicalDriveのデバイスか
        public bool BlnPhysical { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="lstID">製品ID、シリアル番号の順のリスト</param>
        public SelectSubmit(List<string> lstID) {
            // The list needs at least two items, or indexing it throws.
            InitializeComponent();
            strProductID = lstID[0];
            strSerial = lstID[1];
            // Mnemonics are off on both labels, so an & in an ID is shown as written.
            lblProductID.Text = "製品ID: " + strProductID;
            lblSerial.Text = "シリアル番号: " + strSerial;
        }

        private void InitializeComponent() {
            this.lblProductID = new Label();
            this.lblSerial = new Label();
            this.btnSubmit = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // lblProductID
            // 
            this.lblProductID.Location = new Point(12, 12);
            this.lblProductID.Size = new Size(260, 16);
            this.lblProductID.UseMnemonic = false;
            // 
            // lblSerial
            // 
            this.lblSerial.Location = new Point(12, 36);
            this.lblSerial.Size = new Size(260, 16);
            this.lblSerial.UseMnemonic = false;
            // 
            // btnSubmit
            // 
            this.btnSubmit.DialogResult = DialogResult.OK;
            this.btnSubmit.Location = new Point(116, 64);
            this.btnSubmit.Size = new Size(75, 23);
            this.btnSubmit.Text = "申請";
            this.btnSubmit.Click += new EventHandler(this.btnSubmit_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(197, 64);
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.Text = "キャンセル";
            // 
            // SelectSubmit
            // 
            this.AcceptButton = this.btnSubmit;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(284, 99);
            this.Controls.Add(this.lblProductID);
            this.Controls.Add(this.lblSerial);
            this.Controls.Add(this.btnSubmit);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectSubmit";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "USBストレージ登録申請";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// 申請: 管理画面の一覧に載せるためにUSBストレージを保存
        /// </summary>
        private void btnSubmit_Click(object sender, EventArgs e) {
            // This runs before the dialog closes with OK. BlnPhysical is saved as false (0) unless
            // the caller set it first.
            RsReg.setRegSubmit(strSerial, strProductID, BlnPhysical);
        }
    }
}
