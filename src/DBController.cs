/*
 * Keeps records as XML files, one file per feature, in folders taken from the repository manager
 * for a PAC type. DataServiceHandler holds one shared provider, which InitDataProvider must set
 * before GetDataProvider is called. XMLDBService implements IDataProvider. It asks
 * DBFile.RetreiveFeatureFullPath for a file path and loads that file as a DBNode tree through
 * RetriveRecords, which drops records that have no UUID. Each write loads the whole file, edits
 * its child list and serializes the whole tree back to the same path.
 */
using BL.RFHooks;
using BL.Utility;
using DB.Interface;
using Pritatro.CommonCPS.Server.CommonDBConstants;
using Pritatro.CommonCPS.Server.EntityModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;

namespace DB.Service
{
    public class DataServiceHandler
    {
        /// <summary>
        /// Created when the type loads and returned by Instance; the public constructor still
        /// allows separate instances, each with its own provider.
        /// </summary>
        private static DataServiceHandler _self = new DataServiceHandler();
        /// <summary>
        /// Null until InitDataProvider runs.
        /// </summary>
        private IDataProvider dp;
        public DataServiceHandler()
        {

        }

        public static DataServiceHandler Instance()
        {
            return _self;
        }

        /// <summary>
        /// Each call replaces the provider with a new XMLDBService bound to the host's current PAC,
        /// so later GetDataProvider calls see the newest one.
        /// </summary>
        public IDataProvider InitDataProvider(IDataAccessHost dataAccessHost)
        {
            dp = XMLDBService.Instance(dataAccessHost.CurrentPac);
            return dp;
        }

        public IDataProvider GetDataProvider()
        {
            if (null == dp)
            {
                throw new Exception("Database is not initialized");
            }
            return dp;
        }
    }

	/// <summary>
	/// Builds the folder and file paths for one PAC type and caches the set and radio file names.
	/// </summary>
	public class DBFile
	{
		private PACType _curPac;
		internal static readonly string DBSetPath = "Set";
		internal static readonly string DBConfigPath = "Config";
		internal static readonly string DBRadioPath = "Radio";
        internal static readonly string DBSetOfRadioPath = "SetOfRadio";
        /// <summary>
        /// Filled lazily on first read of Sets or Radios. An empty list counts as not loaded, so a
        /// folder with no files is scanned again on every read.
        /// </summary>
        private List<string> _sets = new List<string>();
        private List<string> _radios = new List<string>();

        public DBFile(PACType pacType)
        {
            _curPac = pacType;
        }

        /// <summary>
        /// Worked out again on every read from the repository manager for _curPac; nothing is
        /// cached.
        /// </summary>
        public string DBSetFileFullPath
		{
			get
			{
				return Path.Combine(RFHandlerFactory.Instance().GetRepositoryManager(_curPac).RetrieveDBFileFolder(), DBSetPath);
			}
		}

		/// <summary>
		/// Uses the common repository manager, so _curPac plays no part here.
		/// </summary>
		public string DBCommonSetFileFullPath
		{
			get
			{
				return Path.Combine(RFHandlerFactory.Instance().GetCommonRepositoryManager().RetrieveDBFileFolder(), DBSetPath);
			}
		}

		public string DBConfigFileFullPath
		{
			get
			{
				return Path.Combine(RFHandlerFactory.Instance().GetRepositoryManager(_curPac).RetrieveDBFileFolder(), DBConfigPath);
			}
		}

		public string DBRadioFileFullPath
		{
			get
			{
				return Path.Combine(RFHandlerFactory.Instance().GetRepositoryManager(_curPac).RetrieveDBFileFolder(), DBRadioPath);
			}
		}

        public string DBSetOfRadioFileFullPath
        {
            get
            {
                return Path.Combine(RFHandlerFactory.Instance().GetRepositoryManager(_curPac).RetrieveDBFileFolder(), DBSetOfRadioPath);
            }
        }

