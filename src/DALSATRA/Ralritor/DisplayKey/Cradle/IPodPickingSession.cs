/*
 * Defines the lookup PodPickClient uses to fetch a displayKey server address from a query URL,
 * with or without a proxy.
 */
namespace DALSATRA.Ralritor.DisplayKey.Cradle
{
	public interface IPodPickingSession
	{
		/// <summary>
		/// PodPickClient calls this overload only when it was built with a proxy address.
		/// </summary>
		string getDkeyServerIp(string httpQuery, string proxyServer);
		string getDkeyServerIp(string httpQuery);
	}
}
