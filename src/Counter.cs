/*
 * Adds up hit, page and session totals over a set of sessions. It keeps overall totals, one
 * CounterSet per flag definition, and one collection per ID definition holding a CounterSet for
 * each ID value seen. The constructor sizes both lists from the settings, so every index matches a
 * position in settings.FlagDefinitions or IDDefinitions. Count adds to the existing totals, so
 * calling it twice over the same sessions counts them twice.
 */
using System;
using System.Collections;

namespace LogViewLib
{
	/// <summary>
	/// Summary description for Counter.
	/// </summary>
	public class Counter
	{
		private AnalyzerSettings settings;
		
		private CounterSet totals;
		private ArrayList flagCounters;
		private ArrayList idCounters;
		

		public CounterSet Totals
		{
			get{
				return totals;
			}
		}

		public ArrayList FlagCounters
		{
			get{ 
				return flagCounters;
			}
		}

		public ArrayList IDCounters
		{
			get{
				return idCounters;
			}
		}

		/// <summary>
		/// Copies one ID definition's CounterSets into a new list and sorts it largest first, by
		/// hits or by sessions. The index must be a valid ID definition position.
		/// </summary>
		public ArrayList GetSortedIDCounters(int index,CounterSort sort)
		{
			ArrayList countersAsArray=
				new ArrayList(((NameObjectCollection) idCounters[index]).AllValues);

			countersAsArray.Sort(new CounterComparer(sort));

			return countersAsArray;
		}

		public Counter(AnalyzerSettings settings)
		{
			this.settings=settings;

			totals=new CounterSet(String.Empty);
			
			flagCounters=new ArrayList();
			for( int c=0;c<settings.FlagDefinitions.Count;c++)
				flagCounters.Add(new CounterSet(settings.FlagDefinitions[c].Name));
			
			idCounters=new ArrayList();
			for( int c=0;c<settings.IDDefinitions.Count;c++)
				idCounters.Add(new NameObjectCollection());
		}

		public void Count(Sessions sessions,bool all)
		{
			foreach(SessionInfo session in sessions)
			{
				// Inactive sessions are counted only when all is true.
				if(session.Active || all)
				{
					totals.TotalHits+=session.Hits;
					totals.TotalPages+=session.Pages;
					totals.TotalAsyncRequests+=session.AsyncRequests;
					totals.TotalSessions++;
		
					if(session.Pages>0)
						totals.TotalPageSessions++;
        
					for( int n=0;n<settings.FlagDefinitions.Count;n++)
					{
						if(settings.FlagDefinitions[n].ComputeHitTotal
							|| settings.FlagDefinitions[n].ComputeSessionTotal)
						{
							CounterSet flagCounter=(CounterSet)flagCounters[n];

							flagCounter.TotalHits+=session.Flags[n];
            			
							// A session adds all of its hits for the flag but only one session.
							// For example, Flags[n]=3 adds 3 hits and 1 session.
							if(session.Flags[n]>0)
								flagCounter.TotalSessions++;
						}
					}

					for( int n=0;n<settings.IDDefinitions.Count;n++)
					{
						if(settings.IDDefinitions[n].ComputeHitTotal
							|| settings.IDDefinitions[n].ComputeSessionTotal)
						{
							NameObjectCollection counterList=(NameObjectCollection)idCounters[n];
							NameObjectCollection ids=session.IDs[n];
						
							if(ids!=null)
							{
								foreach(string id in ids)
								{
									CounterSet idCounter=(CounterSet)counterList[id];
										
									// The first time an ID value is seen, its counter is created
									// and stored under that value as the key.
									if(idCounter==null)
									{
										idCounter=new CounterSet(id);
										counterList.Add(id,idCounter);
									}
				
									idCounter.TotalHits+=(int)ids[id];
									idCounter.TotalSessions++;
								}
							}
						}
					}
				}
			}
		}
	}
}
