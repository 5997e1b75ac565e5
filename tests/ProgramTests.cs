using System;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using PIA.SpMikeCtrl;
using Xunit;

namespace TestSpMikeCtrl.Tests
{
   /// <summary>
   /// xUnit finds the orderer by this type name and assembly name, so renaming either stops the
   /// Exit test from being held to the end.
   /// </summary>
   [TestCaseOrderer("TestSpMikeCtrl.Tests.ExitLastOrderer", "AdvancedSpeechMikeServer.Tests")]
   public class ProgramTests : IClassFixture<RunningProgram>
   {
      private RunningProgram _program;

      public ProgramTests(RunningProgram program)
      {
         _program = program;
      }

      [Fact]
      public void Start_LogsVersionsAndTheLastPort()
      {
         // Equal on the whole start log means the earlier -p1 argument must add no line of its
         // own.
         Assert.Equal(Lines("AdvancedSpeechMikeServer VERSION = 1.5.0 build 58", "Compiled for 32 and 64-bit CPUs.",
            "Server using port 17611"), _program.StartLog);
      }

      [Fact]
      public void DeviceEvents_EachAddTheirLogLine()
      {
         foreach (string line in new[] { "connected 3", "button 3 spmPlayEvent", "barcode 3 AB12", "dock 3 spmUndocked",
            "usbgap 3 2", "battery 3 spmBatteryLow", "wireless 3 spmWirelessOutOfRange", "disconnected 3" })
            _program.Device(line);

         _program.WaitForLog("Device disconnected : 3");
         // The number in parentheses is the enum position: spmToggleEvent is 0, so spmPlayEvent is
         // 1.
         Assert.Contains(Lines("Device connected : 3",
            "On device: 3, button: spmPlayEvent (1)",
            "Barcode scanned event : 3  Barcode : AB12",
            "DockStatusChanged event : 3  DockStatus : spmUndocked",
            "USBGap event : lDeviceID=3, lGaps=2",
            "BatteryStatusChanged event: 3  BatteryStatus : spmBatteryLow",
            "WirelessStatusChanged event: 3  Wireless status : spmWirelessOutOfRange",
            "Device disconnected : 3"), _program.Log);
      }

      [Fact]
      public void ClientSession_GetsVersionThenChallengeAndFreesTheServerOnDisconnect()
      {
         string challenge;
         // Disposing the client waits until the server's clientStream is null, so the disconnect
         // log line can be awaited right after.
         using (RecorderClient client = new RecorderClient(_program))
         {
            Assert.Equal("VERSION 1.5", client.ReadLine());
            challenge = client.ReadLine();
            Assert.Matches("^challenge [0-9A-F]{32}$", challenge);
         }
         _program.WaitForLog("The ListenUp client disconnected.");

         // A client that resets its connection while the window is busy, so before its login lines
         // are written, ends only its own session; the next one's first log line waits for that end.
         int logins = Regex.Matches(_program.Log, "logged in").Count;
         // A zero linger time makes Close reset the connection instead of closing it gracefully,
         // and running it inside OnUiThread keeps the window busy meanwhile.
         _program.OnUiThread(() => new TcpClient("127.0.0.1", _program.Port) { LingerState = new LingerOption(true, 0) }.Close());
         // Compares against the count taken before, so only a new "logged in" line from the reset
         // client ends the wait.
         RunningProgram.WaitUntil(() => Regex.Matches(_program.Log, "logged in").Count > logins, "the client that left");
         Control log = MainForm.Instance.Controls["_txtLog"];
         EventHandler holdNext = null;
         // The handler removes itself on its first run, so it blocks the UI thread just once,
         // until the earlier session has let go of the server.
         holdNext = (sender, e) =>
         {
            log.TextChanged -= holdNext;
            RecorderClient.WaitUntilServerFree();
         };
         _program.OnUiThread(() => log.TextChanged += holdNext);

         using (RecorderClient next = new RecorderClient(_program))
         {
            Assert.Equal("VERSION 1.5", next.ReadLine());
            // Each session must get a fresh challenge, not a repeat of the first one.
            Assert.NotEqual(challenge, next.ReadLine());
         }
      }

      [Fact]
      public void LedCommands_SetTheDisplayStateAndUnknownOnesAreLogged()
      {
         using (RecorderClient client = new RecorderClient(_program))
         {
            // "clvers 2.0" must be taken silently, "blink" must be logged as unknown, and each of
            // the others maps to one DisplayState call on device 0.
            foreach (string command in new[] { "rec", "recbl", "ins", "insbl", "cmd", "cmdbl", "clvers 2.0", "off", "blink" })
               client.Send(command);
            client.Sync();
         }

         // Contains on the joined text requires these lines to be consecutive and in this order.
         Assert.Contains(Lines("DisplayState 0 spmRecord", "DisplayState 0 spmRecordBlink", "DisplayState 0 spmInsert",
            "DisplayState 0 spmInsertBlink", "DisplayState 0 spmCmd", "DisplayState 0 spmCmdBlink", "DisplayState 0 spmOff"),
            _program.Output.ToString());
         Assert.Contains("Did not recognize command: blink", _program.Log);
         // The whole shared log is checked, so no earlier test may have logged "clvers" either.
         Assert.DoesNotContain("clvers", _program.Log);
      }

      [Fact]
      public void Handshake_LogsBareAndWrongResponses()
      {
         using (RecorderClient client = new RecorderClient(_program))
         {
            // Login reads the version and challenge without answering, so both responses below
            // arrive while the client is unvalidated.
            client.Login();
            client.Send("response");
            client.Send("response 0123");
            client.Sync();
         }

         Assert.Contains("Got empty security response from ListenUp", _program.Log);
         Assert.Contains("Got invalid security response from ListenUp = 0123", _program.Log);
      }

