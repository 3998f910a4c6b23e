// Stand-in for the Facebook SDK (no sign-in here): initialises, but a login is never granted and API calls answer with an error.
using System.Collections.Generic;
using UnityEngine;

namespace Facebook.Unity
{
	public delegate void InitDelegate();
	public delegate void HideUnityDelegate(bool isUnityShown);
	public delegate void FacebookDelegate<T>(T result) where T : IResult;

	public enum HttpMethod { GET }

	public interface IResult
	{
		string Error { get; }
		bool Cancelled { get; }
		string RawResult { get; }
	}

	public interface ILoginResult : IResult
	{
		AccessToken AccessToken { get; }
	}

	public interface IGraphResult : IResult
	{
		Texture2D Texture { get; }
	}

	public class AccessToken
	{
		public static AccessToken CurrentAccessToken => null;
		public string UserId { get; }
		public IEnumerable<string> Permissions { get; }
	}

	public sealed class FB
	{
		class Failure : ILoginResult, IGraphResult
		{
			public string Error => "Facebook is not available";
			public bool Cancelled => false;
			public string RawResult => null;
			public AccessToken AccessToken => null;
			public Texture2D Texture => null;
		}

		public static bool IsInitialized { get; private set; }
		public static bool IsLoggedIn => false;

		public static void Init(InitDelegate onInitComplete = null, HideUnityDelegate onHideUnity = null, string authResponse = null)
		{
			IsInitialized = true;
			if (onInitComplete != null)
				EngineLoop.Post(() => onInitComplete());
		}

		public static void ActivateApp() { }

		public static void LogOut() { }

		public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
		{
			if (callback != null)
				EngineLoop.Post(() => callback(new Failure()));
		}

		public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null, IDictionary<string, string> formData = null)
		{
			if (callback != null)
				EngineLoop.Post(() => callback(new Failure()));
		}
	}
}
