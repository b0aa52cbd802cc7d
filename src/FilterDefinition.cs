/*
 * Describes one session filter and tests sessions against it. Each criterion can be switched off:
 * Undefined in a number or range bound, null in a string or in Countries or Networks, or zero in a
 * path slot. Matches checks the criteria one after another and returns false at the first one that
 * fails, or true if all pass. Matches reads Flags, IDs and Paths without null checks, and the
 * sized constructor always creates them.
 */
using System;
using System.Runtime.Serialization;

namespace LogViewLib{

	[DataContract]
	public class FilterDefinition
	{
		/// <summary>
		/// Marker meaning no bound or no value. A real value equal to it is also treated as unset.
		/// </summary>
		public const int Undefined=999999999;

		[DataMember]
		public string Name;
		[DataMember]
		public uint IPAddressFrom;
		[DataMember]
		public uint IPAddressTo;
		[DataMember]
		public string Useragent;
		[DataMember]
		public bool IncludeBots;
		[DataMember]
		public bool ExcludeBots;
		[DataMember]
		public string Referer;
		[DataMember]
		public string EntryScript;
		[DataMember]
		public string SessionCookie;
		[DataMember]
		public Range Hits;
		[DataMember]
		public Range Pages;
		[DataMember]
		public Range NoScript;
		[DataMember]
		public Range ClientErrors;
		[DataMember]
		public Range ServerErrors;
		[DataMember]
		public Range Duration;
		[DataMember]
		public Range PagesPerMinute;
		[DataMember]
		public Range[] Flags;
		[DataMember]
		public string[] FlagNames;
		[DataMember]
		public string[] IDs;
		[DataMember]
		public string[] IDNames;
		[DataMember]
		public int[] Paths;
		[DataMember]
		public string[] PathNames;
		[DataMember]
		public string[] Countries;
		[DataMember]
		public int[] Networks;
		[DataMember]
		public bool IncludeNetworks;
		[DataMember]
		public bool ExcludeNetworks;

		public FilterDefinition()
		{
		}

		/// <summary>
		/// Each array length must not exceed the session's flag, ID or path count, because Matches
		/// indexes si.Flags, si.IDs and si.Paths by the same positions.
		/// </summary>
		public FilterDefinition(int flagCount,int idCount,int pathCount)
		{
			IPAddressFrom=FilterDefinition.Undefined;
			IPAddressTo=FilterDefinition.Undefined;

			Useragent=null;
			Referer=null;
			EntryScript=null;

			Hits=new Range(Undefined,Undefined);
			Pages=new Range(Undefined,Undefined);
			NoScript=new Range(Undefined,Undefined);
			ClientErrors=new Range(Undefined,Undefined);
			ServerErrors=new Range(Undefined,Undefined);
			Duration=new Range(Undefined,Undefined);
			PagesPerMinute=new Range(Undefined,Undefined);

			Flags=new Range[flagCount];
			for(int n=0;n<Flags.Length;n++)
				Flags[n]=new Range(Undefined,Undefined);

			IDs=new string[idCount];
			Paths=new int[pathCount];

			Countries=null;
			Networks=null;
			IncludeNetworks=false;
			ExcludeNetworks=false;
		}

