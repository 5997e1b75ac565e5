/*
 * Starts the desktop helper: it reads an optional port from the command line, creates the device
 * control object, and shows a Yes/No install prompt if that COM object cannot be created. When the
 * control exists, it builds the log window, initializes and activates the control, and starts the
 * TCP server on a background thread before the UI loop runs. Errors thrown during this setup are
 * shown in one error dialog instead of ending the process silently.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PIA.SpMikeCtrl;

namespace TestSpMikeCtrl
{
    static class Program
      {
      /// <summary>
      /// Shared with the rest of the program; stays null when COM creation fails, and then no form
      /// or server is ever created.
      /// </summary>
      public static PIA.SpMikeCtrl.SpeechMikeControlClass   _SpMikeCtrl = null;
      public static SpeechMikeServer _SpeechMikeServer;
      private static String _InstallCaption = "Missing Philips SpeechMike Driver";
      private static String _InstallURL = "http://www.syderex.example/philips/";
      private static String _InstallMessage = "You are missing a Philips SpeechMike driver that is\r\n" +
              "required by the ListenUp voice recorder.\r\n\r\n" +
              "Would you like to install it from our website?\r\n\r\n" +
              "(You can read more about it on our website before installation.)";
      /// <summary>
      /// Default listening port, used unless a "-p" argument overrides it.
      /// </summary>
      public const int SPEECH_MIKE_SERVER_PORT = 17443;
      public const String VERSION = "1.5";
      public const String VERSION_FULL = VERSION + ".0 build 58";
      public static void OnThreadExit(object sender, EventArgs e)
      {
          System.Console.WriteLine("Application thread is shutting down.");
          _SpeechMikeServer.kill();
      }
      [STAThread]
      static void Main(String[] args)
      {
         int portNum = SPEECH_MIKE_SERVER_PORT;

         System.Windows.Forms.Application.EnableVisualStyles();
         System.Windows.Forms.Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(MainForm.OnThreadException);
         foreach (String arg in args)
         {
            // For example "-p17500" gives port 17500; every matching argument overwrites portNum,
            // so the last one wins.
            if (arg.StartsWith("-p"))
            {
               String portString = arg.Substring(2);
               portNum = Convert.ToInt32(portString);
            }

         }
         try
         {
            try
            {
               _SpMikeCtrl = new PIA.SpMikeCtrl.SpeechMikeControlClass();
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
               // The COM error code and exception text are appended to the prompt so
               // the user can report them.
               String message = _InstallMessage +
                  "\nInternal: COM error = " + e.ErrorCode + ", " + e;
               DialogResult result = MessageBox.Show(message, _InstallCaption, MessageBoxButtons.YesNo);
               if (result == DialogResult.Yes)
               {
                  System.Diagnostics.Process.Start(_InstallURL);
               }
            }
            // Null here means creation failed, so Main simply returns and the process
            // ends after the prompt.
            if (_SpMikeCtrl != null)
            {
               MainForm mainForm = new MainForm(_SpMikeCtrl);
               mainForm.AppendLog("AdvancedSpeechMikeServer VERSION = " + VERSION_FULL);
               mainForm.AppendLog("Compiled for 32 and 64-bit CPUs.");

               // The control is initialized and activated before the server starts, so
               // a connecting client only ever meets a ready device.
               _SpMikeCtrl.Initialize(false);
               _SpMikeCtrl.Activate();
               _SpMikeCtrl.get_NumberOfDevices(spmDeviceType.spmAllDevices);
               _SpMikeCtrl.get_NumberOfDevices(spmDeviceType.spmConnectedDevices);
               _SpeechMikeServer = new SpeechMikeServer(
                  _SpMikeCtrl,
                  mainForm,
                  portNum);
               _SpeechMikeServer.runServer();
               // Registered after the server is running, so kill() has a listener to
               // stop when the UI thread leaves; Application.Run blocks until the form
               // closes.
               Application.ThreadExit += new EventHandler(OnThreadExit);
               Application.Run(mainForm);
            }
         }
         catch (System.Exception ex)
         {
            String errMsg = "Please report this error to www.galvotra.example\n\n" + ex;
            MessageBox.Show(errMsg, "Error in AdvancedSpeechMikeServer");
         }
      }
   }
}
