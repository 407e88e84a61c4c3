using System;
using System.IO;
using System.Collections.Generic;

namespace NSubtitles
{
	public class SubRipParser
	{
		// enum for the field, we expect
		private enum ExpectedField
		{
			Subtitle_Index = 0,
			Subtitle_Timing,
			Subtitle_Text
		};

		// convert subtitles constants
		private const long Hours   = 3600000;
		private const long Minutes = 60000;
		private const long Seconds = 1000;
		private const long Millis  = 1;

		// parsing method that fills in entries in the subtitle list
		public static List <Subtitle> ParseSrtFile (string filename)
		{
			List <Subtitle> subs = new List<Subtitle>();
			string lineRead;
			ExpectedField expectedField = ExpectedField . Subtitle_Index;
			StreamReader reader = new StreamReader (filename);

			long begin = 0, end = 0;
			string text = String.Format ("");

			while ( ( lineRead = reader.ReadLine () ) != null )
			{
				try
				{
					switch ( expectedField )
					{
					// expecting index
					case ExpectedField.Subtitle_Index:															
						char[] delims = new char[] {':', ',', ' '};					
						// Any number of 0 or more starts an entry, so numbering may start at 0 or
						// skip a number; a line that is no number throws and is skipped.
						if (Convert.ToInt32 (lineRead.Split( delims) [0], 10) 
																		>= 0)
						{
							expectedField = ExpectedField.Subtitle_Timing;							
						}
						break;
					
					// expecting timing
					case ExpectedField.Subtitle_Timing:							
						char[] delims1 = new char[] {':', ',', ' '};
						string [] tokens = lineRead.Split ( delims1 );

						// get begining and end time
						begin = 	Convert.ToInt64(tokens[0], 10) * Hours + 
									Convert.ToInt64(tokens[1], 10) * Minutes + 
									Convert.ToInt64(tokens[2], 10) * Seconds + 
									Convert.ToInt64(tokens[3], 10) *  Millis;
						end   = 	Convert.ToInt64(tokens[5], 10) * Hours + 
									Convert.ToInt64(tokens[6], 10) * Minutes + 
									Convert.ToInt64(tokens[7], 10) * Seconds + 
									Convert.ToInt64(tokens[8], 10) * Millis;
						
						expectedField = ExpectedField.Subtitle_Text;
						
						break;

					// expecting subtitle text, 
					case ExpectedField.Subtitle_Text:
						// no more data, this is the end
						if ( lineRead.Length == 0 ) 
						{
							subs.Add (new Subtitle (begin, end, text));

							expectedField = ExpectedField.Subtitle_Index;
							begin = end = 0;	
							text = String.Format ("");
						}
						else  // more lines = text is split/multiline
						{
							if ( text.Length == 0 ) 
							{
								text = String.Format ("{0}", lineRead);	
							}
							else
							{
								text = String.Format ("{0}\r\n{1}", text, lineRead);	
							}
						}
						break;

				} // switch
				} // try
				catch ( Exception )
				{
					
				}
			} // while

			// Covers a file whose last entry has no trailing blank line.
			if ( expectedField == ExpectedField.Subtitle_Text )
			{
				// very end, add what we have so far
				subs.Add (new Subtitle (begin, end, text));
			}
			
			reader.Close();
			
			return subs;
		}

		// write list to disk
		public static void WriteFile ( string filename, List <Subtitle> l )
		{
			TextWriter writer = new StreamWriter (filename);

			int index = 1;
			foreach ( Subtitle sub in l ) 
			{
				TimeSpan begin = new TimeSpan (sub.Begin.Time * TimeSpan.TicksPerMillisecond);
				TimeSpan end = new TimeSpan (sub.End.Time * TimeSpan.TicksPerMillisecond);

				writer.WriteLine (index.ToString());
				// Begin
				writer.Write (((long) begin.TotalHours).ToString ("00"));
				writer.Write (":");
				writer.Write (begin.Minutes.ToString ("00"));
				writer.Write (":");
				writer.Write (begin.Seconds.ToString ("00"));
				writer.Write (",");
				writer.Write (begin.Milliseconds.ToString ("000"));

				// Separator
				writer.Write (" --> ");

				// End
				writer.Write (((long) end.TotalHours).ToString ("00"));
				writer.Write (":");
				writer.Write (end.Minutes.ToString ("00"));
				writer.Write (":");
				writer.Write (end.Seconds.ToString ("00"));
				writer.Write (",");
				writer.WriteLine (end.Milliseconds.ToString ("000"));

				// Text
				writer.WriteLine( sub.Text );

				// Separator
				writer.WriteLine("");

				index++;
			}

			writer.Close();
		}
	}
}
