namespace PrideTix
{
	using System;
	using System.Configuration;
    using System.Net.Sockets;
    using System.Threading;
    using System.Net;

	/// <summary>
	/// This class does nothing more than listen on port #8888
	/// for TCP/IP connection requests and spawns a new thread
	/// to handle the new request which is represented by the
	/// RequestHandler class
	/// </summary>
    public class ThreadHost
    {
        private WmiConfig config = new WmiConfig();
        private IMyObserver observer;

        /// <summary>
        /// Blocks forever, accepting clients and starting one below-normal-priority thread per
        /// connection.
        /// </summary>
        public void execute()
        {
            
            //listen on port as defined in Port config key or default to 8888 if not found
            int port = 8888;
            if (ConfigurationManager.AppSettings["ListenOnPort"] != null)
            {
                // A non-numeric ListenOnPort throws here, before the listener starts.
                port = Convert.ToInt32(ConfigurationManager.AppSettings["ListenOnPort"]);
            }
            TcpListener myListener = new TcpListener(IPAddress.Any, port);//8888
            myListener.Start();

            int clientNo = 0;
            while (true)
            {   //infinite loop
                
                // The number is taken before accept, so a failed accept still uses one and client
                // numbers can skip.
                clientNo++;
                TcpClient clientSocket;
                RequestHandler requestDelegate;
            	// A failure to accept or to build a handler skips that client and keeps the
            	// listener running.
            	try
            	{
                    clientSocket = myListener.AcceptTcpClient();
            	    requestDelegate = createHandler(clientSocket, clientNo.ToString());
            	}
            	catch (Exception) { continue; }
                // Only the observer most recently set through addObserver is attached to new
                // handlers.
                if (observer != null)
                {
                    requestDelegate.addObserver(observer);
                }
                Thread ctThread = new Thread(requestDelegate.ServiceIncomingRequest);
                ctThread.Name = "Client #" + Convert.ToString(clientNo);
                ctThread.Priority = ThreadPriority.BelowNormal;
                ctThread.Start();
            }

        }

        public RequestHandler createHandler(TcpClient client, string name) {
            return new RequestHandler(client, name, config);
        }

        public void addObserver(IMyObserver observer)
        {
            this.observer = observer;
        }

        /// <summary>
        /// Missing keys keep the WmiConfig defaults. All handlers share this instance. A
        /// non-integer WMITimeout throws.
        /// </summary>
        public void loadConfig() {
            if (ConfigurationManager.AppSettings["UserID"] != null)
            {
                config.userid = ConfigurationManager.AppSettings["UserID"];
            }
            if (ConfigurationManager.AppSettings["Password"] != null)
            {
                config.password = ConfigurationManager.AppSettings["Password"];
            }
            if (ConfigurationManager.AppSettings["WMITimeout"] != null)
            {
                config.timeout = int.Parse(ConfigurationManager.AppSettings["WMITimeout"]);
            }
        }
    }
}
