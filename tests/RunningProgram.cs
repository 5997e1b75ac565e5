/*
 * Starts the program through Program.Main on a UI thread of its own, with the device-control
 * stand-in's standard input fed from here and its standard output kept, and drives it as the
 * recorder client and the user would: a real socket on loopback and the form's own buttons.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TestSpMikeCtrl.Tests
{
   /// <summary>
   /// The stand-in's standard input: each added line is one device event.
   /// </summary>
   class DeviceInput : TextReader
   {
      private BlockingCollection<string> _lines = new BlockingCollection<string>();

      public void Add(string line)
      {
         _lines.Add(line);
      }

      public void End()
      {
         _lines.CompleteAdding();
      }

      public override string ReadLine()
      {
         string line;
         return _lines.TryTake(out line, Timeout.Infinite) ? line : null;
      }
   }

   /// <summary>
   /// Runs the Exit test after the others, since it ends the program that they share: Main runs
   /// once in a process.
   /// </summary>
   public class ExitLastOrderer : ITestCaseOrderer
   {
      public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
      {
         return testCases.OrderBy(test => test.TestMethod.Method.Name.StartsWith("Exit"));
      }
   }

   public class RunningProgram : IDisposable
   {
      public readonly int Port = 17611;
      public readonly StringWriter Output = new StringWriter();
      private DeviceInput _input = new DeviceInput();
      private Thread _uiThread;

      /// <summary>
      /// The log as it stood when the server had started.
      /// </summary>
      public readonly string StartLog;

      public RunningProgram()
      {
         Console.SetIn(_input);
         Console.SetOut(Output);
         MethodInfo main = ProgramType.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
         // The last -p wins.
         _uiThread = new Thread(() => main.Invoke(null, new object[] { new[] { "-p1", "-p" + Port } }));
         _uiThread.SetApartmentState(ApartmentState.STA);
         _uiThread.Start();
         WaitForLog("Server using port " + Port);
         StartLog = Log;
      }

      private static Type ProgramType
      {
         get { return typeof(MainForm).Assembly.GetType("TestSpMikeCtrl.Program"); }
      }

      /// <summary>
      /// The SpeechMikeServer that Main started.
      /// </summary>
      public static object Server
      {
         get { return ProgramType.GetField("_SpeechMikeServer").GetValue(null); }
      }

      public string Log
      {
         get
         {
            MainForm form = MainForm.Instance;
            Control log = form == null ? null : form.Controls["_txtLog"];
            if (log == null || !log.IsHandleCreated)
               return "";
            return (string)log.Invoke(new Func<string>(() => log.Text));
         }
      }

      public void Device(string line)
      {
         _input.Add(line);
      }

      public void Click(string buttonName)
      {
         Button button = (Button)MainForm.Instance.Controls[buttonName];
         button.Invoke(new Action(button.PerformClick));
      }

      public void OnUiThread(Action action)
      {
         MainForm.Instance.Invoke(action);
      }

      public bool Exited()
      {
         return _uiThread.Join(10000);
      }

      public void WaitForLog(string text)
      {
         WaitUntil(() => Log.Contains(text), "log line: " + text);
      }

      public static void WaitUntil(Func<bool> condition, string what)
      {
         DateTime end = DateTime.Now.AddSeconds(10);
         while (!condition() && DateTime.Now < end)
            Thread.Sleep(20);
         Assert.True(condition(), "Timed out waiting for " + what);
      }

      public void Dispose()
      {
         if (_uiThread.IsAlive)
         {
            Click("_btnExit");
            Exited();
         }
         _input.End();
      }
   }

   /// <summary>
   /// A recorder client on the program's port; disposing it waits until the server is free for
   /// the next one.
   /// </summary>
   class RecorderClient : IDisposable
   {
      public const string SECRET = "SHARED_SECRET_PLACEHOLDER";
      private RunningProgram _program;
      private TcpClient _tcp;
      private StreamReader _reader;
      private StreamWriter _writer;

      public RecorderClient(RunningProgram program)
      {
         _program = program;
         _tcp = new TcpClient("127.0.0.1", program.Port);
         _tcp.ReceiveTimeout = 10000;
         _reader = new StreamReader(_tcp.GetStream());
         _writer = new StreamWriter(_tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
      }

      public string ReadLine()
      {
         return _reader.ReadLine();
      }

      public void Send(string line)
      {
         _writer.WriteLine(line);
      }

      /// <summary>
      /// Reads the version line and returns the challenge.
      /// </summary>
      public string Login()
      {
         Assert.Equal("VERSION 1.5", ReadLine());
         return ReadLine().Substring("challenge ".Length);
      }

      public static string Answer(string challenge)
      {
         byte[] hash = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(challenge + SECRET));
         return BitConverter.ToString(hash).Replace("-", "");
      }

      public void Validate()
      {
         Send("response " + Answer(Login()));
         Sync();
      }

      /// <summary>
      /// Returns once the server has handled every line sent before.
      /// </summary>
      public void Sync()
      {
         string marker = "sync" + Guid.NewGuid().ToString("N");
         Send(marker);
         _program.WaitForLog("Did not recognize command: " + marker);
      }

      public void Dispose()
      {
         _tcp.Close();
         WaitUntilServerFree();
      }

      public static void WaitUntilServerFree()
      {
         object server = RunningProgram.Server;
         FieldInfo stream = server.GetType().BaseType.GetField("clientStream", BindingFlags.NonPublic | BindingFlags.Instance);
         RunningProgram.WaitUntil(() => stream.GetValue(server) == null, "the client to be let go");
      }
   }
}