		public bool Matches(SessionInfo si,string[] knownBots,Network[] networks)
		{
			if(IPAddressFrom!=FilterDefinition.Undefined && si.IPAddress<IPAddressFrom)
				return false;

			if(IPAddressTo!=FilterDefinition.Undefined && si.IPAddress>IPAddressTo)
				return false;

			if(Countries!=null)
			{
				bool countryMatch=false;

				for( int n=0;n<Countries.Length;n++)
				{
					if(Countries[n]==si.Country)
					{
						countryMatch=true;
						break;
					}
				}

				if(!countryMatch)
					return false;
			}

			// If the session has no user agent, the pattern is not applied and the session passes
			// this test.
			if(Useragent!=null && si.UserAgent!=null)
				if(!StringFunctions.MatchesExt(si.UserAgent,Useragent))
					return false;

			// Exclusion rejects a session that matches any known bot pattern, and inclusion below
			// needs at least one match. Both tests are skipped when the session has no user agent
			// or there is no bot list.
			if(ExcludeBots && si.UserAgent!=null && knownBots!=null)
			{
				for( int n=0;n<knownBots.Length;n++)
				{
					if(StringFunctions.Matches(si.UserAgent,knownBots[n]))
					{
						return false;
					}
				}
			}

			if(IncludeBots && si.UserAgent!=null && knownBots!=null)
			{
				bool match=false;
				for( int n=0;n<knownBots.Length;n++)
				{
					if(StringFunctions.Matches(si.UserAgent,knownBots[n]))
					{
						match=true;
						break;
					}
				}

				if(!match)
					return false;
			}

			// Networks holds positions into the networks argument, and positions out of range are
			// skipped. If either list is empty, the network test passes.
			if(IncludeNetworks || ExcludeNetworks)
			{
				if(Networks!=null && Networks.Length>0 && networks!=null && networks.Length>0)
				{
					bool match=false;

					for( int n=0;n<Networks.Length;n++)
					{
						if(Networks[n]<networks.Length)
						{
							if(networks[Networks[n]].IsInNetwork(si.IPAddress))
							{
								match=true;
								break;
							}
						}
					}

					if(ExcludeNetworks && match)
						return false;
                    
					if(IncludeNetworks && !match)
						return false;
				}
			}

			// Unlike the user-agent pattern, a referer pattern fails any session that has no
			// referer.
			if(Referer!=null)
				if(si.Referer!=null)
				{
					if(!StringFunctions.Matches(si.Referer,Referer))
						return false;
				}
				else
					return false;

			if(EntryScript!=null)
			{
				if(si.EntryScript==null)
					return false;

				if(!StringFunctions.Matches(si.EntryScript,EntryScript))
					return false;
			}

			if(SessionCookie!=null)
			{
				if(si.Key.Cookie==null || si.Key.Cookie!=SessionCookie)
					return false;
			}

			if(OutsideRange(Hits,si.Hits))
				return false;

			if(OutsideRange(Pages,si.Pages))
				return false;

			if(OutsideRange(NoScript,si.Hits-si.Scripts))
				return false;

			if(OutsideRange(ClientErrors,si.ClientErrors))
				return false;

			if(OutsideRange(ServerErrors,si.ServerErrors))
				return false;
            
			TimeSpan duration=si.EndTime-si.StartTime;
			int durationInMinutes=(int)duration.TotalMinutes;
			Range tempRange=Duration;
			// Duration is compared in whole minutes, with To reduced by one. With To=10, 9.5
			// minutes truncates to 9 and passes, while 10 minutes fails.
			if(tempRange.To!=Undefined)
				tempRange.To-=1;

			if(OutsideRange(tempRange,durationInMinutes))
				return false;

			int pagesPerMinute=0;
			tempRange=PagesPerMinute;
			if(tempRange.To!=Undefined)
				tempRange.To-=1;

			// Pages per minute counts the gaps between pages: 5 pages over 2 minutes gives (5-1)/2
			// = 2. Sessions with one page or none fail only when a lower bound is set, and a zero
			// duration skips the test.
			if(si.Pages>1)
			{
				// If any data, always compare #pages per minute
				if(duration.TotalMinutes>0)
				{
					pagesPerMinute=(int)((si.Pages-1)/duration.TotalMinutes);

					if(OutsideRange(tempRange,pagesPerMinute))
						return false;
				}
			}
			else
			{
				if(tempRange.From!=Undefined)
					return false;
			}

			for( int n=0;n<Flags.Length;n++)
			{
				if(OutsideRange(Flags[n],si.Flags[n]))
					return false;
			}

			for( int n=0;n<IDs.Length;n++)
			{
				if(IDs[n]!=null)
				{
					// Passes only if the session recorded this exact ID value for the same ID
					// definition.
					if(si.IDs[n]==null || si.IDs[n][IDs[n]]==null)
						return false;
				}
			}

			// Path slots hold the wanted value plus one, so zero means unset. For example,
			// Paths[n]=3 requires si.Paths[n]==2.
			for( int n=0;n<Paths.Length;n++)
				if(Paths[n]>0)
					if(si.Paths[n]!=Paths[n]-1)
						return false;

			return true;
		}

		/// <summary>
		/// Both bounds are inclusive, and an Undefined bound is ignored.
		/// </summary>
		private bool OutsideRange(Range range,int val)
		{
			if(range.From!=Undefined && val<range.From)
				return true;

			if(range.To!=Undefined && val>range.To)
				return true;

			return false;
		}
	}
}
