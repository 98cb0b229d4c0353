using System;
using System.Collections.Generic;

namespace OPUSSIMLINK
{
	/// <summary>
	/// Static store of nearby traffic, keyed by ID; nTraffic mirrors Traffic_List.Count and must be
	/// updated whenever the list changes.
	/// </summary>
	public class FSTrafficData
	{
		// Data holding list
		public struct TrafficData {
			public UInt32		ID;
			public string		atc_id;
			public bool			is_rotor;
			public double		latitude;
			public double		longitude;
			public double		altitude;
			public double		elevation;
			public float		heading;
			public float		vspeed;
			public float		gspeed;
		}

		public static int					nTraffic;
		public static List<TrafficData>		Traffic_List;

		public static void Initialise()
		{
			// Create a empty list to hold the data
			Traffic_List = new List<TrafficData>();
			nTraffic = 0;
		}

		/// <summary>
		/// Only updates an existing entry, which keeps its atc_id and is_rotor; an unknown ID is
		/// ignored, so new traffic must come in through Add.
		/// </summary>
		public static void Update( TrafficData td )
		{
			// Update with new data if traffic exists already

			int index = Find( td.ID );
			if ( index >= 0 ) {
				td.atc_id = Traffic_List[ index ].atc_id;
				td.is_rotor = Traffic_List[ index ].is_rotor;
				Traffic_List[ index ] = td;
			}
		}

		public static void Add( TrafficData td )
		{
			// Refresh exiting data on add
			if ( td.ID > 1 ) {
				Remove( td.ID );
				Traffic_List.Add( td );
				nTraffic = Traffic_List.Count;
			}
		}

		public static void Remove( UInt32 ID )
		{
			int index = Find( ID );
			if ( index >= 0 ) {
				Traffic_List.RemoveAt( index );
				nTraffic = Traffic_List.Count;
			}
		}

		/// <summary>
		/// Walks the list only up to nTraffic, so the count must stay in step with the list.
		/// </summary>
		public static int Find( UInt32 ID )
		{
			// Find acft by internal id code and return state vector, or -1 if not found
			for ( int i=0; i<nTraffic; i++ ) {
				if ( Traffic_List[ i ].ID == ID ) {
					return( i );
				}
			}
			return( -1 );
		}
	}
}
