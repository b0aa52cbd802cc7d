using System;
using System.Collections;

namespace LogViewLib{

	/// <summary>
	/// Summary description for FlagDefinitionList.
	/// </summary>
	public class FlagDefinitionList : CollectionBase
	{
		/// <summary>
		/// A typed wrapper over CollectionBase; the flag index here is the same slot index used for
		/// session counters and filters.
		/// </summary>
		public FlagDefinition this[int index] 
		{ 
			get{
				return (FlagDefinition)List[index];

			} 

			set{
				List[index]=value;
			}
		}

		public int Add(FlagDefinition value) 
		{ 
			return List.Add(value);
		}

		public int IndexOf(FlagDefinition value) 
		{ 
			return(List.IndexOf(value));
		}

		public void Insert(int index, FlagDefinition value)
		{ 
			List.Insert(index, value);
		}

		public void Remove(FlagDefinition value) 
		{ 
			List.Remove(value);
		}
  
		public bool Contains(FlagDefinition value)
		{ 
			// If value is not of type FlagDefinition, this will return false.
			return(List.Contains(value));
		}
	}
}
