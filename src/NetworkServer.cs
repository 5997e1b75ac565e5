/*
 * Line-based TCP server for one client at a time. runServer starts a listener thread on the
 * loopback address; each accepted client is served on its own thread, which reads
 * newline-terminated lines, trims them, and passes them to the virtual handleRequest after calling
 * handleLogin once. Subclasses override these hooks and reply with writeMessage. The field
 * clientStream is shared by all threads: it marks whether a client is connected and is the target
 * of every write. kill() closes the stream and stops the listener so both loops end.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace TestSpMikeCtrl
{
    internal class NetworkServer
    {
        private int _PortNum;
        private TcpListener tcpListener;
        private Thread listenThread;
        private Thread fakeClientThread;
        protected IUserLoggable _logger;
        /// <summary>
        /// Non-null exactly while a client is being served; it also blocks a second client from
        /// connecting.
        /// </summary>
        private NetworkStream clientStream = null;
        private bool _killing = false;

        public NetworkServer(
           int portNum,
           IUserLoggable logger)
        {
            _PortNum = portNum;
            this._logger = logger;
        }

        /// <summary>
        /// Returns at once; the accept loop runs on its own named thread.
        /// </summary>
        public void runServer()
        {
            // Session code.
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Name = "NetworkServer_ClientListener";
            listenThread.Start();
        }

        /// <summary>
        /// Test aid that connects as a client and sends three commands with pauses between them,
        /// exercising the server without the real recorder.
        /// </summary>
        public void runFakeClient()
        {
           MessageBox.Show("Run fake client.");
           fakeClientThread = new Thread(new ThreadStart(SimulateListenUp));
            fakeClientThread.Name = "NetworkServer_FakeClientThread";
            fakeClientThread.Start();
        }

        private void SimulateListenUp()
        {
           // Simulate ListenUp client so that we are not so entirely
           // dependent on the ListenUp team.
           try
           {
              TcpClient client = new TcpClient();
              // Uses the same port the server listens on, so runServer must already be running.
              IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), _PortNum);

              client.Connect(serverEndPoint);
              NetworkStream clientStream = client.GetStream();

              ASCIIEncoding encoder = new ASCIIEncoding();
              byte[] buffer = encoder.GetBytes("recbl\n");

              clientStream.Write(buffer, 0, buffer.Length);
              clientStream.Flush();
              Thread.Sleep(4000);
              buffer = encoder.GetBytes("insbl\n");
              clientStream.Write(buffer, 0, buffer.Length);
              clientStream.Flush();
              Thread.Sleep(3000);
              buffer = encoder.GetBytes("off\n");
              clientStream.Write(buffer, 0, buffer.Length);
              clientStream.Flush();
              Thread.Sleep(3000);
              client.Close();
           }
           catch (Exception e) {
              MessageBox.Show("Could not fake ListenUp server. Caught: " + e);
           }
        }

      private void ListenForClients()
        {
         try
         {
            // Bound to loopback only, so only processes on this machine can connect.
            this.tcpListener = new TcpListener(IPAddress.Loopback, _PortNum);
            this.tcpListener.Start();
            _logger.AppendLog("Server using port " + _PortNum);
            try
            {
               while (true)
               {
                  //blocks until a client has connected to the server
                  TcpClient client = this.tcpListener.AcceptTcpClient();
                  _logger.AppendLog("---------------------------------------------");
                  _logger.AppendLog("A ListenUp client logged in.");
                  // A second connection is logged as a login first and then closed right away,
                  // while the first client keeps its session.
                  if (clientStream != null)
                  {
                     MessageBox.Show("There is already one client connected. Second client refused.");
                     client.Close();
                  }
                  else
                  {
                     // Assigned before the thread starts, so that the check above already refuses
                     // the next client and a subclass can reply with writeMessage during login.
                     clientStream = client.GetStream();
                     //create a thread to handle communication
                     //with connected client
                     Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                     clientThread.Name = "NetworkServer_Client";
                     clientThread.Start(client);
                  }
               }
            }
            catch (Exception)
            {
               // Stopping the listener in kill() ends the accept loop.
            }
         }
         catch (Exception ex)
         {
            String errMsg = "Please report this error to www.galvotra.example\n\n" + ex;
            MessageBox.Show(errMsg, "Error in AdvancedSpeechMikeServer");

         }
        }

         private void HandleClientComm(object client)
         {
            TcpClient tcpClient = (TcpClient)client;
            try
            {
               this.handleLogin();

               StreamReader sr = new StreamReader(clientStream);  // we could do this with byte[], but this is easier
               while (true)
               {
                  // Call the virtual function.
                  string line;
                  try
                  {
                     // ReadLine accepts both \n and \r\n endings; it throws if kill() closes the
                     // stream and returns null on a normal disconnect, and either one ends the loop.
                     line = sr.ReadLine();
                  }
                  catch (Exception)
                  {
                     break;
                  }
                  if (line == null)
                  {
                     _logger.AppendLog("The ListenUp client disconnected.");
                     break;
                  }
                  string cleanLine = line.Trim();
                  handleRequest(cleanLine);
               }
            }
            catch (Exception)
            {
               // A handler that throws, as a reply written to a client that has gone does, ends
               // the session like a disconnect.
            }

            tcpClient.Close();
            // Resetting to null lets the accept loop take the next client and makes writeMessage a
            // no-op.
            clientStream = null;
         }

      /// <summary>
      /// Closing the client stream ends the reader loop and stopping the listener ends the accept
      /// loop; it needs runServer to have created the listener.
      /// </summary>
      public void kill()
      {
         _killing = true;
         NetworkStream stream = clientStream;
         if (stream != null)
            stream.Close();
         this.tcpListener.Stop();
        }

        /// <summary>
        /// Called once per client before any request is read; the base version does nothing.
        /// </summary>
        public virtual void handleLogin()
        {
            // Do nothing.
        }

        /// <summary>
        /// Called with each trimmed line; the base version ignores it.
        /// </summary>
        public virtual void handleRequest(String request)
        {
            // Do nothing.
        }

        /// <summary>
        /// Adds the "\n" terminator the client reads by; when no client is connected the message is
        /// dropped.
        /// </summary>
        public void writeMessage(String message)
        {
            // Read once, since the client's thread may reset the field at any time.
            NetworkStream stream = clientStream;
            if (stream != null)
            {
                ASCIIEncoding encoder = new ASCIIEncoding();
                byte[] buffer = encoder.GetBytes(message + "\n");

                stream.Write(buffer, 0, buffer.Length);
                stream.Flush();
            }
        }

      /// <summary>
      /// Returns 32 uppercase hex digits, two per hash byte; input is ASCII-encoded first, so each
      /// non-ASCII character is hashed as '?'.
      /// </summary>
      public String CalculateMD5Hash(String input )
        {
         // step 1, calculate MD5 hash from input
         MD5 md5 = System.Security.Cryptography.MD5.Create();
         byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
         byte[] hash = md5.ComputeHash(inputBytes);

         // step 2, convert byte array to hex string
         StringBuilder sb = new StringBuilder();
         for (int i = 0; i < hash.Length; i++)
         {
            sb.Append(hash[i].ToString("X2"));
         }
         return sb.ToString();
      }
   }
}
