/*
 * Runs a Windows named-pipe server that accepts any number of clients and exchanges UTF-16 text
 * with them. A background listen thread creates a new pipe instance per connection and hands each
 * connected client to its own read thread. Each read thread decodes incoming bytes, buffers them,
 * and raises MessageReceived with the text up to the last closing </Msg> tag. Send writes one
 * message to every client whose stream is open, and the client list is shared under a lock by the
 * listen thread, the read threads and Send.
 */
namespace BLECommServer
{
   using System;
   using System.Windows;
   using System.Runtime.InteropServices;
   using System.Text;
   using System.Threading;
   using System.IO;
   using System.Collections.Generic;
   using Microsoft.Win32.SafeHandles;

   internal class NamedPipeServer
   {
      #region Importing External Library Functions
      /// <summary>
      /// Handlers run on a pipe read thread, not the UI thread, and receive a null client.
      /// </summary>
      public delegate void MessageReceivedHandler(Client client, string message);
      public event MessageReceivedHandler MessageReceived;

      public const UInt32 DUPLEX = (0x00000003);
      public const UInt32 GENERIC_READ = (0x80000000);
      public const UInt32 GENERIC_WRITE = (0x40000000);
      public const UInt32 OPEN_EXISTING = 3;
      public const UInt32 FILE_FLAG_OVERLAPPED = (0x40000000);
      /// <summary>
      /// 131072 bytes (128 KiB) sizes the pipe buffers, each FileStream buffer and each read, which
      /// is at most 65536 UTF-16 characters.
      /// </summary>
      public const int BUFFER_SIZE = 131072;
      public const int ERROR_PIPE_CONNECTED = 535;

      [DllImport("kernel32.dll", SetLastError=true)]
      public static extern SafeFileHandle CreateNamedPipe(
         String pipeName,
         uint dwOpenMode,
         uint dwPipeMode,
         uint nMaxInstances, 
         uint nOutBufferSize,
         uint nInBufferSize,
         uint nDefaultTimeOut,
         IntPtr lpSecurityAttributes);

      [DllImport("kernel32.dll", SetLastError = true)]
      public static extern int ConnectNamedPipe(
         SafeFileHandle hNamedPipe, 
         IntPtr lpOverlapped);

      [DllImport("kernel32.dll", SetLastError = true)]
      public static extern SafeFileHandle CreateFile(
         String pipeName, 
         uint dwDesiredAccess, 
         uint dwShareMode,
         IntPtr lpSecurityAttributes,
         uint dwCreationDisposition, 
         uint dwFlagsAndAttributes, 
         IntPtr hTemplate);
      #endregion

      public string PipeName
      {
         get { return pipeName; }
      }

      public bool Connected
      {
         get { return connected; }
      }

      public bool Running
      {
         get { return running; }
      }

      /// <summary>
      /// Always builds a server and starts listening at once; the name is prefixed to form a local
      /// pipe path.
      /// </summary>
      public NamedPipeServer(string pipeName, string threadName)
      {
         server = true;
         this.threadName = threadName;
         this.pipeName = @"\\.\pipe\" + pipeName;
         clients = new List<Client>();

         StartServer();
      }

      private void StartServer()
      {
         if (!server)
            return;

         running = true;
        
         // start up the listen thread
         listenThread = new Thread(ListenForClients);
         listenThread.IsBackground = true;
         listenThread.Name = "PipeListen";
         listenThread.Start();

         Console.Write(PipeName + " is connected");

      }

      /// <summary>
      /// Each pass serves one client; running is checked only at the top, so after Stop the thread
      /// still waits for one more client before exiting.
      /// </summary>
      private void ListenForClients()
      {
         while (running)
         {
            // Pipe mode 0 gives a byte-stream pipe in blocking mode, with up to 255 instances of
            // this name.
            SafeFileHandle clientHandle = CreateNamedPipe(pipeName, NamedPipeServer.DUPLEX | NamedPipeServer.FILE_FLAG_OVERLAPPED, 0, 255, BUFFER_SIZE, BUFFER_SIZE, 0, IntPtr.Zero);

            if (clientHandle.IsInvalid)
            {
               // An invalid handle or a failed connect ends the listen thread for good; no new
               // clients are accepted after that.
               return;
            }

            int success = ConnectNamedPipe(clientHandle, IntPtr.Zero);

            // a client that connected before the call is reported as ERROR_PIPE_CONNECTED
            if (success == 0 && Marshal.GetLastWin32Error() != ERROR_PIPE_CONNECTED)
            {
               return;
            }

            Client client = new Client();
            client.handle = clientHandle;

            lock (clients)
               clients.Add(client);

            // The readThread field keeps only the latest client's thread; each client thread
            // removes its own entry when it ends.
            readThread = new Thread(new ParameterizedThreadStart(Read));
            readThread.IsBackground = true;
            readThread.Name = "PipeRead1";
            readThread.Start(client);
         }
      }

