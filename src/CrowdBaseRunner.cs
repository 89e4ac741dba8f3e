/*
 * Runs the crowd frame and grave-marker tick every Update, and times frames: an early-ordered
 * probe stamps Update start, and an end-of-frame coroutine stamps the end to derive gap and busy
 * time.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
	public class CrowdBaseRunner : MonoBehaviour
	{
		private void Update()
		{
			MelteVan.CrowdBase.Frame();
			try { MelteVan.CrowdTombs.Tick(); } catch { }
		}
	}

	[UnityEngine.DefaultExecutionOrder(-32000)]
	public class FrameStartProbe : MonoBehaviour
	{
		public static float LastEof;
		public static float UpdateStart;
		public static float Gap;   // end-of-frame to Update start
		public static float Cpu;   // Update start to end-of-frame
		/// <summary>
		/// Gap stays zero until the coroutine records a first end-of-frame time.
		/// </summary>
		void Update() { UpdateStart = Time.realtimeSinceStartup; if (LastEof > 0) Gap = UpdateStart - LastEof; }
		System.Collections.IEnumerator Start()
		{
			var w = new WaitForEndOfFrame();
			while (true) { yield return w; LastEof = Time.realtimeSinceStartup; Cpu = LastEof - UpdateStart; }
		}
	}
}
