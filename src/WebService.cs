/*
 * Base for HTTP service components. It holds the root URL given to Init, and its BindRequest
 * overloads copy the caller's callbacks onto an HttpRequest. Subclasses build a request on
 * rootUrl, bind it, then call Send. Echo sends a bare request to the root with the waiting haze
 * turned off.
 */
using System;
using BestHTTP;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class WebService : MonoBehaviour
{
	protected string rootUrl;

	public string RootUrl
	{
		get
		{
			return this.rootUrl;
		}
	}

	/// <summary>
	/// Must run before any request is built, since rootUrl is null until it is set here.
	/// </summary>
	public void Init(string url)
	{
		this.rootUrl = url;
	}

	public virtual HttpRequest Echo()
	{
		HttpRequest httpRequest = new HttpRequest(rootUrl);
		httpRequest.EnableWaitingHaze = false;
		httpRequest.Send();
		return httpRequest;
	}

	protected virtual void BindRequest(HttpRequest request, Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError, Action<HttpRequest, HTTPResponse> OnResponseDataDownloaded)
	{
		request.OnResponseHttpError = OnResponseHttpError;
		request.OnResponseDataDownloaded = OnResponseDataDownloaded;
	}

	protected virtual void BindRequest(HttpRequest request, Action<HttpRequest, JObject> OnResponseSuccess, Func<HttpRequest, JObject, bool> OnResponseError, Action<HttpRequest, HTTPRequest, HTTPResponse, bool> OnResponseHttpError)
	{
		request.OnResponseSuccess = OnResponseSuccess;
		request.OnResponseError = OnResponseError;
		request.OnResponseHttpError = OnResponseHttpError;
	}
}
