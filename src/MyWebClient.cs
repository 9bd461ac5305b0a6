/*
 * A WebClient whose requests go through the client's proxy, time out after ten seconds and bypass
 * every cache.
 */
using System;
using System.Net;
using System.Net.Cache;

namespace cRPGLauncher
{
	class MyWebClient : WebClient
	{
		protected override WebRequest GetWebRequest(Uri address)
		{
			WebRequest request = WebRequest.Create(address);
			request.Proxy = Proxy;
			request.Timeout = 10000;

			request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

			return request;
		}
	}
}