      /// <summary>
      /// Client mode: opens an existing pipe of the same name for reading and writing and reads
      /// from it on one thread.
      /// </summary>
      private void Connect()
      {
         server = false;

         handle = CreateFile(pipeName, NamedPipeServer.GENERIC_READ | NamedPipeServer.GENERIC_WRITE, 0, IntPtr.Zero, NamedPipeServer.OPEN_EXISTING, NamedPipeServer.FILE_FLAG_OVERLAPPED, IntPtr.Zero);

         if (handle.IsInvalid)
         {
            return;
         }

         connected = true;

         // start up the read thread
         readThread = new Thread(new ThreadStart(Read));
         readThread.IsBackground = true;
         readThread.Name = "PipeRead2";
         readThread.Start();
      }

      /// <summary>
      /// Runs until the client disconnects or a read fails, then closes the handle and removes the
      /// client, so Send stops writing to it.
      /// </summary>
      private void Read(object clientObj)
      {
         Client client = (Client)clientObj;
         client.stream = new FileStream(client.handle, FileAccess.ReadWrite, NamedPipeServer.BUFFER_SIZE, true);

         Read(client.stream);

         client.handle.Close();
         lock (clients)
            clients.Remove(client);
         
      }

      private void Read()
      {
         // set up a stream with the pipe handle
         stream = new FileStream(handle, FileAccess.ReadWrite, NamedPipeServer.BUFFER_SIZE, true);

         Read(stream);

         // all done closing up
         handle.Close();
      }

      /// <summary>
      /// Loops until a read returns 0 bytes or throws, then closes the stream.
      /// </summary>
      private void Read(FileStream stream)
      {
         byte[] buffer = new byte[NamedPipeServer.BUFFER_SIZE];
         // a message may come in several reads, and a read may end inside a character
         Decoder decoder = Encoding.Unicode.GetDecoder();
         // Sized in chars like the byte buffer, which is at least twice what one decode of
         // BUFFER_SIZE bytes can yield.
         char[] chars = new char[NamedPipeServer.BUFFER_SIZE];
         string pending = "";

         while (true)
         {
            int bytesToRead = 0;

            try
            {
               bytesToRead = stream.Read(buffer, 0, NamedPipeServer.BUFFER_SIZE);
            }
            catch
            {
               break;
            }

            // pipe closing
            if (bytesToRead == 0)
               break;

            // add null terminator to end of gathered string
            if (bytesToRead <= NamedPipeServer.BUFFER_SIZE - 2)
            {
               // The guard keeps both writes inside the buffer; a full 131072-byte read skips
               // them.
               buffer[bytesToRead] = (byte)0;
               buffer[bytesToRead + 1] = (byte)0;
            }

            // raise the event for the whole messages; the rest waits for the next read
            pending += new string(chars, 0, decoder.GetChars(buffer, 0, bytesToRead, chars, 0));
            // Ordinal search finds the last end tag, so several complete messages are raised as
            // one string. For pending "<Msg>a</Msg><Msg>b" the tag is at 6, end becomes 12, the
            // event gets "<Msg>a</Msg>", and "<Msg>b" is kept.
            int end = pending.LastIndexOf("</Msg>", StringComparison.Ordinal);
            if (end < 0)
               continue;
            end += "</Msg>".Length;
            if (MessageReceived != null)
               MessageReceived(null, pending.Substring(0, end));
            // Text after the last end tag waits here for the next read; it is lost if the pipe
            // closes first.
            pending = pending.Substring(end);
         }

         // all done closing up
         stream.Close();
      }

      // wait for this method to finish before sending a potentially big file
      public void Send(string msg)
      {

         // convert the message to a byte array
         UnicodeEncoding encoding = new UnicodeEncoding();
         // UnicodeEncoding writes little-endian UTF-16 without a byte order mark, the same
         // encoding the read loop decodes.
         byte[] data = encoding.GetBytes(msg);

         // write it to all of the clients
         lock (clients)
         {
            foreach (Client client in clients)
            {
               // a client whose read thread has not yet opened its stream
               if (client.stream == null)
                  continue;
               // Writes happen under the lock, so adding or removing clients waits; an exception
               // here stops the loop and leaves later clients unwritten.
               client.stream.Write(data, 0, data.Length);
               client.stream.Flush();
            }
         }
      }

      /// <summary>
      /// Only clears the flag; existing client read threads keep running until their pipes close.
      /// </summary>
      public void Stop()
      {
         // stop the thread
         running = false;
      }

      /// <summary>
      /// The handle comes from the listen thread; stream stays null until that client's read thread
      /// opens it.
      /// </summary>
      public class Client
      {
         public SafeFileHandle handle;
         public FileStream stream;
      }

      private string pipeName;
      private string threadName;
      private Thread listenThread;
      private bool running;
      private bool connected;
      private bool server;
      private List<Client> clients;
      private FileStream stream;
      private SafeFileHandle handle;
      private Thread readThread;
   }
}
