/*
 * Exercises the data provider end to end against a fresh temporary repository for each test. The
 * constructor points the shared factory at a new folder and then initializes the provider, and
 * Dispose deletes that folder, so each test starts empty. Parallel runs are turned off for the
 * assembly because the factory and the handler reached through Instance are shared across the
 * process. The helpers build records and fields, add them as one set, and read field values and
 * UUIDs back.
 */
using BL.RFHooks;
using BL.Utility;
using DB.Interface;
using Pritatro.CommonCPS.Server.EntityModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Record = Pritatro.CommonCPS.Server.EntityModel.Record;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DB.Service.Tests
{
    public class DataServiceTests : IDisposable
    {
        private class Host : IDataAccessHost
        {
            public PACType CurrentPac
            {
                get { return PACType.Portable; }
            }
        }

        /// <summary>
        /// A new GUID for each test instance keeps tests from seeing each other's files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly IDataProvider _provider;

        public DataServiceTests()
        {
            // Set before the provider is created so that what it stores lands under this test's
            // folder and is removed by Dispose.
            RFHandlerFactory.Instance().RepositoryFolder = _folder;
            _provider = DataServiceHandler.Instance().InitDataProvider(new Host());
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private static Record NewRecord(string uuid, params DBNode[] children)
        {
            var record = new Record { UUID = uuid };
            record.ChildNodesList.AddRange(children);
            return record;
        }

        private static DBField NewField(string name, string value)
        {
            return new DBField { Name = name, Value = value };
        }

        /// <summary>
        /// Wraps the records in one node named after the set, the shape AddRecords takes.
        /// </summary>
        private void Add(string setName, string uiType, params DBNode[] records)
        {
            var node = new DBNode(setName);
            node.ChildNodesList.AddRange(records);
            _provider.AddRecords(new List<DBNode> { node }, setName, uiType);
        }

        /// <summary>
        /// Throws if the record has no field of that name, because First requires a match.
        /// </summary>
        private static string Value(DBNode record, string fieldName)
        {
            return record.ChildNodesList.OfType<DBField>().First(t => t.Name == fieldName).Value;
        }

        private static List<string> UUIDs(IEnumerable<DBNode> nodes)
        {
            // Every node must be a Record; any other type makes the cast yield null and the UUID
            // read throw.
            return nodes.Select(t => (t as Record).UUID).ToList();
        }

        [Fact]
        public void GetDataProviderThrowsUntilInitialized()
        {
            // A handler made directly, not through Instance, has no provider yet and must throw.
            // The shared instance returns the provider the constructor made.
            var error = Assert.Throws<Exception>(() => new DataServiceHandler().GetDataProvider());
            Assert.Equal("Database is not initialized", error.Message);
            Assert.Same(_provider, DataServiceHandler.Instance().GetDataProvider());
        }

        [Fact]
        public void AddedRecordsAreListedAndEmptyUUIDsDropped()
        {
            // The record with an empty UUID is expected to be left out, and each summary's type is
            // the set name.
            Add("Channels", "set", NewRecord("a"), NewRecord(""), NewRecord("b"));

            var summaries = DataServiceHandler.Instance().GetDataProvider().GetSummaryFormSetPool("Channels");

            Assert.Equal(new[] { "a", "b" }, summaries.Select(t => t.UUID));
            Assert.All(summaries, t => Assert.Equal("Channels", t.RecordType));
        }

        [Fact]
        public void SavingAStoredUUIDReplacesTheRecord()
        {
            // Saving a record whose UUID is already stored must replace it, leaving one record
            // whose Freq is 2.
            Add("Channels", "set", NewRecord("a", NewField("Freq", "1")));
            var update = new DBNode("Channels");
            update.ChildNodesList.Add(NewRecord("a", NewField("Freq", "2")));

            _provider.SaveRecordsDataToOneSet(update, "Channels", "set");

            var stored = _provider.RetriveRecords("Channels").ChildNodesList.Single();
            Assert.Equal("2", Value(stored, "Freq"));
        }

        [Fact]
        public void RetriveRecordsByUUIDGivesOnlyTheListedNamedByUUID()
        {
            Add("Channels", "set", NewRecord("a"), NewRecord("b"), NewRecord("c"));

            // Records come back named by their UUID, and only the listed ones.
            var result = _provider.RetriveRecords("Channels", new List<string> { "a", "c" });

            Assert.Equal(new[] { "a", "c" }, result.ChildNodesList.Select(t => t.Name));
        }

        [Fact]
        public void RetriveRadiosGivesARecordForEachSerialNumber()
        {
            Add("Radios", "radio", NewRecord("r1", NewField("RadInfoGeneralSerialNumber_A9122", "r1")));

            // For radios, each requested serial number yields a record with that UUID and serial
            // field, even though only r1 was stored.
            var result = _provider.RetriveRecords("Radios", new List<string> { "S1", "S2" }, "radio");

            Assert.Equal(new[] { "S1", "S2" }, UUIDs(result.ChildNodesList));
            Assert.Equal(new[] { "S1", "S2" }, result.ChildNodesList.Select(t => Value(t, "RadInfoGeneralSerialNumber_A9122")));
        }

        [Fact]
        public void ConfigAndRadioListsGiveWhatTheirFilesHold()
        {
            Add("Configs", "config", NewRecord("c1"));
            Add("Radios", "radio", NewRecord("r1"), NewRecord("r2"));

            // Config summaries, radio names and radio nodes all come from what was added under
            // Configs and Radios, in the order added.
            Assert.Equal(new[] { "c1" }, _provider.RetreiveConfigNameList().Select(t => t.UUID));
            Assert.Equal(new[] { "r1", "r2" }, _provider.RetrieveRadioNameList());
            Assert.Equal(new[] { "r1", "r2" }, UUIDs(_provider.GetRadioListDBNode()));
        }

        [Fact]
        public void RetriveRecordStructureReadsTheStructureFile()
        {
            // Structure files live in the Common repository under DB/Set, named after the set. An
            // unknown uiType must fail with the message checked below.
            new DBNode("ChannelStructure").Serialize(Path.Combine(_folder, "Common", "DB", "Set", "Channels.xml"));

            Assert.Equal("ChannelStructure", _provider.RetriveRecordStructure("Channels").Name);
            var error = Assert.Throws<Exception>(() => _provider.RetriveRecordStructure("Channels", "unknown"));
            Assert.Equal("File not found.", error.Message);
        }

        [Fact]
        public void LinkedRecordsAreReadThroughTheParentsRefSet()
        {
            // c1 links to channel b through a RefSet named after the child set. c2 has no links,
            // so its lookup is empty.
            var links = new RefSet { Name = "Channels" };
            links.ChildNodesList.Add(new RefRecord { RefUUID = "b" });
            Add("Configs", "config", NewRecord("c1", links), NewRecord("c2"));
            Add("Channels", "set", NewRecord("a"), NewRecord("b"));

            Assert.Equal(new[] { "b" }, UUIDs(_provider.RetrieveRecordsFromOneSet("Channels", "Configs", "c1").ChildNodesList));
            Assert.Equal(new[] { "b" }, _provider.GetSummaryFormSetBySlaveUuid("Channels", "Configs", "c1").Select(t => t.UUID));
            Assert.Empty(_provider.GetSummaryFormSetBySlaveUuid("Channels", "Configs", "c2"));
        }

        [Fact]
        public void ModifyRecordsUpdatesFieldsAndChangesLinksOnlyThroughRelationships()
        {
            var links = new RefSet { Name = "Channels" };
            links.ChildNodesList.Add(new RefRecord { RefUUID = "a" });
            Add("Configs", "config", NewRecord("c1", links, NewField("Alias", "old")));
            var update = new DBNode("Configs");
            // The update carries an empty RefSet. Links are expected to change only through the
            // relationship list, so the stored link to a stays and the Created entry appends a
            // second one.
            update.ChildNodesList.Add(NewRecord("c1", new RefSet { Name = "Channels" }, NewField("Alias", "new")));
            var parent = new RecordSummary { RecordType = "Configs", UUID = "c1" };
            var child = new RecordSummary { RecordType = "Channels", UUID = "a" };

            _provider.ModifyRecords(new List<DBUpdate> { new DBUpdate { node = update } },
                new List<RelationshipMap> { new RelationshipMap { Parent = parent, Child = child, RelationshipChange = RelationshipModifier.Created } });

            var stored = _provider.RetriveRecords("Configs", "config").ChildNodesList.Single();
            Assert.Equal("new", Value(stored, "Alias"));
            Assert.Equal(new[] { "a", "a" }, stored.ChildNodesList.OfType<RefSet>().Single().ChildNodesList.Select(t => (t as RefRecord).RefUUID));

            // With no node updates, a Deleted entry for the same pair is expected to remove both
            // links to a.
            _provider.ModifyRecords(new List<DBUpdate>(),
                new List<RelationshipMap> { new RelationshipMap { Parent = parent, Child = child, RelationshipChange = RelationshipModifier.Deleted } });

            stored = _provider.RetriveRecords("Configs", "config").ChildNodesList.Single();
            Assert.Empty(stored.ChildNodesList.OfType<RefSet>().Single().ChildNodesList);
        }

        [Fact]
        public void DeleteRecordsRemovesTheRecord()
        {
            Add("Channels", "set", NewRecord("a"), NewRecord("b"));

            _provider.DeleteRecords(new List<RecordSummary> { new RecordSummary { RecordType = "Channels", UUID = "a" } });

            Assert.Equal(new[] { "b" }, _provider.GetSummaryFormSetPool("Channels").Select(t => t.UUID));
        }

        [Fact]
        public void SetFeaturesResolveByTheManifest()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "Portable"));
            // Sets listed in the PAC manifest resolve under the Portable folder, and others fall
            // back to Common. The manifest lists Zones before Alpha, yet Sets is expected in name
            // order.
            File.WriteAllLines(Path.Combine(_folder, "Portable", "Manifest.txt"), new[] { "set.Zones.xml", "set.Alpha.xml" });
            Add("Zones", "set", NewRecord("z"));
            Add("Alpha", "set", NewRecord("x"));
            var dbFile = new DBFile(PACType.Portable);

            Assert.Equal(Path.Combine(_folder, "Portable", "DB", "Set", "Data", "Zones.xml"), dbFile.RetreiveFeatureFullPath("Zones", "set"));
            Assert.Equal(Path.Combine(_folder, "Common", "DB", "Set", "Data", "Channels.xml"), dbFile.RetreiveFeatureFullPath("Channels", "set"));
            // A name that climbs out of the folder must be rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => dbFile.RetreiveFeatureFullPath("../Zones", "set"));
            Assert.Equal(new[] { "Alpha", "Zones" }, dbFile.Sets);
        }
    }
}
