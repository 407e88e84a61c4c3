/*
 * xUnit tests for CSubtitles: parsing SubRip files, keeping entries ordered by begin time,
 * exporting and reading back, and timed playback. Playback tests attach a RecordingOwner through
 * Play and poll its calls with WaitFor, so the expected sequences rest on the subtitle times being
 * real milliseconds of wall-clock time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NSubtitles;
using Xunit;

public class SubtitlesTests
{
	// records every callback it gets
	class RecordingOwner : SubtitleOwnerIface
	{
		public List <string> Calls = new List <string> ();

		public override void SubtitleActionCallback (SubtitleActionE action, string text)
		{
			// locked because WaitFor copies the list from the test thread while callbacks add to
			// it.
			lock (Calls) Calls.Add (action + " " + text);
		}

		// waits until count calls came in or the time is up, returns a copy
		public List <string> WaitFor (int count, int millis)
		{
			// polls every 10 ms and stops at count calls or once the sleeps add up to millis, so a
			// test expecting no more calls waits the whole time.
			for (int waited = 0; waited < millis && Snapshot ().Count < count; waited += 10)
				Thread.Sleep (10);
			return Snapshot ();
		}

		List <string> Snapshot ()
		{
			// the copy is taken under the lock so callers compare it without racing later
			// callbacks.
			lock (Calls) return new List <string> (Calls);
		}
	}

	static string WriteTemp (string content)
	{
		// a new GUID folder per call keeps each test's file apart.
		string dir = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ());
		Directory.CreateDirectory (dir);
		string path = Path.Combine (dir, "test.srt");
		File.WriteAllText (path, content);
		return path;
	}

	static RecordingOwner Play (CSubtitles subs)
	{
		RecordingOwner owner = new RecordingOwner ();
		subs.SetOwner (owner);
		subs.Play ();
		return owner;
	}

	[Fact]
	public void ReadsSrtFile ()
	{
		// 00:01:02,003 gives 60000 + 2000 + 3 = 62003 ms; extra blank lines, a two-line text and a
		// last entry with no trailing newline are all covered.
		string path = WriteTemp ("1\n00:00:01,005 --> 00:00:02,500\nfirst\n\n\n"
			+ "2\n00:01:02,003 --> 01:00:00,000\nsecond\nline two\n\n"
			+ "3\n01:00:01,000 --> 01:00:02,000\nlast");

		CSubtitles subs = new CSubtitles (path);

		Assert.Equal (3, subs.Count);
		Assert.Equal (1005, subs[0].Begin.Time);
		Assert.Equal (2500, subs[0].End.Time);
		Assert.Equal ("first", subs[0].Text);
		Assert.Equal (62003, subs[1].Begin.Time);
		Assert.Equal (3600000, subs[1].End.Time);
		Assert.Equal ("second\r\nline two", subs[1].Text);
		Assert.Equal (3601000, subs[2].Begin.Time);
		Assert.Equal ("last", subs.GetByIndex (2).Text);

		// numbering from 0 with a gap, and a bad timing line, lose only the bad entry
		path = WriteTemp ("0\n00:00:01,000 --> 00:00:02,000\na\n\n2\n00:00:0x,000 --> 00:00:04,000\nbad\n\n"
			+ "3\n00:00:05,000 --> 00:00:06,000\nb\n");
		// the 0x timing line drops only entry 2, leaving a and b.
		subs = new CSubtitles (path);
		Assert.Equal (2, subs.Count);
		Assert.Equal ("b", subs[1].Text);
	}

	[Fact]
	public void EditKeepsListSortedByBegin ()
	{
		CSubtitles subs = new CSubtitles ();
		subs.Add (3000, 4000, "c");
		subs.Add (new Subtitle (1000, 2000, "a"));
		CSubtitles other = new CSubtitles ();
		other.Add (2000, 2500, "b");
		other.Add (5000, 6000, "d");
		// c was added before a, and Insert puts b between them and d last, so order follows begin
		// time, not call order.
		subs.Insert (other);

		Assert.Equal ("a b c d", string.Join (" ", Texts (subs)));

		// Remove takes an index, and index 1 is b after sorting.
		subs.Remove (1);
		Assert.Equal ("a c d", string.Join (" ", Texts (subs)));

		subs.RemoveAll ();
		Assert.Equal (0, subs.Count);
	}

	static List <string> Texts (CSubtitles subs)
	{
		List <string> texts = new List <string> ();
		for (int i = 0; i < subs.Count; i++)
			texts.Add (subs[i].Text);
		return texts;
	}

	[Fact]
	public void ExportWritesZeroPaddedTimesAndReadsBack ()
	{
		CSubtitles subs = new CSubtitles ();
		// 90000000 ms is 25 hours, so the hour field goes past 24.
		subs.Add (1005, 62003, "one\r\ntwo");
		subs.Add (90000000, 90000001, "late");
		string path = WriteTemp ("");

		subs.ExportToSubRipFile (path);

		string[] lines = File.ReadAllLines (path);
		Assert.Equal ("00:00:01,005 --> 00:01:02,003", lines[1]);
		Assert.Equal ("25:00:00,000 --> 25:00:00,001", lines[6]);
		CSubtitles read = new CSubtitles (path);
		Assert.Equal (2, read.Count);
		Assert.Equal (1005, read[0].Begin.Time);
		Assert.Equal (62003, read[0].End.Time);
		Assert.Equal ("one\r\ntwo", read[0].Text);
		Assert.Equal (90000001, read[1].End.Time);
	}

	[Fact]
	public void PlayCallsBeginAndEndInOrder ()
	{
		CSubtitles subs = new CSubtitles ();
		subs.Add (100, 300, "one");
		subs.Add (600, 800, "two");

		RecordingOwner owner = Play (subs);

		// begin 100, end 300, begin 600, end 800 ms; 5000 is only an upper bound.
		Assert.Equal (new[] { "SubtitleBegin one", "SubtitleEnd one", "SubtitleBegin two", "SubtitleEnd two" },
			owner.WaitFor (4, 5000));
	}

	[Fact]
	public void SeekInsideSubtitleShowsItAndPastTheEndShowsNothing ()
	{
		CSubtitles subs = new CSubtitles ();
		subs.Add (100, 600, "one");
		subs.Add (700, 800, "two");
		subs.Seek (300);
		// seeking to 300, inside 100 to 600, shows one at once and WaitFor returns after its end,
		// before two begins at 700.
		Assert.Equal (new[] { "SubtitleBegin one", "SubtitleEnd one" }, Play (subs).WaitFor (2, 5000));

		subs = new CSubtitles ();
		subs.Add (100, 200, "one");
		subs.Seek (300);
		// with the seek past every end nothing comes, so WaitFor runs its full 400 ms.
		Assert.Empty (Play (subs).WaitFor (1, 400));

		// Seek while playing goes on from the new position
		subs = new CSubtitles ();
		subs.Add (100, 600, "one");
		subs.Add (1000, 1200, "two");
		RecordingOwner owner = Play (subs);
		owner.WaitFor (1, 5000);
		Thread.Sleep (100);	// while the end's timer is pending
		// seeking into two drops one's pending end; WaitFor ends with three calls, as expected.
		subs.Seek (1100);
		Assert.Equal (new[] { "SubtitleBegin one", "SubtitleBegin two", "SubtitleEnd two" }, owner.WaitFor (4, 1000));
	}

	[Fact]
	public void PauseStopsCallbacksAndStopPlaysFromTheStart ()
	{
		CSubtitles subs = new CSubtitles ();
		subs.Add (100, 600, "one");
		subs.Add (800, 1300, "two");
		RecordingOwner owner = Play (subs);
		// three calls are begin one, end one at 600 and begin two at 800; pausing then keeps End
		// two from coming.
		owner.WaitFor (3, 5000);
		subs.Pause ();
		Assert.Equal (3, owner.WaitFor (4, 1000).Count);

		subs.Stop ();
		subs.Play ();
		// Stop then Play restarts at 0, so Begin one is the fourth call.
		Assert.Equal ("SubtitleBegin one", owner.WaitFor (4, 5000)[3]);

		// Play right after Pause shows the subtitle again and runs one timer chain only
		Thread.Sleep (100);	// while the end's timer is pending
		subs.Pause ();
		subs.Play ();
		// the second Play shows one again and a single run follows, so WaitFor times out at eight
		// calls; a second timer chain would add a ninth.
		Assert.Equal (new[] { "SubtitleBegin one", "SubtitleEnd one", "SubtitleBegin two", "SubtitleBegin one",
			"SubtitleBegin one", "SubtitleEnd one", "SubtitleBegin two", "SubtitleEnd two" }, owner.WaitFor (9, 2500));
	}

	// the earlier subtitle's end is skipped when the next one begins before it or right at it
	[Theory]
	[InlineData (300)]
	[InlineData (500)]
	public void OverlapSkipsTheEarlierEnd (long secondBegin)
	{
		CSubtitles subs = new CSubtitles ();
		subs.Add (100, 500, "one");
		// at 300 two begins inside one, at 500 right at its end; either way WaitFor times out with
		// three calls.
		subs.Add (secondBegin, 800, "two");

		RecordingOwner owner = Play (subs);

		Assert.Equal (new[] { "SubtitleBegin one", "SubtitleBegin two", "SubtitleEnd two" }, owner.WaitFor (4, 1500));
	}
}
