/*
 * Holds a change package in memory and converts it between three forms: objects, a JObject, and
 * GZip-compressed UTF-8 bytes. A package is built either by calling AddChange, which groups
 * consecutive changes of one table into a ChangeSet, or by reading it back through the JObject
 * constructor. ToJson writes the same property names that the constructor reads. ToPackageData and
 * FromPackageData wrap those two in CompressJson and DecompressJson, so stored bytes go from JSON
 * text to GZip and back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PdbDataModel.ChangePackager
{
	//=================================================================================================
	/// <summary>
	/// A change package: row changes grouped per table, in the order they are applied. Its JSON form
	/// (stored GZip-compressed as PackageData) is
	/// {"PackageID":"...","Description":"...","Changes":[{"TableID":"PdbJob","Changes":[{"Key":{...},"Old":{...},"New":{...}}]}],"CustomScript":"..."}.
	/// Old is null for an insert and New is null for a delete. CustomScript (optional T-SQL) runs
	/// after the changes when the package is applied.
	/// </summary>
	//=================================================================================================
	public class Package
	{
		public class Change
		{
			public JObject Key { get; set; }
			public JObject Old { get; set; }
			public JObject New { get; set; }
		}

		public class ChangeSet
		{
			public PdbDataContext.TABLE_ID TableID { get; set; }
			public List<Change> Changes { get; set; }
		}

		public Guid PackageID { get; set; }
		public string Description { get; set; }
		public string CustomScript { get; set; }
		public List<ChangeSet> Changes { get; set; }

		public Package()
		{
			// A new package gets a fresh ID, and its Changes list is never null, so AddChange can
			// call LastOrDefault on it at once.
			PackageID = Guid.NewGuid();
			Changes = new List<ChangeSet>();
		}

		public Package(JObject json)
		{
			// A missing PackageID becomes Guid.Empty, not a new ID.
			PackageID = json["PackageID"] == null ? Guid.Empty : json["PackageID"].ToObject<Guid>();
			Description = (string)json["Description"];
			CustomScript = (string)json["CustomScript"];
			Changes = new List<ChangeSet>();
			JArray sets = json["Changes"] as JArray;
			if (sets != null)
			{
				// Each element must be a JSON object; any other element fails the cast in foreach
				// and throws.
				foreach (JObject set in sets)
				{
					// TableID accepts the enum name that ToJson writes, or a number; a set without
					// TableID throws.
					ChangeSet cs = new ChangeSet { TableID = set["TableID"].ToObject<PdbDataContext.TABLE_ID>(), Changes = new List<Change>() };
					JArray changes = set["Changes"] as JArray;
					if (changes != null)
					{
						foreach (JObject c in changes)
						{
							// The "as JObject" casts turn a JSON null or a missing Old or New into
							// null, which is how inserts and deletes are read back.
							cs.Changes.Add(new Change { Key = c["Key"] as JObject, Old = c["Old"] as JObject, New = c["New"] as JObject });
						}
					}
					Changes.Add(cs);
				}
			}
		}

		/// <summary>Adds a change, to the last change set when it is of the same table.</summary>
		public void AddChange(PdbDataContext.TABLE_ID tableID, JObject key, JObject oldValues, JObject newValues)
		{
			ChangeSet last = Changes.LastOrDefault();
			// Only the last set is checked, so changes to tables A, B, A give three sets (A, B, A)
			// and the apply order is kept.
			if (last == null || last.TableID != tableID)
			{
				last = new ChangeSet { TableID = tableID, Changes = new List<Change>() };
				Changes.Add(last);
			}
			last.Changes.Add(new Change { Key = key, Old = oldValues, New = newValues });
		}

		public JObject ToJson()
		{
			// Null Key, Old or New values are written as explicit JSON nulls, and the constructor
			// reads them back as null.
			JObject json = new JObject(
				new JProperty("PackageID", PackageID),
				new JProperty("Description", Description),
				new JProperty("Changes", new JArray(Changes.Select(cs => new JObject(
					new JProperty("TableID", cs.TableID.ToString()),
					new JProperty("Changes", new JArray(cs.Changes.Select(c => new JObject(
						new JProperty("Key", c.Key),
						new JProperty("Old", c.Old),
						new JProperty("New", c.New))))))))));
			// A null CustomScript is left out entirely; the constructor reads a missing property
			// as null.
			if (CustomScript != null)
				json["CustomScript"] = CustomScript;
			return json;
		}

		public override string ToString()
		{
			// The compact form, with no indentation, is the text that ToPackageData compresses.
			return ToJson().ToString(Formatting.None);
		}

		/// <summary>The stored form of the package: its JSON, UTF-8, GZip-compressed.</summary>
		public byte[] ToPackageData()
		{
			return CompressJson(ToString());
		}

		public static Package FromPackageData(byte[] packageData)
		{
			return new Package(JObject.Parse(DecompressJson(packageData)));
		}

		public static byte[] CompressJson(string json)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				// The encoder writes no byte-order mark, so the decompressed bytes begin with the
				// JSON itself.
				using (GZipStream gz = new GZipStream(ms, CompressionLevel.Optimal))
				using (StreamWriter writer = new StreamWriter(gz, new UTF8Encoding(false), 65536))
				{
					writer.Write(json);
				}
				// The writer and the GZip stream are closed by this point, which flushes the GZip
				// trailer; ToArray still works on the MemoryStream after the GZip stream has
				// closed it.
				return ms.ToArray();
			}
		}

		public static string DecompressJson(byte[] data)
		{
			// Input that is not GZip data throws InvalidDataException while reading; it does not
			// return text.
			using (MemoryStream ms = new MemoryStream(data))
			using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
			using (StreamReader reader = new StreamReader(gz, Encoding.UTF8))
			{
				return reader.ReadToEnd();
			}
		}
	}
}
