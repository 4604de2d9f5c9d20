namespace DALSATRA.Ralritor.DisplayKey.Cradle
{
	/// <summary>
	/// Resolves which display-key server a system code and key belong to, repoints the tunnel or
	/// proxy settings at it, and hands back the local port to connect through.
	/// </summary>
	public class Pod
	{
		private const int DIRECT_PORT = 8302;
		private const int PROXY_PORT = 8303;

		private string podConfFilePath;
		private string connectConfFilePath;
		private SslTunnel stunnel;

		private bool usingStunnel;

		public Pod(string podConfigFile, string connectConfigFile)
		{
			podConfFilePath = podConfigFile;
			connectConfFilePath = connectConfigFile;
			usingStunnel = false;
		}

		public Pod(string podConfigFile, string connectConfigFile, SslTunnel sslTunnel)
		{
			podConfFilePath = podConfigFile;
			connectConfFilePath = connectConfigFile;
			stunnel = sslTunnel;
			usingStunnel = true;
		}

		/// <summary>
		/// Direct mode returns 8302, proxy mode 8303. The server lookup always runs first, so a
		/// lookup failure throws before any config file is touched.
		/// </summary>
		public int getPort(string mls, int keyId)
		{
			int portNumber;

			ConnectionEditor config = new ConnectionEditor(connectConfFilePath);
			string podServer = pickPod(mls, keyId, config);

			//DIRECT CONNECT
			if (config.getDirectConnect())
			{
				// Without an SslTunnel (two-argument constructor) direct mode edits nothing and
				// only returns the port.
				if (usingStunnel)
				{
					updateStunnelConf(podServer);
				}
				portNumber = DIRECT_PORT;
			}

			//PROXY MODE
			else
			{
				updateConnectConfig(config, podServer);
				portNumber = PROXY_PORT;
			}

			return portNumber;        
		}

		/// <summary>
		/// The lookup itself goes through the proxy whenever the connection config is not in direct
		/// mode.
		/// </summary>
		public string pickPod(string mlsCode, int keyId, ConnectionEditor config)
		{
			string podPickServer = getPickServerAddress();
			PodPickClient client;

			if (config.getDirectConnect())
			{
				client = new PodPickClient(podPickServer);
			}
			else
			{
				client = new PodPickClient(podPickServer, config.getProxy());
			}

			return client.getPod(mlsCode, keyId);
		}

		/// <summary>
		/// get the ip address stored in the pod.conf file
		/// postcondition: returns IP address of pod locater server
		/// </summary>
		/// <returns></returns>
		public string getPickServerAddress()
		{
			// Only the first line of the file is used as the lookup server address.
			System.IO.StreamReader sr = new System.IO.StreamReader(podConfFilePath);
			string ipAddress = sr.ReadLine();
			sr.Close();

			return ipAddress;
		}

		/// <summary>
		/// update the stunnel.conf file to point to a new server
		/// calls updateRestart when the server has changed
		/// precondition: provide IP address of new server, valid stunnel.conf file
		/// </summary>
		/// <param name="server"></param>
		public void updateStunnelConf(string server)
		{
			server += ":443";	//appends special port number for stunnel connections

			// The tunnel is restarted only when the target really changes, since each restart
			// stops the process and sleeps five seconds.
			if (server != stunnel.getConnectIp("DIRECT"))
			{
				stunnel.updateRestart("DIRECT", server);
			}
				
			return;
		}

		/// <summary>
		/// saves address to a special location in the connect.config file
		/// so the displayKey will know where to connect
		/// </summary>
		/// <param name="config"></param>
		/// <param name="dkeyServer">dot formatted ip of displayKey server</param>
		public void updateConnectConfig(ConnectionEditor config, string dkeyServer)
		{
			string connectionString = dkeyServer + ":443";

			try
			{
				// A missing final value counts as different, so the catch below writes it too.
				if (connectionString != config.getFinal())
				{
					// Only the fourth field carries a value; the rest are passed empty.
					config.set("", "", "", connectionString, "", "", "");
				}
			}
			catch(ValueNotSetException)
			{
				config.set("", "", "", connectionString, "", "", "");
			}
		
			return;
		}
	}
}
