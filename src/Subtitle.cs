using System;
using System.Collections.Generic;

namespace NSubtitles
{
	public abstract class SubtitleIface
	{
		public abstract string GetText();
	};

	public abstract class SubtitleOwnerIface
	{
		public abstract void SubtitleActionCallback(SubtitleActionE action, string text);
	};

	public class SubtitleAction
	{
		public long Time;
		public SubtitleActionE Action;
		public SubtitleIface Subtitle;

		public SubtitleAction ( long time, SubtitleActionE action, SubtitleIface subtitle )
		{
			Time = time;
			Action = action;
			Subtitle = subtitle;
		}
	}

	// class Subtitle
	public class Subtitle : SubtitleIface
	{
		public SubtitleAction Begin, End;
		public string Text;


		// constructor
		public Subtitle ()
		{
			Begin = new SubtitleAction (0, SubtitleActionE.SubtitleInvalid, this);
			End = new SubtitleAction (0, SubtitleActionE.SubtitleInvalid, this);

			Text = String.Empty;
		}

		public Subtitle ( long begin, long end, string text )
		{
			Begin = new SubtitleAction (begin, SubtitleActionE.SubtitleBegin, this);
			End = new SubtitleAction (end, SubtitleActionE.SubtitleEnd, this);
			Text = String.Format( "{0}", text );
		}

		// destructor

		~Subtitle ()
		{
			Begin = null;
			End = null;
			Text = null;
		}

		public override string GetText()
		{
			return Text;
		}
	}


	// comparer classes
	public class SubtitleActionComparer : IComparer<SubtitleAction>
	{
		int IComparer<SubtitleAction>.Compare (SubtitleAction x, SubtitleAction y) 
		{
			// The time difference is cut to int, so gaps over about 24 days can give the wrong
			// sign.
			int result = (int) ( x.Time - y.Time );

			// if times are equal return that the subtitleEnd is bigger
			if ( result == 0 ) 
			{
				// On equal times, an end sorts after a begin; every other pair on equal times
				// reports the first as smaller, so the result is never 0.
				if ( x.Action == SubtitleActionE.SubtitleEnd && y.Action == SubtitleActionE.SubtitleBegin )
				{
					result = 1;
				}
				else
				{
					result = -1;
				}
			}

			return result;
		}
	}

	public class SubtitleComparer : IComparer<Subtitle>
	{
		int IComparer<Subtitle>.Compare (Subtitle x, Subtitle y )
		{
			int result = (int) ( x.Begin.Time - y.Begin.Time );
			
			// if begin times are equal that means the subtitles are the same
			// so don't compare the end times, but return the same value as if they are less than
			if ( result == 0 ) result = -1;

			return result;
		}
	}


	// enums
	public enum SubtitleActionE
	{
		SubtitleInvalid,
		SubtitleBegin,
		SubtitleEnd
	}
};
