// Stand-in for UnityEngine's MonoBehaviour (the engine can't be had here): the scripted component, with
// coroutines and delayed calls run by EngineLoop.
using System.Collections;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, started, onEnabled;

		public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine, null);
		public Coroutine StartCoroutine(string methodName) => Coroutines.Start(this, (IEnumerator)Messages.Find(GetType(), methodName, 0).Invoke(this, null), methodName);

		public void StopCoroutine(Coroutine routine) => Coroutines.Stop(c => c == routine);
		public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(c => c.owner == this && c.root == routine);
		public void StopCoroutine(string methodName) => Coroutines.Stop(c => c.owner == this && c.method == methodName);
		public void StopAllCoroutines() => Coroutines.Stop(c => c.owner == this);

		public void Invoke(string methodName, float time) => Coroutines.Invoke(this, methodName, time);
	}
}
