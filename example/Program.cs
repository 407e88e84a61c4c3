/*
 * reads the SubRip file named first on the command line, prints each entry's number, begin and end
 * in milliseconds and text, writes the list to the second path if one is given, then plays it
 * through a PrintingOwner and sleeps until 200 ms after the latest end.
 */
using System;
using System.Diagnostics;
using System.Threading;
using NSubtitles;

namespace Example
{
	// prints each subtitle action with the milliseconds since Play
	class PrintingOwner : SubtitleOwnerIface
	{
		public Stopwatch Clock = new Stopwatch ();

		public override void SubtitleActionCallback (SubtitleActionE action, string text)
		{
			Console.WriteLine ("{0,6} ms  {1}: {2}", Clock.ElapsedMilliseconds, action, text.Replace ("\r\n", " / "));
		}
	}

	class Program
	{
		// usage: Example input.srt [output.srt]
		static int Main (string[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine ("usage: Example input.srt [output.srt]");
				return 1;
			}

			CSubtitles subs = new CSubtitles (args[0]);
			long lastEnd = 0;
			for (int i = 0; i < subs.Count; i++)
			{
				Console.WriteLine ("{0}: {1} - {2} ms: {3}", i + 1, subs[i].Begin.Time, subs[i].End.Time, subs[i].Text.Replace ("\r\n", " / "));
				// the latest end is kept with Max because entries can overlap, so a
				// later-beginning entry may end sooner.
				lastEnd = Math.Max (lastEnd, subs[i].End.Time);
			}

			if (args.Length > 1)
			{
				subs.ExportToSubRipFile (args[1]);
				Console.WriteLine ("written to {0}", args[1]);
			}

			PrintingOwner owner = new PrintingOwner ();
			subs.SetOwner (owner);
			// the clock starts before Play so printed times count from the start of playback.
			owner.Clock.Start ();
			subs.Play ();
			// wait until the latest end time has passed
			Thread.Sleep ((int) Math.Max (0, lastEnd + 200 - owner.Clock.ElapsedMilliseconds));
			return 0;
		}
	}
}
