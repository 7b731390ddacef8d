/*
 * Measures elapsed wall time with a Stopwatch: construction or Reset starts timing from zero, each
 * AddSubdivision closes a lap measured since the previous mark, and LogReport prints every lap
 * followed by the time of the last mark as the total.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Minority
{
	//--------------------------------------------------------------------------------
	// Times the laps between the marks of a call site, then logs them on one line.
	public class CallSiteProfiler
	{
		private string name;
		private Stopwatch stopwatch = new Stopwatch();
		/// <summary>
		/// Elapsed milliseconds at the most recent AddSubdivision; the report uses it as the total,
		/// so time after the last mark is left out. Marks at 2 ms and 5 ms give laps of 2 and 3 and
		/// a total of 5.
		/// </summary>
		private double lastMark;
		private List<string> labels = new List<string>();
		private List<double> durations = new List<double>();



		//--------------------------------------------------------------------------------
		public CallSiteProfiler(string in_name)
		{
			Reset(in_name);
		}



		//--------------------------------------------------------------------------------
		public void Reset(string in_name)
		{
			name = in_name;
			labels.Clear();
			durations.Clear();
			lastMark = 0.0;
			// Reset followed by Start restarts the clock from zero even when it was already
			// running.
			stopwatch.Reset();
			stopwatch.Start();
		}



		//--------------------------------------------------------------------------------
		// Ends the current lap under this label.
		public void AddSubdivision(string in_label)
		{
			double now = stopwatch.Elapsed.TotalMilliseconds;
			labels.Add(in_label);
			// labels and durations always grow together, so index i of one matches index i of the
			// other.
			durations.Add(now - lastMark);
			lastMark = now;
		}



		//--------------------------------------------------------------------------------
		public void LogReport()
		{
			StringBuilder report = new StringBuilder(name);
			for (int i = 0; i < labels.Count; i++)
			{
				// Each label is followed directly by its lap time with three decimals and " ms".
				report.Append(labels[i]).Append(durations[i].ToString("0.000")).Append(" ms");
			}
			report.Append(" total: ").Append(lastMark.ToString("0.000")).Append(" ms");

			UnityEngine.Debug.Log(report.ToString());
		}
	}
}
