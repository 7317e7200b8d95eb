/*
 * Decides whether anyone is logged on to a remote Windows machine by querying its root\cimv2 WMI
 * namespace for explorer.exe processes and asking each one for its owner. The connection uses
 * impersonation and packet-level authentication. Outcomes, failures included, are returned in a
 * Response value instead of being thrown.
 */
namespace PrideTix
{
	using System;
    using System.Runtime.InteropServices;
    using System.Management;

	public class WMIRequest
	{

		public WMIRequest.Response IsLoggedIn(string prmComputer, WmiConfig config)
		{
			Response response;
			response = new Response();
			ConnectionOptions connOptions = new ConnectionOptions();
			response.AdditionalInfo = "";
			try
			{
				connOptions.Impersonation = System.Management.ImpersonationLevel.Impersonate;
				connOptions.Authentication = System.Management.AuthenticationLevel.Packet;

                // if userid and password supplied, use them, otherwise do a trusted connection
                if (config.userid != "" & config.password != "")
                {
                    connOptions.Username = config.userid;
                    connOptions.Password = config.password;
                }
                // The timeout value is interpreted in seconds.
                connOptions.Timeout = TimeSpan.FromSeconds(config.timeout);

				ManagementScope mgtScope = new ManagementScope(@"\\" + prmComputer + @"\root\cimv2", connOptions);

				ObjectQuery mgtObjectQuery = new ObjectQuery("Select * from Win32_Process Where Name='explorer.exe'");
				using ManagementObjectSearcher searchMgtO = new ManagementObjectSearcher(mgtScope, mgtObjectQuery);
				
				using ManagementObjectCollection procMgtOCollection = searchMgtO.Get();

				// GetOwner fills this array as its output arguments: index 0 is the user name,
				// index 1 the domain. The array is reused for each process.
				String[] user = new string[2];

				if(procMgtOCollection.Count >0)
				{
					foreach(ManagementObject mgtO in procMgtOCollection)
					{
				
						mgtO.InvokeMethod("GetOwner", user); 
						string userName = "" ; string userDomain = ""; string userDomainAndName = "";
						userName = user[0];
						if(user[0] == null){userName = "";}
						userDomain = user[1];
						if(userDomain == null){userDomain = "";}else{userDomain = userDomain + "\\" ;}
						userDomainAndName = userDomain + userName;
						// Any named owner sets LoggedIn, and a later process with no owner cannot
						// downgrade it. With several owners, AdditionalInfo keeps the last one
						// found.
						if(userDomainAndName != ""){
							response.response = enumResponse.LoggedIn;
							response.AdditionalInfo = userDomainAndName;
						}else if(response.response != enumResponse.LoggedIn){
							response.response = enumResponse.NotLoggedIn;
						}
						mgtO.Dispose();
				
					}
				}else{
					response.response = enumResponse.NotLoggedIn;
				}
				
				
			}
			catch(COMException e)
			{
				// One specific COM error code is reported as NoResponseFromPC; any other COM error
				// is returned with its message.
				if(e.ErrorCode == -2147023174){
					response.response = enumResponse.NoResponseFromPC;
				}else{
					response.response = enumResponse.ErrorOccurred;
					response.AdditionalInfo = e.Message;
				}
			}
			catch(Exception e)
			{
				// Access denial is recognised only from the exception's message text, not from an
				// error code.
				if(e.Message.IndexOf("HRESULT: 0x80070005")>0){
					response.response = enumResponse.AccessDenied;
				}else{
					response.response = enumResponse.ErrorOccurred;
					response.AdditionalInfo = e.Message;
				}
			}
			
			return response;
		}

		/// <summary>
		/// A fresh Response has response 0, which is NoResponseFromPC, so each path in IsLoggedIn
		/// sets the field explicitly.
		/// </summary>
		public struct Response
		{
			public enumResponse response;
			public string AdditionalInfo;
		}

		public enum enumResponse
		{
			NoResponseFromPC = 0,
			NotLoggedIn = 1,
			LoggedIn = 2,
			AccessDenied = 3,
			ErrorOccurred = 4,
		}
	}
}
