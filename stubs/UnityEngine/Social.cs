// Stand-in for UnityEngine.Social and UnityEngine.SocialPlatforms (no sign-in service here): the local user never gets authenticated.
using System;
using UnityEngine.SocialPlatforms;

namespace UnityEngine.SocialPlatforms
{
	public interface ILocalUser
	{
		string id { get; }
		bool authenticated { get; }
		void Authenticate(Action<bool> callback);
	}
}

namespace UnityEngine
{
	public static class Social
	{
		sealed class User : ILocalUser
		{
			public string id => "0";
			public bool authenticated => false;
			public void Authenticate(Action<bool> callback) => callback?.Invoke(false);
		}

		public static ILocalUser localUser { get; } = new User();
	}
}
