using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace NSubtitles
{
	// This class contains subtitles for a specific video file
	// It contains also a list of actions list sorted by action time
	public class CSubtitles
	{
		/// <summary>
		/// Keyed by action with the same object as value; a subtitle's begin and end both go in, so
		/// there are always two entries per subtitle.
		/// </summary>
		SortedList <SubtitleAction, SubtitleAction> ActionList;
		/// <summary>
		/// Sorted by begin time only; the comparer never returns 0, so equal begin times are both
		/// kept and Remove by key cannot find an entry.
		/// </summary>
		SortedList <Subtitle, Subtitle> SubList;
		SubtitleActionComparer ActionComparer;
		SubtitleComparer MasterComparer;
		SubtitleOwnerIface Owner;
		
		long PlaybackPosition;

		private enum PlaybackState
		{
			Paused=0,
			Playing=1
		}

		PlaybackState State;
		Timer EventTimer;
		long StartTickCount;
		/// <summary>
		/// Index into ActionList of the action after the one the pending timer carries; the timer
		/// callback reads and advances it.
		/// </summary>
		int NextActionIndex;

		public CSubtitles ()
		{
			InitializeAll (); 
		}

		public CSubtitles (string filename)
		{
			InitializeAll (); 

			List <Subtitle>subList = SubRipParser.ParseSrtFile (filename);
			foreach ( Subtitle sub in subList )
			{
				SubList.Add (sub, sub);
				ActionList.Add (sub.Begin, sub.Begin);				
				ActionList.Add (sub.End, sub.End);
			}
		}

		void InitializeAll()
		{
			ActionComparer = new SubtitleActionComparer();
			MasterComparer = new SubtitleComparer();
			
			// The action comparer never returns 0, so adding an action already in the list adds a
			// second copy rather than throwing.
			ActionList = new SortedList <SubtitleAction, SubtitleAction> (ActionComparer);		
			SubList  = new SortedList <Subtitle, Subtitle> (MasterComparer);	
			Owner = null;
			
			EventTimer = null;
			PlaybackPosition = 0;
			StartTickCount = 0;
			NextActionIndex = 0;
			State = PlaybackState.Paused;
		}

		public void Add (Subtitle subtitle)
		{
			SubList.Add (subtitle, subtitle);
			ActionList.Add (subtitle.Begin, subtitle.Begin);				
			ActionList.Add (subtitle.End, subtitle.End);
		}

		public void Add (long begin, long end, string text)
		{
			Subtitle	sub = new Subtitle (begin, end, text);

			SubList.Add (sub, sub);
			ActionList.Add (sub.Begin, sub.Begin);				
			ActionList.Add (sub.End, sub.End);			
		}
		
		public void Insert (CSubtitles subtitles)
		{
			for (int i=0; i<subtitles.Count; i++)
			{
				Add (subtitles[i]);
			}
		}

		// free all entries in the list
		public void RemoveAll()
		{
			ActionComparer = new SubtitleActionComparer();
			MasterComparer = new SubtitleComparer();
			
			ActionList = new SortedList <SubtitleAction, SubtitleAction> (ActionComparer);		
			SubList  = new SortedList <Subtitle, Subtitle> (MasterComparer);	
		}

		public void Remove (int index)
		{
			// keep the old subtitle list
			SortedList <Subtitle, Subtitle> oldSubList;
			// It stays intact because SubList is replaced with a new list before anything is
			// added.
			oldSubList = SubList;

			// and create new list of actions
			ActionList = new SortedList <SubtitleAction, SubtitleAction> (ActionComparer);
			SubList = new SortedList <Subtitle, Subtitle>(MasterComparer);

			// add to the new list items from the old list without the removed one
			int i = 0;
			for (i=0; i<oldSubList.Count; i++)
			{
				Subtitle subtitle = oldSubList.Keys[i];
				// The index refers to the sorted order, the same order the indexer and GetByIndex
				// use.
				if (i != index) 	// leave out the one with the index
				{
					Add (subtitle);
				}
			}
		}

		public Subtitle GetByIndex ( int index )
		{
			return SubList . Keys [index];
		}

		// access to subtitles items by index

		public Subtitle this[int index] 
		{
			get {return SubList . Keys [index];}
		}

		public int Count 
		{
			get {return SubList.Keys.Count;}
		}


		public void SetOwner ( SubtitleOwnerIface me)
		{
			Owner = me;
		}
		
		public void ExportToSubRipFile ( string filename )
		{
			List <Subtitle> list = new List<Subtitle>();

			for (int i=0; i<SubList.Count; i++)
			{
				list.Add (SubList.Keys[i]);
			}

			SubRipParser.WriteFile (filename, list);
		}
		
		/////////////////////////
		//////// PLAYBACK METHODS
	
		public void Seek ( long milliseconds_from_beginning )
		{
			PlaybackState oldState = State;
			// pause, so the pending timer fired at once below does nothing
			State = PlaybackState.Paused;
			if ( EventTimer != null ) 
			{
				// A due time of 0 fires the old timer now; when it runs while not playing it
				// schedules nothing, so the chain stops.
				EventTimer.Change(0, Timeout.Infinite);
			}

			PlaybackPosition = milliseconds_from_beginning;
			// playback goes on from the new position
			if ( oldState == PlaybackState.Playing )
			{
				Play ();
			}
		}

		public void Play ( )
		{			
			try 
			{
				// A return of -1 means every action lies at or before the position, and playback
				// does not start.
				NextActionIndex = GetNextActionIndexByTimeForPlay (PlaybackPosition);

			}
			catch ( ArgumentOutOfRangeException )
			{
				return;
			}

			if ( NextActionIndex == -1 )
			{
				return;
			}

			SubtitleAction nextAction;

			long currentTickCount = GetTickCount();
			// Playback time is tick count minus StartTickCount; for example, position 5000 at tick
			// 100000 gives StartTickCount 95000.
			StartTickCount = currentTickCount - PlaybackPosition; // so "now" is pointing at the beginning of the file

			Thread.Sleep (50);

			// If the lookup stepped back from an end at index 0, NextActionIndex is -1 and this
			// throws.
			nextAction = ActionList . Keys [NextActionIndex];
			
			State = PlaybackState.Playing;
			NextActionIndex++;
			
			// calculate the time left to the begin of the subtitle .. 
			long millisToWait = (nextAction.Time - (currentTickCount - StartTickCount)) ;
			// ... and set a new timer
			// at least 10 mS
			if ( millisToWait < 10) 
			{
				millisToWait = 10;
			}
			SetTimer (millisToWait, nextAction);			
		}

		// just setting the state, the event timer will check that and set a new timer
		public void Pause ( )
		{			
			// the position moves only while playing
			if ( State == PlaybackState.Playing )
			{
				PlaybackPosition = GetTickCount() - StartTickCount;
			}
			State = PlaybackState.Paused;
		}
			
		// stop the playback, put the player in the beginning of the file
		public void Stop ()
		{			
			State = PlaybackState.Paused;
			Seek (0);
			// Reset after Seek so that the timer Seek fires early finds the list at the start.
			NextActionIndex = 0;
			PlaybackPosition = 0;
		}
		
		///////////////////////////////
		// timer and timer callback
		///////////////////////////////
		
		public void TimerEvent ( object stateInfo )
		{
			if ( State == PlaybackState.Playing )
			{
				SubtitleAction oldAction = (SubtitleAction) stateInfo;
				// Recorded before the callback so Pause or the next step sees the time of the
				// action just handled.
				PlaybackPosition = oldAction.Time;
				
				// notify the owner of the subtitle action
				if ( Owner != null )
				{
					Owner . SubtitleActionCallback (oldAction.Action, 
													oldAction.Subtitle.GetText());
				}
				
				bool bRunAgain = true;
				// skip actions of other subtitles if the action is SUBTITLE_END and the 
				// previous was SUBTITLE_BEGIN because it's a problem of subtitles overlaping
				while ( bRunAgain == true )
				{
					// When the index runs past the end, no timer is set and playback stops by
					// itself.
					if ( NextActionIndex < ActionList.Keys.Count && NextActionIndex >= 0 )
					{
Trace.WriteLine ("CSubtitles.TimerEvent: NextActionIndex: " + NextActionIndex.ToString());
						SubtitleAction nextAction = ActionList.Keys [ NextActionIndex ];

						// on next event, advance index first 
						NextActionIndex++;
							
						// if the text is the same or it is not subtitle/end
						// after subtitle/start, schedule this event (don't run again)
						if ( nextAction.Subtitle.GetText() . CompareTo 
								( oldAction.Subtitle.GetText()) == 0 ||
									nextAction.Action != SubtitleActionE.SubtitleEnd ||
									oldAction.Action != SubtitleActionE.SubtitleBegin )
						{
							// get current tick count
							long curTime = GetTickCount();
		
							// calculate the time left to the begin of the subtitle .. 							
							long millisToWait = (nextAction.Time - (curTime - StartTickCount)) ;
							// ... and set a new timer
							// at least 10 mS to work
							if ( millisToWait < 10) 
							{
								millisToWait = 10;
							}
							SetTimer ( millisToWait , nextAction);
							
							bRunAgain = false; // don't perform this event again
						}
						// else leave bRunAgain as is
					}
					else
					{
						bRunAgain = false;
					}
				}
			}
		}

		// start new timer
		private void SetTimer ( long millis, SubtitleAction action )
		{
			// Each call ends the pending timer and makes a new one-shot timer, so only one
			// timer chain runs and Seek moves its timer.
			if ( EventTimer != null )
			{
				EventTimer.Dispose ();
			}
			EventTimer = new Timer ( TimerEvent, action, millis, Timeout.Infinite);			
		}

		// this emulates the timeGetTime function, which is not cross-platform
		private long GetTickCount()
		{
			return Environment.TickCount;
		}

		private int GetNextActionIndexByTime ( long milliseconds ) 
		{
			int i=0;
			// Finds the first action whose time is not earlier than the given time.
			for (i=0; i<ActionList.Keys.Count && milliseconds > ActionList.Keys[i].Time; i++)
			{
				// noop	
			}

			if ( i == ActionList.Keys.Count ) 
			{
				i = -1;
			}

			return i;
		}

		private int GetNextActionIndexByTimeForPlay ( long milliseconds ) 
		{
			int i=0;
			// Same search as GetNextActionIndexByTime, plus a step back when the hit is an end.
			for (i=0; i<ActionList.Keys.Count && milliseconds > ActionList.Keys[i].Time; i++)
			{
				// noop	
			}

			if ( i == ActionList.Keys.Count ) 
			{
				i = -1;
			}
			else
			{
				// search for first event if it's an end then back one index for begin
				if ( ActionList.Keys[i].Action == SubtitleActionE.SubtitleEnd )
				{
					// Stepping back from an end lets a subtitle that started before the position
					// be shown again; at index 0 this yields -1.
					i--;
				}
			}

			
			return i;
		}

	}
}
