// Stand-in for the Unity Ads service (not rebuilt): ads are always ready; Show prints the ad, and
// at the next frame the ad closes and reports Finished, or Skipped when the host set that the
// viewer skips it.
using System;

namespace UnityEngine.Advertisements
{
	public enum ShowResult { Failed, Skipped, Finished }

	public class ShowOptions
	{
		public Action<ShowResult> resultCallback { get; set; }
	}

	public static class Advertisement
	{
		internal static bool skipNext;

		public static bool isShowing { get; private set; }

		public static bool IsReady ()
		{
			return true;
		}

		public static bool IsReady (string placementId)
		{
			return true;
		}

		public static void Show ()
		{
			Show ("video", new ShowOptions ());
		}

		public static void Show (string placementId, ShowOptions options)
		{
			ShowResult result = skipNext ? ShowResult.Skipped : ShowResult.Finished;
			skipNext = false;
			isShowing = true;
			Console.WriteLine ("ad " + placementId + " shown");
			Engine.nextFrame.Add (() => {
				isShowing = false;
				Console.WriteLine ("ad " + placementId + " " + result);
				if (options.resultCallback != null)
					options.resultCallback (result);
			});
		}

		internal static void Reset ()
		{
			skipNext = isShowing = false;
		}
	}
}