        public List<string> Radios
        {
            get
            {
                if (_radios.Count == 0)
                {
                    RetrieveRadios();
                }
                return _radios;
            }
            // Replaces the cache; assigning an empty list makes the next get scan the folder and
            // append to that same list.
            set
            {
                _radios = value;
            }
        }

        public List<string> Sets
        {
            get
            {
                if (_sets.Count == 0)
                {
                    RetrieveSets();
                }
                return _sets;
            }
        }

		/// <summary>
		/// uiType is compared without regard to case. For example, feature "Alarm" with uiType
		/// "SET" and isStructurePath true gives &lt;DB folder&gt;/Set/Data/Alarm.xml; with
		/// isStructurePath false, Path.Combine skips the empty subfolder and gives Set/Alarm.xml.
		/// An unrecognized uiType, or a radio feature other than the two fixed names, returns null.
		/// </summary>
		public string RetreiveFeatureFullPath(string featureName, string uiType, bool isStructurePath = true)
		{
			string subFolder = isStructurePath ? "Data" : string.Empty;
			string result = null;
			if (uiType.ToUpperInvariant() == "set".ToUpperInvariant())
			{
				// When no manifest entry for the feature's metadata type contains ".featureName.",
				// the file is taken from the common repository's Set folder instead of the PAC's
				// own.
				if (string.IsNullOrEmpty(RFHandlerFactory.Instance().GetRepositoryManager(_curPac).GetManifest(GlobalConst.GetMetaDataType(featureName)).FirstOrDefault(t => t.Contains("." + featureName + "."))))
				{
					result = CombineWithinFolder(DBCommonSetFileFullPath, subFolder, featureName + ".xml");
				}
				else
				{
					result = CombineWithinFolder(DBSetFileFullPath, subFolder, featureName + ".xml");
				}
			}
			else if (uiType.ToUpperInvariant() == "config".ToUpperInvariant())
			{
				result = CombineWithinFolder(DBConfigFileFullPath, subFolder, featureName + ".xml");
			}
			else if (uiType.ToUpperInvariant() == "radio".ToUpperInvariant())
			{
                // Only these two fixed feature names are handled for radio. Their file names are
                // constants, so they skip CombineWithinFolder.
                if (featureName == "Radios")
                {
                    result = Path.Combine(DBRadioFileFullPath, subFolder, "Radios.xml");
                }
                else if (featureName == "Configuration")
                {
                    result = Path.Combine(DBConfigFileFullPath, subFolder, "Configs.xml");
                }
			}
            else if (uiType.ToUpperInvariant() == "SetOfRadio".ToUpperInvariant())
            {
                result = CombineWithinFolder(DBSetOfRadioFileFullPath, subFolder, featureName + ".xml");
            }
            return result;
		}

