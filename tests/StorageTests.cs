/*
 * Tests storage against a fresh SQLite file for each test: the constructor creates the file,
 * expects ValidateDBTables to report it ready and leaves the connection open, and Dispose closes
 * it and deletes the file. The cases check that node mappings take the latest set, that stored id
 * ranges are looked up by the enterprise id in their upper 32 bits and handed out once, that old
 * nodes and keeper_ids tables are migrated, that a failed settings write throws, and that version
 * strings keep three numeric parts.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using KeeperDirectoryServices.DataAccess;
using ZenviFen.DataAccess;
using Xunit;

namespace Tests
{
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so the random name gives every test its own
        /// database file.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite");
        private readonly SQLiteConnection _db;

        public StorageTests()
        {
            SQLiteConnection.CreateFile(_file);
            _db = new SQLiteConnection("Data Source=" + _file + ";Version=3;Enlist=False;");
            Assert.Equal(StorageManager.DbStatus.ready, (StorageManager.DbStatus)StorageManager.ValidateDBTables(_db).Data);
            // ValidateDBTables may leave the connection closed, so it is opened only when needed.
            if (_db.State != System.Data.ConnectionState.Open) _db.Open();
        }

        public void Dispose()
        {
            _db.Dispose();
            File.Delete(_file);
        }

        [Fact]
        public void NodeMappingsAreUpdatedBySetDifference()
        {
            StorageManager.UpdateNodeMappings(_db, new[] { new GuidIdLink("a", 1), new GuidIdLink("b", 2), new GuidIdLink("c", 3) });
            // The second set drops a and b, keeps c and adds d, so only c3 and d4 should remain.
            StorageManager.UpdateNodeMappings(_db, new[] { new GuidIdLink("c", 3), new GuidIdLink("d", 4) });
            // Ordering by AdGuid makes the comparison independent of row order.
            var map = StorageManager.GetNodeMapping(_db).OrderBy(x => x.AdGuid).Select(x => x.AdGuid + x.EnterpriseId);
            Assert.Equal(new[] { "c3", "d4" }, map);
        }

        [Fact]
        public void IdPoolHandsOutStoredRangesOfItsEnterpriseOnce()
        {
            // The start value puts enterprise id 5 in the upper 32 bits, with offset 100 below it
            // and a count of 50.
            StorageManager.StoreAllocatedIds(_db, (5L << 32) + 100, 50);
            Assert.False(StorageManager.TryGetAllocatedIds(6, _db, out _));
            Assert.True(StorageManager.TryGetAllocatedIds(5, _db, out var range));
            Assert.Equal(Tuple.Create((5L << 32) + 100, 50), range);
            // A second request for enterprise 5 finds nothing, so a range is handed out once.
            Assert.False(StorageManager.TryGetAllocatedIds(5, _db, out _));
        }

        [Fact]
        public void OldTablesAreMigratedIntoTheMappingTables()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite");
            SQLiteConnection.CreateFile(file);
            using (var db = new SQLiteConnection("Data Source=" + file + ";Version=3;Enlist=False;"))
            {
                db.Open();
                // 4294967396 is (1 << 32) + 100, so after migration it is expected as enterprise
                // 1's range with a count of 1.
                foreach (var sql in new[] {
                    "CREATE TABLE nodes (ADGUID TEXT, KSID INTEGER)", "INSERT INTO nodes VALUES ('n1', 11)",
                    "CREATE TABLE keeper_ids (KSID INTEGER)", "INSERT INTO keeper_ids VALUES (4294967396)" })
                {
                    using (var cmd = new SQLiteCommand(sql, db)) cmd.ExecuteNonQuery();
                }
                Assert.Equal(StorageManager.DbStatus.ready, (StorageManager.DbStatus)StorageManager.ValidateDBTables(db).Data);
                // The unconditional Open relies on validation having closed the connection, since
                // opening an open SQLiteConnection throws.
                db.Open();
                Assert.Equal(new[] { "n111" }, StorageManager.GetNodeMapping(db).Select(x => x.AdGuid + x.EnterpriseId));
                Assert.True(StorageManager.TryGetAllocatedIds(1, db, out var range));
                Assert.Equal(Tuple.Create(4294967396L, 1), range);
                Assert.DoesNotContain("nodes", Sqlite.GetTables(db));
            }
            File.Delete(file);
        }

        [Fact]
        public void SettingsThatCannotBeWrittenAreReported()
        {
            // Dropping the table makes the write fail so the error must surface as an exception.
            using (var cmd = new SQLiteCommand("DROP TABLE service_settings", _db)) cmd.ExecuteNonQuery();
            Assert.ThrowsAny<Exception>(() => StorageManager.WriteServiceSettings(new BrivaLin.ServiceSettings(), _db));
        }

        [Fact]
        public void AppVersionParsesThreeParts()
        {
            Assert.Equal("14.3.2", new AppVersion("14.3.2.1").ToString());
            Assert.Equal("0.0.0", new AppVersion("14.3").ToString());
            Assert.Equal("0.0.0", new AppVersion("a.b.c").ToString());
        }
    }
}
