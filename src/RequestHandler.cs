/*
 * Serves one TCP client with a line protocol. It reads a line, checks that it has the form
 * "TESTLOGGEDON <host>", runs a WMI logged-on check against that host with the shared WmiConfig,
 * and writes back one reply line. processInboundRequest has three results: null at end of stream
 * (the loop stops), "" after it has already sent an error reply (the loop waits for the next
 * line), or the trimmed host name. Registered observers are told "Connection Terminated" when a
 * read or write fails with IOException. When the loop ends, the streams and the socket are closed.
 */
namespace PrideTix
{
	using System.Net.Sockets;
	using System;
	using System.IO;
	using System.Collections.Generic;

	public class RequestHandler
	{
		private TcpClient socketConnection;
		private string clientNo;
        private NetworkStream socketDataStream;
		private StreamReader inputStream;
		private StreamWriter outputStream;
        WmiConfig config;

        List<IMyObserver> observers = new List<IMyObserver>();
        
		public RequestHandler(TcpClient prmClientSocket, string prmClientNo, WmiConfig config)
		{
			socketConnection  = prmClientSocket;
            socketDataStream = socketConnection.GetStream();
            inputStream = new StreamReader(socketDataStream);
            outputStream = new StreamWriter(socketDataStream);
			clientNo = prmClientNo;
            this.config = config;
		}

        public void ServiceIncomingRequest()
        {
            // Connected only reflects the last I/O, so the loop usually ends through one of the
            // breaks below.
            while (socketConnection.Connected)
            {
                //read a command... we only understand one command
                //TESTLOGGEDON <machine>
                String input = "";
                try
                {
                    // ReadLine returns null once the peer closes the connection, and
                    // processInboundRequest passes that on as null.
                    input = inputStream.ReadLine();
                }
                catch (IOException)
                {
                    notify("Connection Terminated");
                    break;
                }
                catch (Exception)
                {
                    // Any other read failure ends the session without notifying observers, but the
                    // socket is still closed after the loop.
                    break;
                }
                string targetMachine = processInboundRequest(input);
                if (targetMachine == null)
                {
                    //socket closed
                    break;
                }
                else if (targetMachine == "")
                {
                    continue;
                }
                // This call blocks the client's thread for the WMI query, which can last up to
                // config.timeout seconds.
                WMIRequest.Response response = new WMIRequest().IsLoggedIn(targetMachine, config);
                sendResponse(processWMIResponse(targetMachine, response));
            }
            closeSocket();
        }

        //<message_type> <subject> <message>
        //example: TESTLOGGEDON <computername> Free
        private string processWMIResponse(string targetMachine, WMIRequest.Response response) {
            switch (response.response)
            { 
                case WMIRequest.enumResponse.NoResponseFromPC:
                    return "TESTLOGGEDON " + targetMachine + " ERROR NO_RESPONSE_FROM_PC";
                case WMIRequest.enumResponse.NotLoggedIn:
                    return "TESTLOGGEDON " + targetMachine + " FREE";
                case WMIRequest.enumResponse.LoggedIn:
                    return "TESTLOGGEDON " + targetMachine + " USED " + response.AdditionalInfo;
                case WMIRequest.enumResponse.AccessDenied:
                    return "TESTLOGGEDON " + targetMachine + " ERROR ACCESS_DENIED";
                case WMIRequest.enumResponse.ErrorOccurred:
                    return "TESTLOGGEDON " + targetMachine + " ERROR INTERNAL_ERROR";
                default:
                    return "TESTLOGGEDON " + targetMachine + "UNKNOWN ERROR";
            }
        }

        private string processInboundRequest(string input)
        { 
            //we only know about the TESTLOGGEDON command
            string response = "";
            if (input == null){
                //socket closed
                return null;
            }

            // A blank or whitespace-only line is answered with an error reply, and the connection
            // stays open.
            if(input.Trim() == ""){
                response = "TESTLOGGEDON ERROR MALFORMED_COMMAND";
                sendResponse(response);
                return "";
            }
            // The split is on single spaces, so "TESTLOGGEDON  pc1" (two spaces) or a trailing
            // space gives more than two parts and is rejected as malformed.
            string[] request = input.Split(' ');
            if (request.Length != 2)
            {
                // No host can be isolated here, so the reply echoes the whole trimmed input.
                response = "TESTLOGGEDON " + input.Trim() + " ERROR MALFORMED_COMMAND";
				sendResponse(response);
                return "";
            }
            if (request[0].Trim() != "TESTLOGGEDON")
            {
                response = "TESTLOGGEDON " + request[1].Trim() + " ERROR UNRECOGNISED_COMMAND";
				sendResponse(response);
                return "";
            }
            // CheckHostName returns Unknown for anything that is not a DNS name or an IPv4/IPv6
            // address, so only host-shaped text reaches the WMI path.
            if (Uri.CheckHostName(request[1].Trim()) == UriHostNameType.Unknown)
            {
                response = "TESTLOGGEDON " + request[1].Trim() + " ERROR MALFORMED_COMMAND";
				sendResponse(response);
                return "";
            }
            return request[1].Trim();
        }

        private void closeSocket() {
            socketDataStream.Close();
            inputStream.Close();
            outputStream.Close();
            socketConnection.Close();
        }

		/// <summary>
		/// Only IOException is caught; in that case the reply is lost and observers are notified,
		/// while other exceptions propagate to the caller.
		/// </summary>
		private void sendResponse(string subject){
			try
			{
				outputStream.WriteLine(subject);
				outputStream.Flush();
			}
			catch (IOException)
			{
				notify("Connection Terminated");
			}
		}

        public void addObserver(IMyObserver observer)
        {
            observers.Add(observer);
        }

        /// <summary>
        /// Observers are called on this handler's own thread, once per registered observer in the
        /// order they were added.
        /// </summary>
        private void notify(string subject)
        {
            foreach(IMyObserver observer in observers){
                observer.notify(subject);
            }
        }
	}
}