		/// <summary>
		/// Throws ArgumentException when the resolved path falls outside folder/subFolder. For
		/// example, fileName "..\x.xml" resolves one level up and is rejected. The root is trimmed
		/// and then given exactly one separator, so a sibling folder such as "DataX" can't pass as
		/// a prefix match for "Data". The comparison ignores case.
		/// </summary>
		private static string CombineWithinFolder(string folder, string subFolder, string fileName)
		{
			string result = Path.Combine(folder, subFolder, fileName);
			string root = Path.GetFullPath(Path.Combine(folder, subFolder)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (!Path.GetFullPath(result).StartsWith(root, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("Invalid feature name: " + fileName);
			}
			return result;
		}

		private IList<string> RetrieveSets()
		{
			// The search is recursive, so files in subfolders such as Data are listed too, and a
			// name found in two folders is added twice.
			foreach (var fullPath in Directory.GetFiles(DBSetFileFullPath, "*.xml", SearchOption.AllDirectories))
			{
				FileInfo fileInfo = new FileInfo(fullPath);
				_sets.Add(fileInfo.Name.Replace(".xml", ""));
			}

			_sets.Sort();
			return _sets;
		}

		private IList<string> RetrieveRadios()
		{
			// Unlike sets, radio names are left in the order Directory.GetFiles returns them.
			foreach (var fullPath in Directory.GetFiles(DBRadioFileFullPath, "*.xml", SearchOption.AllDirectories))
			{
				FileInfo fileInfo = new FileInfo(fullPath);
				_radios.Add(fileInfo.Name.Replace(".xml", ""));
			}

            return _radios;
		}
	}

	/// <summary>
	/// WCF keeps one instance per client session and lets calls on it run concurrently.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class XMLDBService : IDataProvider
	{
		private DBFile _dbFile;
		private PACType _curPac;

		public XMLDBService(PACType pacType)
		{
			_curPac = pacType;
			_dbFile = new DBFile(pacType);
		}

		/// <summary>
		/// Reads Configs.xml under the Config data folder. Each child is expected to be a Record;
		/// Comments and LastModifiedDate are filled with fixed values, not stored ones.
		/// </summary>
		public List<ConfigurationSummary> RetreiveConfigNameList()
		{
			var list = new List<ConfigurationSummary>();
			var result = RetriveRecords("Configs", "config");
			foreach(DBNode childNode in result.ChildNodesList)
			{
				var summary = new ConfigurationSummary();
				summary.UUID = (childNode as Record).UUID;
				summary.Comments = "Mock";
				summary.LastModifiedDate = DateTime.Now;
				list.Add(summary);
			}

			return list;
		}

		public List<string> RetrieveRadioNameList()
		{
			var list = new List<string>();
			var result = RetriveRecords("Radios", "radio");
			foreach (DBNode childNode in result.ChildNodesList)
			{
				list.Add((childNode as Record).UUID);
			}

			return list;
		}

		/// <summary>
		/// Returns null for a null or empty setName. Returns a new empty node named setName when no
		/// path resolves or the file is missing. Otherwise returns the loaded tree without the
		/// UUID-less records, and nothing is written back.
		/// </summary>
		public DBNode RetriveRecords(string setName, string uiType)
		{
			DBNode node = null;
			if (!string.IsNullOrEmpty(setName))
			{
				var filePath = _dbFile.RetreiveFeatureFullPath(setName, uiType);
				if(!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
				{
					node = DBNode.DeserializeFrom(filePath);
				}
				else
				{
					return new DBNode(setName);
				}

				for (int i = 0; i < node.ChildNodesList.Count; i++)
				{
					if (node.ChildNodesList[i] is Record && string.IsNullOrEmpty((node.ChildNodesList[i] as Record).UUID))
					{
						node.ChildNodesList.RemoveAt(i);
						// Stepping back re-checks the element that slid into slot i. For example,
						// with [A, "", "", B], the first removal at i=1 moves the second empty
						// record to index 1, and that record is tested next.
						i--;
					}
				}
			}
			return node;
		}

        public void SaveRecordsDataToOneSet(DBNode rootNode, string featureName, string uiType)
        {
            DBNode node = RetriveRecords(featureName, uiType);

            // A stored record with an incoming record's UUID is replaced by it. All incoming
            // records are appended.
            foreach (var record in rootNode.ChildNodesList)
            {
                // Only the first stored record with a matching UUID is removed for each incoming
                // record.
                var item = node.ChildNodesList.FirstOrDefault(t => t is Record && (t as Record).UUID == (record as Record).UUID);
                if(item != null)
                {
                    node.ChildNodesList.Remove(item);
                }
            }

            node.ChildNodesList.AddRange(rootNode.ChildNodesList);
            
            var filePath = _dbFile.RetreiveFeatureFullPath(featureName, uiType);
            node.Serialize(filePath);
        }

		/// <summary>
		/// Returns a new instance on every call; nothing is shared between callers.
		/// </summary>
		public static XMLDBService Instance(PACType curPac)
		{
			return new XMLDBService(curPac);
		}

        /// <summary>
        /// Keeps only the loaded records whose UUID is in uuidList, renames each to its UUID and
        /// gives the result the ProductFamily of the last match. These edits touch only the freshly
        /// loaded tree, not the file.
        /// </summary>
        private DBNode RetrieveRecordsFromOneSet(string setName, IList<string> uuidList, string uiType = "set", bool isDeepLoad = false)
        {
            DBNode rootNode = RetriveRecords(setName, uiType);

            var result = new DBNode(setName);
            // RetriveRecords gives null only for an empty setName.
            if (rootNode == null)
            {
                return result;
            }

            foreach(DBNode node in rootNode.ChildNodesList)
            {
                if (uuidList.Contains((node as Record).UUID))
                {
                    node.Name = (node as Record).UUID;
                    result.ProductFamily = node.ProductFamily;
                    result.ChildNodesList.Add(node);
                }
            }

            return result;
        }

		#region Record Ref
		public Dictionary<string, List<ReferenceMap>> RetrieveRecordReferedBy(List<string> uuidList, string uiType)
		{
			var result = new Dictionary<string, List<ReferenceMap>>();

			return result;
		}
		#endregion Record Ref

		#region Local Read

        /// <summary>
        /// Works in two steps. It loads the parent record by parentSetUUID from the parent's set
        /// and finds the parent's child named setName. It then collects that child's RefUUIDs and
        /// loads those records from setName. An empty node comes back when the parent or the
        /// reference set is missing; when both set names are the same, the parent record itself is
        /// returned.
        /// </summary>
        public DBNode RetrieveRecordsFromOneSet(string setName, string parentSetName, string parentSetUUID, string uiType = "set")
        {
            var parentSetUUIDList = new List<string>();
            parentSetUUIDList.Add(parentSetUUID);

            //Read parent record
            var parentRecord = RetrieveRecordsFromOneSet(parentSetName, parentSetUUIDList, GlobalConst.GetUiType(parentSetName), true);
            if (parentRecord.ChildNodesList.Count == 0)
            {
                return new DBNode(setName);
            }
            if (setName == parentSetName)
            {
                return parentRecord;
            }

            //Read the target refSetNode
            var targetRefSet = parentRecord.ChildNodesList[0].ChildNodesList.FirstOrDefault(t => t.Name == setName);
            if (targetRefSet == null)
            {
                return new DBNode(setName);
            }
            var setUUIDList = new List<string>();
            foreach(var refNode in targetRefSet.ChildNodesList)
            {
                if(refNode is RefRecord)
                {
                    setUUIDList.Add((refNode as RefRecord).RefUUID);
                }
            }

            return RetrieveRecordsFromOneSet(setName, setUUIDList, uiType);
        }

		#endregion Local Read

		#region Local Write
		/// <summary>
		/// First replaces, in each update's set file, the stored record whose UUID matches the
		/// update's first child, and saves that file. Then it applies relationshipChanges grouped
		/// by parent record type, so each parent file is loaded and saved once per type. The
		/// relationship pass runs after the updates are saved, so it starts from the updated
		/// records.
		/// </summary>
		public void ModifyRecords(List<DBUpdate> nodes, List<RelationshipMap> relationshipChanges)
		{
			foreach (var dbUpdate in nodes)
			{
				var node = dbUpdate.node;
				var dbNode = RetriveRecords(node.Name, GlobalConst.GetUiType(node.Name));
				var filePath = _dbFile.RetreiveFeatureFullPath(node.Name, GlobalConst.GetUiType(node.Name));

				for (int i = 0; i < dbNode.ChildNodesList.Count; i++)
				{
					if ((dbNode.ChildNodesList[i] as Record).UUID == (node.ChildNodesList[0] as Record).UUID)
					{
						// The stored record's non-Field children are copied, in order, over the
						// incoming record's first children. This keeps the stored reference
						// sets, so an update never changes links; those change only through
						// relationshipChanges. It assumes the incoming record lists those children
						// first and has at least as many of them.
						int subRefCount = 0;
						foreach (DBNode subDbNode in dbNode.ChildNodesList[i].ChildNodesList)
						{
							if (!(subDbNode is Field))
							{
								node.ChildNodesList[0].ChildNodesList[subRefCount] = subDbNode;
								subRefCount++;
							}
						}

						dbNode.ChildNodesList[i] = node.ChildNodesList[0];
						break;
					}
				}
				// The file is rewritten even when no stored record matched.
				dbNode.Serialize(filePath);
			}



			//process relationshipChanges
			var dictionaryByParentType = new Dictionary<string, List<RelationshipMap>>();
			foreach (var relationship in relationshipChanges)
			{
				string parentType = relationship.Parent.RecordType;
				if (dictionaryByParentType.ContainsKey(parentType))
				{
					dictionaryByParentType[parentType].Add(relationship);
				}
				else
				{
					var list = new List<RelationshipMap> { relationship };
					dictionaryByParentType.Add(parentType, list);
				}
			}

			foreach (var relByRecord in dictionaryByParentType)
			{
				var dbNode = RetriveRecords(relByRecord.Key, GlobalConst.GetUiType(relByRecord.Key));
				var filePath = _dbFile.RetreiveFeatureFullPath(relByRecord.Key, GlobalConst.GetUiType(relByRecord.Key));

				foreach (var item in relByRecord.Value)
				{
					DBNode parentNode = null;
					for (int i = 0; i < dbNode.ChildNodesList.Count; i++)
					{
						if ((dbNode.ChildNodesList[i] as Record).UUID == item.Parent.UUID)
						{
							parentNode = dbNode.ChildNodesList[i];
							break;
						}
					}

					// Only the first RefSet whose Name equals the child's RecordType is changed.
					// Created appends a RefRecord, even if one already exists. Deleted removes
					// every RefRecord pointing to the child, and any other modifier leaves the
					// RefSet unchanged.
					for (int j = 0; parentNode != null && j < parentNode.ChildNodesList.Count; j++)
					{
						if (parentNode.ChildNodesList[j] is RefSet && (parentNode.ChildNodesList[j] as RefSet).Name == item.Child.RecordType)
						{
							if (item.RelationshipChange == RelationshipModifier.Created)
							{
								var refRecord = new RefRecord();
								refRecord.RefUUID = item.Child.UUID;
								parentNode.ChildNodesList[j].ChildNodesList.Add(refRecord);
								break;
							}
							else if (item.RelationshipChange == RelationshipModifier.Deleted)
							{
								parentNode.ChildNodesList[j].ChildNodesList.RemoveAll(
									t => t is RefRecord && (t as RefRecord).RefUUID == item.Child.UUID);
								break;
							}
							break;
						}
					}
				}
				dbNode.Serialize(filePath);
			}
		}

		/// <summary>
		/// Each record loads and saves its own set file, so deleting several records from one set
		/// rewrites that file several times. A UUID that isn't found still causes a rewrite.
		/// </summary>
		public void DeleteRecords(List<RecordSummary> records)
		{
			foreach (var record in records)
			{
				var dbNode = RetriveRecords(record.RecordType, GlobalConst.GetUiType(record.RecordType));
				var filePath = _dbFile.RetreiveFeatureFullPath(record.RecordType, GlobalConst.GetUiType(record.RecordType));

				var item = dbNode.ChildNodesList.FirstOrDefault(t => t is Record && (t as Record).UUID == record.UUID);
				if(item != null)
				{
					dbNode.ChildNodesList.Remove(item);
				}
				dbNode.Serialize(filePath);
			}
		}

		/// <summary>
		/// Appends the children of every given node, with no UUID check, so duplicate UUIDs can
		/// reach the file. The return value is always null.
		/// </summary>
		public List<string> AddRecords(List<DBNode> nodes, string setName, string uiType)
		{
			var dbNode = RetriveRecords(setName, uiType);
			foreach (var item in nodes)
			{
				dbNode.ChildNodesList.AddRange(item.ChildNodesList);
			}
            var filePath = _dbFile.RetreiveFeatureFullPath(setName, uiType);
            dbNode.Serialize(filePath);
            
            return null;
		}

		#endregion Local Write

		/// <summary>
		/// Passes on only setName and uiType.
		/// </summary>
		public DBNode RetriveRecords(string setName, string uiType = "set", bool recusive = false)
		{
			return RetriveRecords(setName, uiType);
		}

		public DBNode RetriveRecords(string setName, List<string> uuidList, string uiType = "set", bool recusive = false)
		{
			// For radios, each serial in uuidList gets the first stored radio as a template. The
			// file is loaded again on each pass, so every result node is a separate object, and
			// the serial is written into its serial field, UUID and Name. This needs at least one
			// stored radio, and that radio must have the serial field.
			if (setName == "Radios")
			{
				var result = new DBNode(setName);
				foreach (var sn in uuidList)
				{
					var node = RetriveRecords(setName, uiType).ChildNodesList[0];
					GetAFieldFromRecord(node, "RadInfoGeneralSerialNumber_A9122").Value = sn;
					(node as Record).UUID = sn;
					node.Name = sn;
					result.ChildNodesList.Add(node);
				}

				return result;
			}
			else
			{
				DBNode node = RetriveRecords(setName, uiType);
				var result = new DBNode(setName);
				if (node == null)
				{
					return result;
				}

				// For other sets, only records whose UUID is in uuidList are kept, each renamed to
				// its UUID.
				foreach (var childNode in node.ChildNodesList)
				{
					if (uuidList.Contains((childNode as Record).UUID))
					{
						childNode.Name = (childNode as Record).UUID;
						result.ChildNodesList.Add(childNode);
					}
				}

				return result;
			}
		}

		/// <summary>
		/// Uses the structure path without the Data subfolder, e.g. Set/Alarm.xml. It throws only
		/// when no path resolves; the file's existence isn't checked here.
		/// </summary>
		public DBNode RetriveRecordStructure(string setName, string uiType = "set")
		{
			var filePath = _dbFile.RetreiveFeatureFullPath(setName, uiType, false);
			if(string.IsNullOrEmpty(filePath))
			{
				throw new Exception("File not found.");
			}

			return DBNode.DeserializeFrom(filePath);
		}

		/// <summary>
		/// Lists every Record in the set. Comments and date are fixed values, and RecordType is the
		/// set name.
		/// </summary>
		public List<SetSummary> GetSummaryFormSetPool(string setName)
		{
			var node = RetriveRecords(setName, "set");
			var list = new List<SetSummary>();

			foreach (var item in node.ChildNodesList)
			{
				if (item is Record)
				{
					var summary = new SetSummary();
					summary.UUID = (item as Record).UUID;
					summary.Comments = "Mock";
					summary.LastModifiedDate = DateTime.Now;
					summary.RecordType = setName;
					list.Add(summary);
				}
			}
			return list;
		}

		public List<DBNode> GetRadioListDBNode()
		{
			// Returns the loaded child list itself, so changes to it don't reach the file unless
			// it is serialized.
			return RetriveRecords("Radios", "radio").ChildNodesList;
		}

		/// <summary>
		/// Returns null when no DBField has that name.
		/// </summary>
		private static DBField GetAFieldFromRecord(DBNode record, string fieldName)
		{
			return record.ChildNodesList.FirstOrDefault(s => s is DBField && s.Name == fieldName) as DBField;
		}

        /// <summary>
        /// Derives uiType from setName and reads the children through the parent record's
        /// references.
        /// </summary>
        public List<SetSummary> GetSummaryFormSetBySlaveUuid(string setName, string parentSetName, string recordUuid)
        {
            var uiType = GlobalConst.GetUiType(setName);
            var records = RetrieveRecordsFromOneSet(setName, parentSetName, recordUuid, uiType);
            var list = new List<SetSummary>();

            foreach (var childNode in records.ChildNodesList)
            {
                if (childNode is Record)
                {
                    var summary = new SetSummary();
                    summary.UUID = (childNode as Record).UUID;
                    summary.Comments = "Mock";
                    summary.LastModifiedDate = DateTime.Now;
                    summary.RecordType = "Mock";
                    list.Add(summary);
                }
            }
            return list;
        }
    }
}
