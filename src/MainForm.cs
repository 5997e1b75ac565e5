/*
 * Window that logs device activity and reports unhandled UI-thread errors. The constructor builds
 * the controls, keeps the device control object, publishes itself through the static Instance, and
 * fills a hidden device-ID combo box from the device enum. Every event handler and the network
 * server report through AppendLog, which moves calls from other threads onto the UI thread. The
 * static OnThreadException, hooked up in Main, writes COM and argument errors into the same log.
 */
using System;
using PIA.SpMikeCtrl;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace TestSpMikeCtrl
{
   public partial class MainForm : System.Windows.Forms.Form , IUserLoggable
   {
      private System.ComponentModel.Container components;

      private System.Windows.Forms.Button _btnExit;

      private System.Windows.Forms.Label _lblCurrDevIDTitle;
      private System.Windows.Forms.ComboBox _cmbCurrDevID;

      private System.Windows.Forms.TextBox _txtLog;
    private Button _btnClearLog;
    private Label label1;


      /// <summary>
      /// Set once in the constructor and never replaced.
      /// </summary>
      private SpeechMikeControlClass      _SpMikeCtrl;
      private Int32                       _CurrentInstanceId;
      /// <summary>
      /// Static so the static OnThreadException can reach the form; it is set in the constructor.
      /// </summary>
      public  static MainForm             Instance;

      /// <summary>
      /// Matches AppendLog's signature so that Invoke can call it again on the UI thread.
      /// </summary>
      private delegate void               SetTextCallback(string text);
      private void InitializeComponent()
        {
            this._cmbCurrDevID = new System.Windows.Forms.ComboBox();
            this._lblCurrDevIDTitle = new System.Windows.Forms.Label();
            this._btnExit = new System.Windows.Forms.Button();
            this._txtLog = new System.Windows.Forms.TextBox();
            this._btnClearLog = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // _cmbCurrDevID
            // 
            this._cmbCurrDevID.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._cmbCurrDevID.Location = new System.Drawing.Point(129, 10);
            this._cmbCurrDevID.Name = "_cmbCurrDevID";
            this._cmbCurrDevID.Size = new System.Drawing.Size(371, 21);
            this._cmbCurrDevID.TabIndex = 29;
            this._cmbCurrDevID.Text = "0";
            this._cmbCurrDevID.Visible = false;
            this._cmbCurrDevID.SelectedIndexChanged += new System.EventHandler(this._cmbCurrDevID_SelectedIndexChanged);
            this._cmbCurrDevID.Leave += new System.EventHandler(this._cmbCurrDevID_Leave);
            // 
            // _lblCurrDevIDTitle
            // 
            this._lblCurrDevIDTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._lblCurrDevIDTitle.Location = new System.Drawing.Point(12, 13);
            this._lblCurrDevIDTitle.Name = "_lblCurrDevIDTitle";
            this._lblCurrDevIDTitle.Size = new System.Drawing.Size(111, 23);
            this._lblCurrDevIDTitle.TabIndex = 28;
            this._lblCurrDevIDTitle.Text = "Current device ID:";
            this._lblCurrDevIDTitle.Visible = false;
            // 
            // _btnExit
            // 
            this._btnExit.Location = new System.Drawing.Point(412, 459);
            this._btnExit.Name = "_btnExit";
            this._btnExit.Size = new System.Drawing.Size(88, 23);
            this._btnExit.TabIndex = 28;
            this._btnExit.Text = "Exit";
            this._btnExit.Click += new System.EventHandler(this._btnExit_Click);

            // 
            // _txtLog
            // 
            this._txtLog.BackColor = System.Drawing.Color.White;
            this._txtLog.Location = new System.Drawing.Point(11, 90);
            this._txtLog.Multiline = true;
            this._txtLog.Name = "_txtLog";
            this._txtLog.ReadOnly = true;
            this._txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this._txtLog.Size = new System.Drawing.Size(489, 363);
            this._txtLog.TabIndex = 32;
            this._txtLog.WordWrap = false;
            this._txtLog.TextChanged += new System.EventHandler(this._txtLog_TextChanged);
            // 
            // _btnClearLog
            // 
            this._btnClearLog.Location = new System.Drawing.Point(11, 459);
            this._btnClearLog.Name = "_btnClearLog";
            this._btnClearLog.Size = new System.Drawing.Size(88, 23);
            this._btnClearLog.TabIndex = 33;
            this._btnClearLog.Text = "Clear log";
            this._btnClearLog.Click += new System.EventHandler(this._btnClearLog_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 46);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(461, 26);
            this.label1.TabIndex = 34;
            this.label1.Text = "(C) 2011 Galvotra Inc, www.galvotra.example\r\nThis may only be used to connect a Philip" +
                "s Speech Mike or foot pedals to the ListenUp recorder.";
            this.label1.Click += new System.EventHandler(this.label1_Click);
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(512, 502);
            this.Controls.Add(this.label1);
            this.Controls.Add(this._btnClearLog);
            this.Controls.Add(this._txtLog);
            this.Controls.Add(this._cmbCurrDevID);
            this.Controls.Add(this._lblCurrDevIDTitle);
            this.Controls.Add(this._btnExit);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SpeechMikeServer for ListenUp";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

       /// <summary>
       /// InitializeComponent must run first because the later steps use the combo box and the log
       /// text box.
       /// </summary>
       public MainForm(SpeechMikeControlClass spMikeCtrl)
       {

            InitializeComponent();

            _SpMikeCtrl = spMikeCtrl;
            Instance    = this;
            // Set to 0, but FillComboBoxItems selects index 0 right after, which fires
            // SelectedIndexChanged and replaces this with the first enum value's number.
            _CurrentInstanceId = 0;

            SetSpMikeCtrlEventHandlers();

            FillComboBoxItems();
      }

      void SetSpMikeCtrlEventHandlers()
      {
         _SpMikeCtrl.DeviceConnected       += new DeviceConnectedEventHandler(onDeviceConnected);
         _SpMikeCtrl.DeviceDisconnected    += new DeviceDisconnectedEventHandler(onDeviceDisconnected);
         _SpMikeCtrl.DeviceButton          += new DeviceButtonEventHandler(onDeviceButton);
         _SpMikeCtrl.BarcodeScanned        += new BarcodeScannedEventHandler(onBarcodeScanned);
         _SpMikeCtrl.DockStatusChanged     += new DockStatusChangedEventHandler(onDockStatusChanged);
         _SpMikeCtrl.USBGap                += new USBGapEventHandler(onUSBGap);
         _SpMikeCtrl.BatteryStatusChanged  += new BatteryStatusChangedEventHandler(onBatteryStatusChanged);
         _SpMikeCtrl.WirelessStatusChanged += new WirelessStatusChangedEventHandler(onWirelessStatusChanged);
      }

      void FillComboBoxItems()
      {
        FillComboBoxFromEnum(_cmbCurrDevID,                 typeof(spmDeviceID));
        RemoveLegacyDevice();
      }

      /// <summary>
      /// Matches on the enum member's ToString name; only the first match is removed, and nothing
      /// happens if the name is absent.
      /// </summary>
      void RemoveLegacyDevice()
      {
        int  idx = -1;
        for( int i=0; i<_cmbCurrDevID.Items.Count; i++ )
        {
          if( _cmbCurrDevID.Items[i].ToString() == "spmSpeechMike2LFH5280" )
          {
            idx = i;
            break;
          }
        }

        if( idx > -1 )
        {
          _cmbCurrDevID.Items.RemoveAt(idx);
        }
      }

      protected override void Dispose( bool disposing )
      {
         if( disposing && components != null )
            components.Dispose();
         base.Dispose( disposing );
      }

      /// <summary>
      /// The device event handlers below only write a line to the log; for example, device 3
      /// connecting logs "Device connected : 3".
      /// </summary>
      void onDeviceConnected(Int32 lDeviceID)
      {
         AppendLog("Device connected : " + lDeviceID);
      }


      void onDeviceDisconnected(Int32 lDeviceID)
      {
         AppendLog("Device disconnected : " + lDeviceID);
      }


      void onDeviceButton(Int32 lDeviceID, spmControlDeviceEvent deviceEvent)
      {
         // Logs both the enum name and its numeric value so that unnamed values still show up
         // readably.
         AppendLog("On device: " + lDeviceID + ", button: " + deviceEvent + " (" + (int)deviceEvent +")");
      }

      void onBarcodeScanned(Int32 lDeviceID, ref string BarcodeString)
      {
         AppendLog("Barcode scanned event : " + lDeviceID + "  Barcode : " + BarcodeString);
      }

      void onDockStatusChanged(Int32 lDeviceID, spmDockStatus enDockStatus)
      {
         AppendLog("DockStatusChanged event : " + lDeviceID + "  DockStatus : " + enDockStatus);
      }


      void onUSBGap(Int32 lDeviceID, Int32 lGaps)
      {
         AppendLog("USBGap event : lDeviceID=" + lDeviceID + ", lGaps=" + lGaps);
      }


      void onBatteryStatusChanged(Int32 lDeviceID, spmBatteryStatus enBatteryStatus)
      {
         AppendLog("BatteryStatusChanged event: " + lDeviceID + "  BatteryStatus : " + enBatteryStatus);
      }


      void onWirelessStatusChanged(Int32 lDeviceID, spmWirelessStatus enWirelessStatus)
      {
         AppendLog("WirelessStatusChanged event: " + lDeviceID + "  Wireless status : " + enWirelessStatus);
      }

      /// <summary>
      /// Adds the boxed enum values themselves, not strings, so handlers can cast SelectedItem back
      /// to the enum type.
      /// </summary>
      private void FillComboBoxFromEnum(ComboBox comboBox, Type e)
      {
         foreach (var item in Enum.GetValues(e))
         {
            comboBox.Items.Add(item);
         }

         // Setting the index raises SelectedIndexChanged when the form is constructed.
         if (comboBox.Items.Count > 0)
            comboBox.SelectedIndex = 0;
      }


      /// <summary>
      /// Safe to call from the network threads: Invoke runs the same method again on the UI thread
      /// and blocks the caller until the append is done.
      /// </summary>
      public void AppendLog(string message)
      {
         if (_txtLog.InvokeRequired)
         {
            SetTextCallback d = AppendLog;
            _txtLog.Invoke(d, new object[] { message });
         }
         else
         {
            // A newline goes in front of every message except the first, so the log never starts
            // with a blank line.
            if (_txtLog.Text != string.Empty)
               _txtLog.AppendText(Environment.NewLine);

            _txtLog.AppendText(message);
            // Sent straight to the text box's window handle right after each append.
            WinApi.SendMessage(_txtLog.Handle, WinApi.WM_VSCROLL, (IntPtr)WinApi.SB_BOTTOM, IntPtr.Zero);
         }
      }

      /// <summary>
      /// Clears text boxes, sets check boxes to indeterminate, sets combo boxes to no selection,
      /// and recurses into group boxes and panels; a Button in a control's Tag is disabled so it
      /// shows there are no pending changes.
      /// </summary>
      private void ResetUI(Control container)
      {
         foreach (Control ctrl in container.Controls)
         {
            if (ctrl is TextBox)
               ((TextBox)ctrl).Text = string.Empty;
            else if (ctrl is CheckBox)
               ((CheckBox)ctrl).CheckState = CheckState.Indeterminate;
            else if (ctrl is NumericUpDown)
               ((NumericUpDown)ctrl).Value = -1;
            else if (ctrl is ComboBox)
               ((ComboBox)ctrl).SelectedIndex = -1;
            // To support controls grouped inside containers.
            else if (ctrl is GroupBox)
               ResetUI(ctrl);
            else if (ctrl is Panel)
               ResetUI(ctrl);

            if (ctrl.Tag != null && ctrl.Tag is Button)
               ((Button)ctrl.Tag).Enabled = false;
         }
      }

      /// <summary>
      /// COM errors are logged with their code converted to spmError, and argument errors are
      /// logged with the failing method's name; any other exception gets a message box with its
      /// full text.
      /// </summary>
      public static void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
      {
         Instance.Cursor = Cursors.Default;

         Exception ex = e.Exception;
         COMException exCom =  ex as COMException;

         if (exCom != null)
         {
            Instance.AppendLog(ex.Source + "." + ex.TargetSite.Name + ": " + (spmError)exCom.ErrorCode + ". Message: " + exCom.Message);
         }
         else
         {
            ArgumentException exAr = ex as ArgumentException;

            if (exAr != null)
               Instance.AppendLog(ex.Source + "." + ex.TargetSite.Name + ": " + "ArgumentException");
            else
               MessageBox.Show(ex.ToString());
         }
      }


      private void _btnExit_Click(object sender, System.EventArgs e)
      {
         Application.Exit();
      }



      private void _cmbCurrDevID_SelectedIndexChanged(object sender, System.EventArgs e)
      {
         // SelectedItem holds the boxed enum value, so the cast yields its numeric ID.
         _CurrentInstanceId = (Int32)(spmDeviceID) _cmbCurrDevID.SelectedItem;
      }

      /// <summary>
      /// Handles text typed into the box: empty text gives -1, and text with no list selection is
      /// parsed as a number, so "12" gives 12. Non-numeric text throws inside Convert.ToInt32 and
      /// the message is shown in a dialog.
      /// </summary>
      private void _cmbCurrDevID_Leave(object sender, System.EventArgs e)
      {
         try
         {
            if (_cmbCurrDevID.Text == "")
            {
               _CurrentInstanceId = -1;
               return;
            }

            if (_cmbCurrDevID.SelectedIndex == -1)
            {
               _CurrentInstanceId = Convert.ToInt32(_cmbCurrDevID.Text);
               return;
            }

            spmDeviceID   enDeviceID     = (spmDeviceID) _cmbCurrDevID.SelectedItem;

            if (!_cmbCurrDevID.Items.Contains(enDeviceID))
               _CurrentInstanceId = Convert.ToInt32(_cmbCurrDevID.Text);
         }
         catch (Exception ex)
         {
            MessageBox.Show(ex.Message);
         }
      }

      /// <summary>
      /// Emptying Text also resets the check in AppendLog, so the next message gets no leading
      /// newline.
      /// </summary>
      private void _btnClearLog_Click(object sender, System.EventArgs e)
      {
         _txtLog.Text = string.Empty;
      }

      /// <summary>
      /// The sender's Tag must hold a Button; that button is enabled to show there is an unsaved
      /// change.
      /// </summary>
      private void DeviceConfiguration_NumUpDown_ValueChanged(object sender, System.EventArgs e)
      {
         ((Button)((Control)sender).Tag).Enabled = true;
      }

      private void _tbInit_Click(object sender, EventArgs e)
      {

      }

      private void _cmbLEDColor_SelectedIndexChanged(object sender, EventArgs e)
      {

      }

      private void MainForm_Load(object sender, EventArgs e)
      {

      }

      private void _tcMainTabControl_SelectedIndexChanged(object sender, EventArgs e)
      {

      }

      private void _txtLog_TextChanged(object sender, EventArgs e)
      {

      }

      private void label1_Click(object sender, EventArgs e)
      {

      }

   }

}
