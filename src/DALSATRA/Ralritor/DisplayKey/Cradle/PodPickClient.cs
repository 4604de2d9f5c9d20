using System;
using System.Net;
using System.Net.Sockets;

namespace DALSATRA.Ralritor.DisplayKey.Cradle
{
	public class PodPickClient
	{
		private string ppServer;
		private string proxyServer;
		private bool useProxy;

		private IPodPickingSession ppSession;

		public PodPickClient(string ppServerAddr)
		{
			ppServer = ppServerAddr;

			ppSession = new PodSession();
		}

		public PodPickClient(string ppServerAddr, string proxy)
		{
			ppServer = ppServerAddr;
			proxyServer = proxy;
			useProxy = true;

			ppSession = new PodSession();
		}

		//this constructor takes in particular kinds of sessions
		// used for testing
		public PodPickClient(string ppServerAddr, string proxy, IPodPickingSession session)
		{
			ppServer = ppServerAddr;
			proxyServer = proxy;
			useProxy = true;

			ppSession = session;
		}

		public string buildQueryString(string sysCode, int keyId)
		{
			//precondition: mls numbers must 4 bytes
			//NOTE: mls must alwys be lower case because of an oddity w/ ASP for webservers
			if (sysCode.Length != 4)
			{
				throw new MlsCodeFormatException();
			}

			return "http://" + ppServer + "/podselect.asp?syscode="
							+ sysCode.ToLower() + "&keyId=" + keyId;

		}

		/// <summary>
		/// Asks the pod picking server for the displayKey server of the given
		/// system code and key, and checks that the response is an ip address.
		/// </summary>
		/// <param name="mlsCode"></param>
		/// <param name="keyId"></param>
		/// <returns></returns>
		public string getPod(string mlsCode, int keyId)
		{
			string queryString = buildQueryString(mlsCode, keyId);

			string response;
			if (useProxy)
			{
				response = ppSession.getDkeyServerIp(queryString, proxyServer);
			}
			else 
			{
				response = ppSession.getDkeyServerIp(queryString);
			}

			// "NONE" is the server's answer for an unknown key and is told apart from a malformed
			// reply.
			if (response == "NONE")
			{
				throw new UnrecognizedKeyException();
			}
			//precondition: string returned is a valid ip address
			try
			{
				// The parse only validates; the original response string is returned unchanged, so
				// a host name would be rejected.
				IPAddress.Parse(response);
			}
			catch
			{
				throw new ResponseFormatException();
			}

			return response;
		}
	}

	#region custom exception classes

	/// <summary>
	/// Base class for errors while picking a pod
	/// </summary>
	public class PodPickingException : Exception
	{
		public PodPickingException()
		{
		}
	}

	/// <summary>
	/// Thrown when the given MLS code is not 4 characters long
	/// </summary>
	public class MlsCodeFormatException : PodPickingException
	{
		public MlsCodeFormatException()
		{
		}
	}


	/// <summary>
	/// Thrown when an unrecognized responce string is obtained from the pick server
	/// </summary>
	public class ResponseFormatException : PodPickingException
	{
		public ResponseFormatException()
		{
		}
	}

	/// <summary>
	/// Thrown when the pick server knows of no maching pod for key/sys codes
	/// </summary>
	public class UnrecognizedKeyException : PodPickingException
	{
		public UnrecognizedKeyException()
		{
		}
	}
	#endregion

	#region session classes

	//this class should contain no code!
	//except that which actually interfaces with the pod
	//i.e. anything that would need to change if the server were different
	public class PodSession : IPodPickingSession
	{
		public string getDkeyServerIp(string httpQuery, string proxyServer)
		{
			WebRequest query = WebRequest.Create(httpQuery);
			query.Proxy = new WebProxy(proxyServer);

			return getResponse(query);
		}

		public string getDkeyServerIp(string httpQuery)
		{
			WebRequest query = WebRequest.Create(httpQuery);
			// A null proxy makes the request bypass any system default proxy.
			query.Proxy = null;

			return getResponse(query);
		}

		/// <summary>
		/// Only the first line of the body is read; a null result (empty body) fails the IP parse
		/// in getPod.
		/// </summary>
		private string getResponse(WebRequest podQuery)
		{
			//request a response
			WebResponse podResponse = podQuery.GetResponse();
			System.IO.Stream rstream = podResponse.GetResponseStream();

			//read in the response
			System.Text.Encoding enc = System.Text.Encoding.GetEncoding("utf-8");
			System.IO.StreamReader responseReader = new System.IO.StreamReader(rstream, enc);
			string response;
			try
			{
				response = responseReader.ReadLine();
			}
			finally
			{
				//clean up, also when the read fails
				responseReader.Close();
				rstream.Close();
				podResponse.Close();
			}

			return response;
		}
	}

	public class MockPodSession : IPodPickingSession
	{
		public string getDkeyServerIp(string httpQuery, string proxyServer)
		{
			return "203.0.113.177";
		}

		public string getDkeyServerIp(string httpQuery)
		{
			return "boo";
		}
	}

	#endregion
}