      [Fact]
      public void Buttons_ReachOnlyAValidatedClient()
      {
         using (RecorderClient client = new RecorderClient(_program))
         {
            string challenge = client.Login();
            // This press comes before validation, so it must only be logged and never reach the
            // client, whose first read is below.
            _program.Device("button 1 spmPlayEvent");
            _program.WaitForLog("On device: 1, button: spmPlayEvent");
            client.Send("response " + RecorderClient.Answer(challenge));
            client.Sync();

            foreach (string button in new[] { "spmRecordEvent", "spmToggleEvent", "spmStopEvent", "spmInsertEvent", "spmCmdEvent" })
               _program.Device("button 1 " + button);

            // Five presses are sent but only four lines are read, so nothing here checks what
            // spmCmdEvent sends.
            Assert.Equal("RECORD_P", client.ReadLine());
            Assert.Equal("STOP_P", client.ReadLine());
            Assert.Equal("PLAY_R", client.ReadLine());
            Assert.Equal("INSERT_P", client.ReadLine());
         }
      }

      [Fact]
      public void Hotkeys_AreStoredAsSendKeysTextOnceValidated()
      {
         using (RecorderClient client = new RecorderClient(_program))
         {
            client.Validate();
            client.Send("sethk f1=ctrl+a");
            client.Send("sethk EOL=Shift+Alt+F4");
            // The trailing plus must still yield "^a", the same as f1.
            client.Send("sethk f4=ctrl+a+");
            client.Sync();
         }

         string[] slots = HotKeySlots();
         Assert.Equal("^a", slots[0]);
         Assert.Equal("^a", slots[3]);
         // In SendKeys text, + is Shift and % is Alt, and a named key is braced, so Shift+Alt+F4
         // becomes "+%{F4}".
         Assert.Equal("+%{F4}", slots[4]);
      }

      [Fact]
      public void Hotkeys_EarlyMissingOrBadMappingsAreLogged()
      {
         using (RecorderClient client = new RecorderClient(_program))
         {
            // Sent before Validate, so it must be logged as ignored rather than stored.
            client.Send("sethk f3=space");
            client.Validate();
            client.Send("sethk");
            client.Send("sethk f2");
            client.Send("sethk f9=a");
            client.Send("sethk f2=ctrl+os+b");
            client.Sync();
         }

         Assert.Contains("Ignored hotkey mapping before security response: sethk f3=space", _program.Log);
         Assert.Contains("Hotkey mapping is missing its argument: sethk", _program.Log);
         Assert.Contains("ERROR - SpeechMikeHotKeys mapping INVALID!  f2", _program.Log);
         Assert.Contains("ERROR - SpeechMikeHotKeys mappedKey  f9", _program.Log);
         Assert.Contains("ERROR - os hotKey modifier not supported by C# - ctrl+os+b", _program.Log);
         // A null slot 2 shows that neither the early mapping nor the rejected ones filled it.
         Assert.Null(HotKeySlots()[2]);
      }

      [Fact]
      public void ClearLog_EmptiesTheLogAndTheNextLineHasNoBlankLineBefore()
      {
         _program.Click("_btnClearLog");
         Assert.Equal("", _program.Log);

         _program.Device("connected 7");
         _program.WaitForLog("Device connected : 7");
         // Equal, not Contains: after clearing, the first line must have no line break before it.
         Assert.Equal("Device connected : 7", _program.Log);
      }

      [Fact]
      public void ThreadException_LogsComErrorsByNameAndArgumentErrorsByMethod()
      {
         _program.OnUiThread(() =>
         {
            // The COM error's HRESULT is expected in the log under its spmError member name.
            MainForm.OnThreadException(null, new ThreadExceptionEventArgs(Thrown(new COMException("gone", (int)spmError.spmErrorDeviceNotConnected))));
            MainForm.OnThreadException(null, new ThreadExceptionEventArgs(Thrown(new ArgumentException("bad"))));
         });

         // The logged prefix is the throwing method with its declaring type, which Thrown supplies
         // by really throwing.
         Assert.Contains("AdvancedSpeechMikeServer.Tests.Thrown: spmErrorDeviceNotConnected. Message: gone", _program.Log);
         Assert.Contains("AdvancedSpeechMikeServer.Tests.Thrown: ArgumentException", _program.Log);
      }

      [Fact]
      public void Exit_ClosesTheWindowAndStopsTheServer()
      {
         _program.Click("_btnExit");

         Assert.True(_program.Exited());
         Assert.Contains("Application thread is shutting down.", _program.Output.ToString());
         // After exit the port must refuse connections. The fixture's Dispose then sees the UI
         // thread ended and skips its own Exit click.
         Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", _program.Port));
      }

      private static string Lines(params string[] lines)
      {
         // Joins with Environment.NewLine so expected text matches the line breaks in the log and
         // the output.
         return string.Join(Environment.NewLine, lines);
      }

      private static Exception Thrown(Exception exception)
      {
         try
         {
            // Throwing and catching gives the exception a stack trace, so the handler can name the
            // method it came from.
            throw exception;
         }
         catch (Exception caught)
         {
            return caught;
         }
      }

      private static string[] HotKeySlots()
      {
         object server = RunningProgram.Server;
         // _hotKeys is a private instance field of the server, while _buttonMaps is read as a
         // public field of that object.
         object hotKeys = server.GetType().GetField("_hotKeys", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
         return (string[])hotKeys.GetType().GetField("_buttonMaps").GetValue(hotKeys);
      }
   }
}
