using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Singleton service that sends register and login requests to rootUrl, which must be set through
/// Init before either call.
/// </summary>
public class LoginService : WebService
{
	#region Init / Destroy
	
	public LoginService()
	{
	}
	
	private static LoginService instance;
	
	/// <summary>
	/// Экземпляр одиночки.
	/// Устанавливается экземпляр в методе Awake.
	/// </summary>
	public static LoginService Instance
	{
		get
		{
			return LoginService.instance;
		}
	}
	
	private void Awake()
	{
		// A second instance only logs and keeps the first one as Instance.
		if(instance != null)
		{
			Debug.LogError("More than one instance of LoginService");
			return;
		}
		
		instance = this;
	}
	
	/// <summary>
	/// Clears Instance only if this object is the current instance.
	/// </summary>
	private void OnDestroy()
	{
		if(instance == this)
		{
			instance = null;
		}
	}
	
	#endregion
	
	/// <summary>
	/// Регистрация игрока.
	/// </summary>
	/// <param name="accessType">Вид учетной записи.</param>
	/// <param name="accessId">Идентификатор учетной записи. Для гостей передается null.</param>
	/// <param name="OnResponseSuccess">Колбэк на удачный ответ сервера.</param>
	public HttpRequest RegisterPlayer(string accessType, string accessId, 
	                                  Action<HttpRequest, JObject> OnResponseSuccess = null, 
	                                  Func<HttpRequest, JObject, bool> OnResponseError = null,
	                                  Action<HttpRequest, BestHTTP.HTTPRequest, BestHTTP.HTTPResponse, bool> OnResponseHttpError = null)
	{
		JObject jRequest = new JObject();
		jRequest.Add("access_type", accessType);
		// Guests send only access_type, so an empty accessId is treated like null and the key is
		// left out.
		if(!string.IsNullOrEmpty(accessId))
		{
			jRequest.Add("access_id", accessId);
		}

		HttpRequest httpRequest = new HttpRequest(rootUrl, "register", jRequest);
		BindRequest(httpRequest, OnResponseSuccess, OnResponseError, OnResponseHttpError);
		// The request is sent before it is returned, so the caller can keep it but cannot change
		// callbacks before sending.
		httpRequest.Send();
		return httpRequest;
	}
	
	/// <summary>
	/// Аутентификация игрока.
	/// </summary>
	/// <param name="accessId">Ид.учетной записи.</param>
	/// <param name="accessType">Вид учетной записи.</param>
	/// <param name="OnResponseSuccess">Action for Successes</param>
	public HttpRequest LoginPlayer(string accessId, string accessType, 
	                                  Action<HttpRequest, JObject> OnResponseSuccess = null, 
	                                  Func<HttpRequest, JObject, bool> OnResponseError = null,
	                                  Action<HttpRequest, BestHTTP.HTTPRequest, BestHTTP.HTTPResponse, bool> OnResponseHttpError = null)
	{
		JObject jRequest = new JObject();
		jRequest.Add("access_id", accessId);
		jRequest.Add("access_type", accessType);

		HttpRequest httpRequest = new HttpRequest(rootUrl, "login", jRequest);
		BindRequest(httpRequest, OnResponseSuccess, OnResponseError, OnResponseHttpError);
		httpRequest.Send();
		return httpRequest;
	}
}
