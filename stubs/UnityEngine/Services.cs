// Stand-ins for the services the scripts reach that are not rebuilt here: the social platform
// (sign-in, leaderboards, achievements) and the sound device. Each prints what it is given.
using System;

namespace UnityEngine
{
	public static class Social
	{
		public static void ReportProgress (string achievementID, double progress, Action<bool> callback)
		{
			Console.WriteLine ("achievement " + achievementID + " " + progress);
			callback (true);
		}

		public static void ReportScore (long score, string board, Action<bool> callback)
		{
			Console.WriteLine ("score " + score + " to " + board);
			callback (true);
		}

		public static void ShowLeaderboardUI ()
		{
			Console.WriteLine ("leaderboard shown");
		}
	}

	public class AudioClip : Object
	{
	}

	public class AudioSource : Component
	{
		public void PlayOneShot (AudioClip clip)
		{
			Console.WriteLine ("sound " + clip.name);
		}
	}
}
