/*
 * Maps one page of a GBIF occurrence search reply, read as JSON by DataContractJsonSerializer,
 * onto plain objects. The page carries the paging values offset, limit, count and endOfRecords,
 * plus an array of occurrence records. Each record holds its keys, taxonomy names and keys,
 * coordinates, depth and elevation, date parts and collection details. Point and ocurrenceID are
 * derived from those values. A deserializing callback seeds depth and elevation before any JSON is
 * read, and a comparer lets collections treat two records with the same key as one.
 */
using TorleNo;
using System;
using System.Runtime.Serialization;

namespace ModestRLib.GBIFModestR
{
	/// <summary>
	/// Top-level reply object. The serializer matches DataMember names to JSON keys exactly and
	/// leaves any member without a matching key at its default value.
	/// </summary>
	[DataContract()]
	public class GBIFOccurrenceSearchResponse
	{
		[DataMember (Name="offset")] public int Offset { get; set; }
		[DataMember (Name="limit")] public int Limit { get; set; }
		[DataMember (Name="endOfRecords")] public bool EndOfRecords { get; set; }
		[DataMember (Name="count")] public int Count { get; set; }

		/// <summary>
		/// Null when the JSON has no results key. GetOccurrenceData in the parser calls ToList on
		/// this array.
		/// </summary>
		[DataMember(Name = "results")] public GBIFOccurrenceSearchResultItemResponse[] Results { get; set; }
	}


	/// <summary>
	/// One occurrence record. Property names follow the JSON keys, except that keys such as class,
	/// order, family, genus and species map to className, orderName, familyName, genusName and
	/// speciesName.
	/// </summary>
	[DataContract()]
	public class GBIFOccurrenceSearchResultItemResponse
	{
		[DataMember (Name="key")] public long key { get; set; }
		[DataMember (Name="datasetKey")] public string datasetKey { get; set; }
		[DataMember (Name="publishingOrgKey")] public string publishingOrgKey { get; set; }
		[DataMember (Name="publishingCountry")] public string publishingCountry { get; set; }
		[DataMember (Name="protocol")] public string protocol { get; set; }
		[DataMember (Name="lastCrawled")] public string lastCrawled { get; set; }
		[DataMember (Name="basisOfRecord")] public string basisOfRecord { get; set; }
		[DataMember (Name="taxonKey")] public long taxonKey { get; set; }
		[DataMember (Name="kingdomKey")] public long kingdomKey { get; set; }
		[DataMember (Name="phylumKey")] public long phylumKey { get; set; }
		[DataMember (Name="classKey")] public long classKey { get; set; }
		[DataMember (Name="orderKey")] public long orderKey { get; set; }
		[DataMember (Name="familyKey")] public long familyKey { get; set; }
		[DataMember (Name="genusKey")] public long genusKey { get; set; }
		[DataMember (Name="speciesKey")] public long speciesKey { get; set; }
		[DataMember (Name="scientificName")] public string scientificName { get; set; }
		[DataMember (Name="kingdom")] public string kingdom { get; set; }
		[DataMember (Name="phylum")] public string phylum { get; set; }
		[DataMember (Name="class")] public string className { get; set; }
		[DataMember (Name="order")] public string orderName { get; set; }
		[DataMember (Name="family")] public string familyName { get; set; }
		[DataMember (Name="genus")] public string genusName { get; set; }
		[DataMember (Name="species")] public string speciesName { get; set; }
		[DataMember (Name="genericName")] public string genericName { get; set; }
		[DataMember (Name="specificEpithet")] public string specificEpithet { get; set; }
		[DataMember (Name="infraspecificEpithet")] public string infraspecificEpithet { get; set; }
		[DataMember (Name="taxonRank")] public string taxonRank { get; set; }
		/// <summary>
		/// A numeric member missing from the JSON keeps the value it had before reading. Longitude
		/// and latitude therefore stay 0, while depth, depthAccuracy and elevation stay NaN from
		/// the callback below.
		/// </summary>
		[DataMember (Name="decimalLongitude")] public double decimalLongitude { get; set; }
		[DataMember (Name="decimalLatitude")] public double decimalLatitude { get; set; }
		[DataMember (Name="depth")] public double depth { get; set; }
		[DataMember (Name="depthAccuracy")] public double depthAccuracy { get; set; }
		[DataMember (Name="elevation")] public double elevation { get; set; }
		[DataMember (Name="year")] public int year { get; set; }
		[DataMember (Name="month")] public int month { get; set; }
		[DataMember (Name="day")] public int day { get; set; }
		[DataMember (Name="eventDate")] public string eventDate { get; set; }
		[DataMember (Name="issues")] public object issues { get; set; }
		[DataMember (Name="lastInterpreted")] public string lastInterpreted { get; set; }
		[DataMember (Name="geodeticDatum")] public String geodeticDatum { get; set; }
		[DataMember (Name="countryCode")] public string countryCode { get; set; }
		[DataMember (Name="country")] public string country { get; set; }
		[DataMember (Name="gbifID")] public string gbifID { get; set; }
		[DataMember (Name="institutionCode")] public string institutionCode { get; set; }
		[DataMember (Name="county")] public string county { get; set; }
		[DataMember (Name="catalogNumber")] public string catalogNumber { get; set; }
		[DataMember (Name="locality")] public string locality { get; set; }
		[DataMember (Name="collectionCode")] public string collectionCode { get; set; }


		/// <summary>
		/// Built fresh on each read, with longitude passed first and latitude second, so later
		/// changes to the coordinate properties show up in the next Point.
		/// </summary>
		public PointD Point
		{
			get { return new PointD(decimalLongitude, decimalLatitude); }
		}
		public string ocurrenceID
		{
			// Decimal text of key; for example, key 1234 gives "1234".
			get { return key.ToString(); }
		}
		/// <summary>
		/// DataContractJsonSerializer does not run constructors, so this callback is where defaults
		/// go. It runs on the new object before any member is read, and members present in the JSON
		/// then overwrite the NaN.
		/// </summary>
		[System.Runtime.Serialization.OnDeserializing]
		void setDefaultValues(StreamingContext c)
		{
			//If there is no value, NaN is better than 0	
			depth = Double.NaN;
			depthAccuracy = Double.NaN;
			elevation = Double.NaN;
		}
	}

	/// <summary>
	/// Equality depends on the numeric key alone, so records from different pages that share a key
	/// count as duplicates, for example in Distinct.
	/// </summary>
	public class GBIFOccurrenceSearchResultItemResponseComparer : System.Collections.Generic.EqualityComparer<GBIFOccurrenceSearchResultItemResponse>
	{
		public override bool Equals(GBIFOccurrenceSearchResultItemResponse s1, GBIFOccurrenceSearchResultItemResponse s2)
		{
				return s1.key == s2.key;
		}

		public override int GetHashCode(GBIFOccurrenceSearchResultItemResponse s)
		{
			// Returns the hash of the comparer object itself, so every record gets the same hash
			// code. Hashed collections then settle equality entirely through the key comparison in
			// Equals.
			return base.GetHashCode();
		}
	}
	}
