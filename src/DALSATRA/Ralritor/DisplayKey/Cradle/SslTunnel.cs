using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace DALSATRA.Ralritor.DisplayKey.Cradle

{
	public class SslTunnel
	{
		private string binary_file;
		private string config_file;
		private Process proc;

		/// <summary>
		/// Only the file name suffix is checked here; existence is not.
		/// </summary>
		public SslTunnel(string exe_path, string conf_path)
		{
			//check for some common configuration errors
			if(!conf_path.EndsWith("stunnel.conf"))
			{
				throw new BadConfFileNameException();
			}

			//initialize values
			binary_file = exe_path;
			config_file = conf_path;
		}

		#region application management methods (start, stop, updateRestart)
		public void start()
		{
			if (!File.Exists(binary_file))
			{
				throw new FileNotFoundException();
			}

			proc = Process.Start(binary_file);
		}

		public void stop()
		{
			// Assumes start() has already run in this instance, since proc is set only there.
			proc.Kill();
		}

		/// <summary>
		/// Order matters: the process is stopped before the file is rewritten and restarted
		/// afterwards so it rereads the new target. The sleep gives the tunnel time to come up
		/// before callers connect.
		/// </summary>
		public void updateRestart(string sectionTag, string newIp)
		{
			stop();
			updateConnectIp(sectionTag, newIp);
			start();

			//NOTE: if code takes longer than expected to conenct, try increase this number
			Thread.Sleep(5000); 
		}
		#endregion

		#region stunnel.conf editing methods (getConnectIp, updateConnectIP)
		/// <summary>
		/// get the connect IP from a specified section ("ProxyChannels", "DIRECT", etc)
		/// </summary>
		/// <returns></returns>
		public string getConnectIp(string sectionTag)
		{
			StreamReader configFile = new StreamReader(config_file);
			string currentLine = null;
			string connectIp = null;

			//get to the section we're looking for
			while(currentLine != "[" + sectionTag + "]")
			{
				if (configFile.Peek() == -1)
				{
					configFile.Close();
					throw new ConfFileFormatException();
				}
				currentLine = configFile.ReadLine();
			}

			currentLine = configFile.ReadLine();
			if (currentLine != null && currentLine.StartsWith("accept="))
			{
				currentLine = configFile.ReadLine() ?? "";
				string[] splitString = currentLine.Split(new char[] {'='});
				
				//pull out the ip address if we find the connect line
				if(splitString.Length == 2 && splitString[0] == "connect")
				{
					connectIp = splitString[1];
				}
			}

			configFile.Close();

			//if we didn't find the connect line, throw an exception
			if (connectIp == null)
			{
				throw new ConfFileFormatException();
			}

			return connectIp;
		}

		/// <summary>
		/// update the connect ip, specified by section tag, with a new ip
		/// </summary>
		/// <param name="newIp"></param>
		public void updateConnectIp(string sectionTag, string newIp)
		{
			// Called for validation only, so a badly formed file throws before the temporary file
			// is created.
			this.getConnectIp(sectionTag);

			// The temporary file lives in the current working directory, not beside config_file.
			StreamWriter tempConfigFile = new StreamWriter("stunnel.conf.tmp");
			StreamReader oldConfigFile = new StreamReader(config_file);
			string currentLine = null;
			
			//write out everything until we get to the section we're looking for
			while(currentLine != "[" + sectionTag + "]")
			{
				//the section is known to exist
				// bc of the getConnectIp(sectionTag) call above
				currentLine = oldConfigFile.ReadLine();
				tempConfigFile.WriteLine(currentLine);
			}

			//update the "correct" section
			currentLine = oldConfigFile.ReadLine();
			if (currentLine.StartsWith("accept="))
			{
				tempConfigFile.WriteLine(currentLine);

				//update the line following "accept="
				currentLine = oldConfigFile.ReadLine();
				// Must match the parsing in getConnectIp, or a file that passed validation could
				// be rewritten without its connect line.
				string[] splitString = currentLine.Split(new char[]{'='});
				//NOTE: code comes from getConnectIp(...), if getConnectIp(...)
				//		changes, you must also make consistent changes here
				if(splitString.Length == 2 && splitString[0] == "connect")
				{
					tempConfigFile.WriteLine("connect=" + newIp);
				}
			}

			//copy the rest of the old file into the new file
			bool done = false;
			while(done == false)
			{
				if (oldConfigFile.Peek() != -1)
				{
					currentLine = oldConfigFile.ReadLine();
					tempConfigFile.WriteLine(currentLine);
				}
				else
				{
					done = true;
				}
			}

			//replace the old stunnel.conf file w/ the new one
			tempConfigFile.Close();
			oldConfigFile.Close();
			// Copy with overwrite, then delete, replaces the original only after the full new
			// content is written and closed.
			File.Copy("stunnel.conf.tmp", config_file, true);
			File.Delete("stunnel.conf.tmp");
		}
		#endregion
	}
	#region Exception Classes

	public class BadConfFileNameException : Exception
	{
		public BadConfFileNameException()
		{
		}
	}

	public class ConfFileFormatException : Exception
	{
		public ConfFileFormatException()
		{
		}
	}

	public class CantFindStunnelException : Exception
	{
		public CantFindStunnelException()
		{
		}
	}

	#endregion
}
