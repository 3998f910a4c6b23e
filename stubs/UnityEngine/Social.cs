// Stand-in for UnityEngine.Social and UnityEngine.SocialPlatforms (no sign-in service here): the local user never gets authenticated.
using System;
using UnityEngine.SocialPlatforms;

namespace UnityEngine.SocialPlatforms
{
	public interface IUserProfile
	{
		string id { get; }
	}

	public interface ILocalUser : IUserProfile
	{
		bool authenticated { get; }
		void Authenticate(Action<bool> callback);
	}

	public interface ISocialPlatform
	{
		ILocalUser localUser { get; }
	}

	public sealed class Local : ISocialPlatform
	{
		sealed class User : ILocalUser
		{
			public string id => "0";
			public bool authenticated => false;
			public void Authenticate(Action<bool> callback) => callback?.Invoke(false);
		}
		public ILocalUser localUser { get; } = new User();
	}
}

namespace UnityEngine
{
	public static class Social
	{
		public static ISocialPlatform Active { get; set; } = new Local();
		public static ILocalUser localUser => Active.localUser;
	}
}
