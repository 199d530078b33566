/*
 * Keeps a local SQLite store for a directory sync service. It brings the schema up to date, keeps
 * mapping tables from directory GUIDs to enterprise ids or team UIDs in step with supplied lists,
 * hands out and takes back blocks of allocated ids, and reads and writes settings rows, encrypting
 * secrets with keys loaded through KeyValues. The reading and writing methods wrap their work in a
 * delegate and pass it to one of two runners. PerformDatabaseAction runs the delegate only on a
 * connection that is already open and takes no lock, so the mapping and id methods rely on the
 * caller having opened the connection. ConnectAndPerformDatabaseAction locks the shared
 * connection, opens it when needed, closes it only if it opened it, and turns exceptions into an
 * error string plus a default result. ValidateDBTables creates the tables the other methods query
 * and closes the connection when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using BrivaLin;
using BrivaLin.Data;
using BrivaLin.Service;
using KeeperDirectoryServices.DataAccess;
using KeeperSecurity.Utils;

namespace ZenviFen.DataAccess
{
	public static class StorageManager
	{
		/// <summary>
		/// ValidateDBTables only ever sets validationfailure or ready; nothing in this class
		/// assigns the other two members.
		/// </summary>
		public enum DbStatus
		{
			notexists,              // Database is in an unknown state because it does not exist, or you do not have permission to read it.
			validationfailure,      // Database is in an invalid state
			upgraderequired,        // Supplied schema is different from the database we currently have, so query needed.
			ready                   // Database schema is as we expect it to be, and it is ready for use.

		}

		/// <summary>
		/// Creates each missing table, or adds any missing column to an existing one, from the
		/// column dictionaries below, then reports the outcome in a ResultObject whose Data is a
		/// DbStatus. Result starts as validationfailure and becomes ready only when every step
		/// finishes, so any thrown exception leaves Success false with the exception text in
		/// Message. The connection is closed on exit whether or not it was open on entry.
		/// </summary>
		public static ResultObject ValidateDBTables(SQLiteConnection dbConnection)
		{
			var ret = new ResultObject();
			var Msg = string.Empty;
			var Result = DbStatus.validationfailure;

			List<string> tables = null; //To avoid multiple access to the database.

			// Each dictionary maps a column name to the SQL type and constraint text. That text
			// goes to Sqlite.CreateTable for a new table, or to Sqlite.AddColumn when an existing
			// table lacks the column. Changing a type here affects only newly created tables or
			// columns, because existing columns are only checked for presence.
			var allocatedIdTableFields = new Dictionary<string, string> {
					{"BASE", "INTEGER PRIMARY KEY NOT NULL"},
					{"LEN", "INTEGER NOT NULL"}
				};

			// node_mapping and role_mapping share this shape: ADGUID is the primary key and KSID
			// is unique, so a given GUID, or a given id, can appear in at most one row of each
			// table.
			var nodeMapFields = new Dictionary<string, string> {
					{"ADGUID", "TEXT PRIMARY KEY NOT NULL"},
					{"KSID", "INTEGER UNIQUE NOT NULL"},
				};

			var roleMapFields = new Dictionary<string, string> {
					{"ADGUID", "TEXT PRIMARY KEY NOT NULL"},
					{"KSID", "INTEGER UNIQUE NOT NULL"},
				};

			var teamMapFields = new Dictionary<string, string> {
					{"ADGUID", "TEXT PRIMARY KEY NOT NULL"},
					{"TeamID", "TEXT NOT NULL"},
				};

			// bridge_settings holds up to three separate rows in this class. RowID 1 holds bridge
			// settings, RowID 2 holds admin login data and RowID 3 holds proxy credentials, and
			// rows 2 and 3 store their values in columns named for row 1.
			var bridgeSettingsFields = new Dictionary<string, string> {
					{"RowID", "INTEGER PRIMARY KEY NOT NULL" },
					{"TreeKey", "TEXT NOT NULL"},
					{"TransmissionKey", "TEXT NOT NULL"},
					{"BridgeID", "INTEGER NOT NULL"},
					{"NodeID", "INTEGER NOT NULL"},
					{"EnterpriseName", "TEXT NOT NULL" },
					{"AdminAccountName", "TEXT" },
					{"NodeName", "TEXT NOT NULL" },
					{"SyncDownFlag", "INTEGER NOT NULL" },
					{"KeeperHost", "TEXT" }
				};

			//For serviceSettingsFields
			var serviceSettingsFields = new Dictionary<string, string> {
					{"RowID", "INTEGER PRIMARY KEY NOT NULL"},
					{"Debug", "INTEGER NOT NULL"},
					{"PollingInterval", "INTEGER NOT NULL"},
					{"LDAPHost", "TEXT"},
					{"LDAPPort", "TEXT NOT NULL"},
					{"LDAPUser", "TEXT"},
					{"LDAPPass", "TEXT"},
					{"LDAPSSL", "INTEGER NOT NULL"},
					{"AdminGroup", "TEXT NOT NULL"},
					{"ExportForest", "INTEGER NOT NULL"},
					{"UseGC", "INTEGER NOT NULL DEFAULT 0"},
					{"AutomatedTeamApproval", "INTEGER NOT NULL DEFAULT 0" },
					{"LocalIPAddress", "TEXT" },
					{"CertificateIssueLevel", "INTEGER DEFAULT 0" }
				};

			//For domainsettingsFields
			var domainSettingsFields = new Dictionary<string, string> {
					{"DomainGUID", "TEXT PRIMARY KEY NOT NULL"},
					{"DomainName", "TEXT NOT NULL"},
					{"DNPath", "TEXT NOT NULL"},
					{"IsForest", "INTEGER NOT NULL"},
					{"TopLevelNode", "TEXT"},
					{"NodeFilter", "TEXT"},
					{"RoleFilter", "TEXT"},
					{"UserFilter", "TEXT"},
					{"TeamFilter", "TEXT"}
				};

			//For ADAttributeFields
			var adAttributeFields = new Dictionary<string, string> {
					{"Attribute", "TEXT PRIMARY KEY NOT NULL"},
					{"Value", "TEXT"}
				};

			var recentNotificationsFields = new Dictionary<string, string> {
					{"NotificationID", "TEXT PRIMARY KEY NOT NULL" },
					{"Type", "TEXT" },
					{"DateTime", "TEXT" },
					{"Title", "TEXT" },
					{"Description", "TEXT" }
				};

			try
			{
				if (dbConnection.State != System.Data.ConnectionState.Open)
				{
					dbConnection.Open();
				}

				// Table names are read once, and every later Contains check tests this snapshot. A
				// legacy table dropped by a migration therefore still counts as present for the
				// rest of the run.
				tables = Sqlite.GetTables(dbConnection);
				if (!tables.Contains("allocated_ids"))
				{
					// When keeper_ids exists, a newly created allocated_ids table is seeded from
					// it: each old KSID becomes a block of length 1 starting at that id, and
					// keeper_ids is then dropped.
					Sqlite.CreateTable("allocated_ids", allocatedIdTableFields, dbConnection);
					MigrateLegacyTable("keeper_ids", "INSERT INTO allocated_ids (BASE, LEN) SELECT KSID, 1 FROM keeper_ids;", tables, dbConnection);
				}
				else
				{
					// An existing table is only widened. Missing columns are added, and none are
					// removed or retyped; a failed add throws, which ends validation with
					// validationfailure.
					foreach (var field in allocatedIdTableFields)
					{
						if (Sqlite.ColumnExists("allocated_ids", field.Key, dbConnection) == false)
						{
							if (Sqlite.AddColumn("allocated_ids", field.Key, field.Value, dbConnection) == false)
							{
								throw new Exception("Could not add column " + field.Key);
							}
						}
					}
				}

				if (!tables.Contains("node_mapping"))
				{
					Sqlite.CreateTable("node_mapping", nodeMapFields, dbConnection);
					// INSERT OR IGNORE skips legacy rows that would break the ADGUID primary key
					// or the unique KSID, so duplicate rows in nodes are dropped rather than
					// aborting the migration.
					MigrateLegacyTable("nodes", "INSERT OR IGNORE INTO node_mapping (ADGUID, KSID) SELECT ADGUID, KSID FROM nodes;", tables, dbConnection);
				}
				else
				{
					foreach (var field in nodeMapFields)
					{
						if (Sqlite.ColumnExists("node_mapping", field.Key, dbConnection) == false)
						{
							if (Sqlite.AddColumn("node_mapping", field.Key, field.Value, dbConnection) == false)
							{
								throw new Exception("Could not add column " + field.Key);
							}
						}
					}
				}

				if (!tables.Contains("role_mapping"))
				{
					Sqlite.CreateTable("role_mapping", roleMapFields, dbConnection);
					MigrateLegacyTable("roles", "INSERT OR IGNORE INTO role_mapping (ADGUID, KSID) SELECT ADGUID, KSID FROM roles;", tables, dbConnection);
				}
				else
				{
					foreach (var field in roleMapFields)
					{
						if (Sqlite.ColumnExists("role_mapping", field.Key, dbConnection) == false)
						{
							if (Sqlite.AddColumn("role_mapping", field.Key, field.Value, dbConnection) == false)
							{
								throw new Exception("Could not add column " + field.Key);
							}
						}
					}
				}

				if (!tables.Contains("team_mapping"))
				{
					Sqlite.CreateTable("team_mapping", teamMapFields, dbConnection);
					MigrateLegacyTable("teams", "INSERT OR IGNORE INTO team_mapping (ADGUID, TeamID) SELECT ADGUID, TeamID FROM teams;", tables, dbConnection);
				}
				else
				{
					foreach (var field in teamMapFields)
					{
						if (Sqlite.ColumnExists("team_mapping", field.Key, dbConnection) == false)
						{
							if (Sqlite.AddColumn("team_mapping", field.Key, field.Value, dbConnection) == false)
							{
								throw new Exception("Could not add column " + field.Key);
							}
						}
					}
				}

				// The users table is dropped whenever it is present; nothing in this class
				// recreates it.
				if (tables.Contains("users"))
				{
					Sqlite.DropTable("users", dbConnection);
				}

				//Add DomainSettings table
				if (!tables.Contains("domain_settings"))
				{
					Sqlite.CreateTable("domain_settings", domainSettingsFields, dbConnection);
				}
				else
				{
					foreach (var field in domainSettingsFields)
					{
						if (Sqlite.ColumnExists("domain_settings", field.Key, dbConnection) == false)
						{
							if (Sqlite.AddColumn("domain_settings", field.Key, field.Value, dbConnection) == false)
							{
								throw new Exception("Could not add column " + field.Key);
							}
						}
					}
				}

				//Add BridgeSettings table
				if (!tables.Contains("bridge_settings"))
				{
					Sqlite.CreateTable("bridge_settings", bridgeSettingsFields, dbConnection);
				}
				else
				{
					foreach (var field in bridgeSettingsFields)
					{
						if (Sqlite.ColumnExists("bridge_settings", field.Key, dbConnection) == false)
						{
							if (Sqlite.AddColumn("bridge_settings", field.Key, field.Value, dbConnection) == false)
							{  //Error adding column
								throw new Exception("Could not add column " + field.Key);
							};
						}
					}
				}

				//Add AdAttributes table
				if (!tables.Contains("ad_attribs"))
				{
					Sqlite.CreateTable("ad_attribs", adAttributeFields, dbConnection);
					// Only a freshly created ad_attribs table gets the default EMail row; an
					// existing table keeps whatever attribute rows it already has.
					CreateMailPropertyRow("userPrincipalName", dbConnection);
				}
				else
				{
					foreach (var field in adAttributeFields)
					{
						if (Sqlite.ColumnExists("ad_attribs", field.Key, dbConnection) == false)
						{
							if (Sqlite.AddColumn("ad_attribs", field.Key, field.Value, dbConnection) == false)
							{
								throw new Exception("Could not add column " + field.Key);
							}
						}
					}
				}

				// DB Version is no longer used
				if (tables.Contains("db_version"))
				{
					Sqlite.DropTable("db_version", dbConnection);
				}

				//Add recent notifications
				if (!tables.Contains("notifications"))
				{
					Sqlite.CreateTable("notifications", recentNotificationsFields, dbConnection);
				}
				else
				{
					foreach (var field in recentNotificationsFields)
					{
						if (Sqlite.ColumnExists("notifications", field.Key, dbConnection) == false)
						{
							if (Sqlite.AddColumn("notifications", field.Key, field.Value, dbConnection) == false)
							{  //Error adding column
								throw new Exception("Could not add column " + field.Key);
							};
						}
					}
				}


				if (!tables.Contains("service_settings"))
				{ // No service settings, insert defaults
					// A new service_settings table is filled from a default ServiceSettings
					// object. WriteServiceSettings finds the connection already open, so it leaves
					// it open. It throws on failure, and the catch below turns that into
					// validationfailure.
					Sqlite.CreateTable("service_settings", serviceSettingsFields, dbConnection);

					var svcSettings = new ServiceSettings();
					WriteServiceSettings(svcSettings, dbConnection);
				}
				else
				{

					foreach (var field in serviceSettingsFields)
					{
						if (Sqlite.ColumnExists("service_settings", field.Key, dbConnection) == false)
						{
							if (Sqlite.AddColumn("service_settings", field.Key, field.Value, dbConnection) == false)
							{  //Error adding column
								throw new Exception("Could not add column " + field.Key);
							};
						}
					}
				}

				Result = DbStatus.ready;

			}
			catch (Exception E)
			{
				ret.Message = E.Message;
			}
			finally
			{
				if (dbConnection.State != System.Data.ConnectionState.Closed)
				{
					dbConnection.Close();
				}

			}

			ret.Success = Result == DbStatus.ready;
			ret.Data = Result;

			return ret;
		}

		/// <summary>
		/// Runs the copy statement and then drops the legacy table, and does nothing when the
		/// legacy name is absent from the snapshot taken by ValidateDBTables. Because the drop
		/// follows the copy, a failing copy throws before the old data is removed.
		/// </summary>
		private static void MigrateLegacyTable(string legacyTable, string migrateCommand, List<string> tables, SQLiteConnection dbConnection)
		{
			if (!tables.Contains(legacyTable)) return;

			using (var cmd = new SQLiteCommand(dbConnection))
			{
				cmd.CommandText = migrateCommand;
				cmd.ExecuteNonQuery();
			}

			Sqlite.DropTable(legacyTable, dbConnection);
		}

		/// <summary>
		/// Runs dbAction only when the connection is already open and returns default(T) otherwise:
		/// null for lists and tuples, false for bool. A closed connection therefore gives callers
		/// no exception. This runner takes no lock and never opens or closes the connection, so the
		/// caller owns the connection's state.
		/// </summary>
		private static T PerformDatabaseAction<T>(Func<T> dbAction, SQLiteConnection dbConnection)
		{
			var action_state = dbConnection.State;

			var result = default(T);

			if (action_state == System.Data.ConnectionState.Open && dbAction != null)
			{
				result = dbAction();
			}

			return result;
		}


		/// <summary>
		/// Locks the shared connection object, opens the connection if it was closed, and runs
		/// dbAction. errorMsg is empty on success; on an exception it receives the message and the
		/// method returns default(T). A false or null result with an empty errorMsg therefore came
		/// from the action itself.
		/// </summary>
		private static T ConnectAndPerformDatabaseAction<T>(Func<T> dbAction, SQLiteConnection dbConnection, out string errorMsg)
		{
			errorMsg = "";
			// The service's threads share one connection: one closing it would end another's action.
			lock (dbConnection)
			{
				// Remembering the entry state lets nested calls made while the connection is open
				// leave it open for the outer caller, as with WriteServiceSettings called from
				// ValidateDBTables.
				var wasOpen = dbConnection.State == System.Data.ConnectionState.Open;

				try
				{
					if(!wasOpen) dbConnection.Open();

					// The finally block still runs after this return, so a connection opened here
					// is closed before the result reaches the caller.
					return dbAction();
				}
				catch (Exception E)
				{
					errorMsg = E.Message;
				}
				finally
				{
					if (!wasOpen) dbConnection.Close();
				}
			}

			return default(T);
		}

		/// <summary>
		/// Returns every ADGUID to KSID pair in node_mapping. It returns an empty list when the
		/// table has no rows, and null when the connection is not open.
		/// </summary>
		public static List<GuidIdLink> GetNodeMapping(SQLiteConnection dbConnection)
		{

			Func<List<GuidIdLink>> getAction = new Func<List<GuidIdLink>>(() => {
				var mapping = new List<GuidIdLink>();
				var command = "SELECT ADGUID, KSID FROM node_mapping";
				using (var sqliteCmd = new SQLiteCommand(command, dbConnection))
				{
					using (var reader = sqliteCmd.ExecuteReader())
					{
						if (!reader.HasRows) return mapping;

						while (reader.Read())
						{
							mapping.Add(new GuidIdLink(reader.GetString(0), reader.GetInt64(1)));
						}
					}
				}

				return mapping;
			});

			return PerformDatabaseAction(getAction, dbConnection);
		}

		/// <summary>
		/// Makes node_mapping equal to mapping inside one transaction. It deletes only the pairs
		/// absent from the new list and inserts only the pairs not yet stored. It needs an open
		/// connection; on a closed one nothing happens and nothing is reported.
		/// </summary>
		public static void UpdateNodeMappings(SQLiteConnection dbConnection, IEnumerable<GuidIdLink> mapping)
		{

			Func<bool> updateAction = new Func<bool>(() => {

				// retrieve the existing map
				var dbMap = GetNodeMapping(dbConnection).ToArray();

				// This are the values that we want
				var forImport = mapping.ToArray();

				// Both sets use GuidIdLink.CompareTo to decide equality. For example, stored
				// {(A,1),(B,2)} and wanted {(B,2),(C,3)} give forDelete {(A,1)} and forInsert
				// {(C,3)}, and (B,2) is left alone.
				var forDelete = new SortedSet<GuidIdLink>(Comparer<GuidIdLink>.Create((x, y) => x.CompareTo(y)));
				forDelete.UnionWith(dbMap);
				forDelete.ExceptWith(forImport);

				var forInsert = new SortedSet<GuidIdLink>(Comparer<GuidIdLink>.Create((x, y) => x.CompareTo(y)));
				forInsert.UnionWith(forImport);
				forInsert.ExceptWith(dbMap);

				// When both sets are empty, no transaction is started and the table is untouched.
				if (forDelete.Count > 0 || forInsert.Count > 0)
				{
					var dbTx = dbConnection.BeginTransaction();
					try
					{

						// Deletes run before inserts. A GUID whose id changed, such as (A,1) to
						// (A,5), has its old row removed before the new row meets the ADGUID
						// primary key.
						if (forDelete.Count > 0)
						{
							var deleteCmd = "DELETE FROM node_mapping WHERE ADGUID = @guid AND KSID = @id";
							using (var cmd = new SQLiteCommand(deleteCmd, dbConnection))
							{
								foreach (var item in forDelete)
								{
									cmd.Parameters.AddWithValue("@guid", item.AdGuid);
									cmd.Parameters.AddWithValue("@id", item.EnterpriseId);
									cmd.ExecuteNonQuery();
								}
							}
						}

						if (forInsert.Count > 0)
						{
							var insertCmd = "INSERT INTO node_mapping (ADGUID, KSID) VALUES (@guid, @id)";
							using (var cmd = new SQLiteCommand(insertCmd, dbConnection))
							{
								foreach (var item in forInsert)
								{
									cmd.Parameters.AddWithValue("@guid", item.AdGuid);
									cmd.Parameters.AddWithValue("@id", item.EnterpriseId);
									// Just in case something is wrong
									try {
										// An error from a single insert, such as a KSID already
										// held by another GUID, is discarded and the loop
										// continues. The commit below keeps the other rows, and
										// the failed pair stays missing until a later call.
										cmd.ExecuteNonQuery();

									} catch (Exception) { }
								}
							}
						}

						dbTx.Commit();
					}
					catch
					{
						// A failed delete or commit undoes the whole batch, and the exception
						// propagates to the caller.
						dbTx.Rollback();
						throw;
					}
				}


				return true;
			});

			PerformDatabaseAction(updateAction, dbConnection);
		}

		/// <summary>
		/// Reads role_mapping the same way GetNodeMapping reads node_mapping: an empty list for no
		/// rows, null when the connection is not open.
		/// </summary>
		public static List<GuidIdLink> GetRoleMapping(SQLiteConnection dbConnection)
		{

			Func<List<GuidIdLink>> getAction = new Func<List<GuidIdLink>>(() => {

				var mapping = new List<GuidIdLink>();

				var command = "SELECT ADGUID, KSID FROM role_mapping";
				using (var sqliteCmd = new SQLiteCommand(command, dbConnection))
				{
					using (var reader = sqliteCmd.ExecuteReader())
					{
						if (reader.HasRows)
						{
							while (reader.Read())
							{
								mapping.Add(new GuidIdLink(reader.GetString(0), reader.GetInt64(1)));
							}
						}
					}
				}

				return mapping;
			});

			return PerformDatabaseAction(getAction, dbConnection);
		}


		/// <summary>
		/// Syncs role_mapping to mapping the same way UpdateNodeMappings syncs node_mapping: set
		/// difference, deletes before inserts, per-row insert errors ignored, and a single
		/// transaction. A failed delete or commit is rolled back and rethrown.
		/// </summary>
		public static void UpdateRoleMappings(SQLiteConnection dbConnection, IEnumerable<GuidIdLink> mapping)
		{

			Func<bool> updateAction = new Func<bool>(() => {

				// retrieve the existing map
				var dbMap = GetRoleMapping(dbConnection).ToArray();

				// This are the values that we want
				var forImport = mapping.ToArray();

				var forDelete = new SortedSet<GuidIdLink>(Comparer<GuidIdLink>.Create((x, y) => x.CompareTo(y)));
				forDelete.UnionWith(dbMap);
				forDelete.ExceptWith(forImport);

				var forInsert = new SortedSet<GuidIdLink>(Comparer<GuidIdLink>.Create((x, y) => x.CompareTo(y)));
				forInsert.UnionWith(forImport);
				forInsert.ExceptWith(dbMap);

				if (forDelete.Count > 0 || forInsert.Count > 0)
				{
					var dbTx = dbConnection.BeginTransaction();
					try
					{

						if (forDelete.Count > 0)
						{
							var deleteCmd = "DELETE FROM role_mapping WHERE ADGUID = @guid AND KSID = @id";
							using (var cmd = new SQLiteCommand(deleteCmd, dbConnection))
							{
								foreach (var item in forDelete)
								{
									cmd.Parameters.AddWithValue("@guid", item.AdGuid);
									cmd.Parameters.AddWithValue("@id", item.EnterpriseId);
									cmd.ExecuteNonQuery();
								}
							}
						}

						if (forInsert.Count > 0)
						{
							var insertCmd = "INSERT INTO role_mapping (ADGUID, KSID) VALUES (@guid, @id)";
							using (var cmd = new SQLiteCommand(insertCmd, dbConnection))
							{
								foreach (var item in forInsert)
								{
									cmd.Parameters.AddWithValue("@guid", item.AdGuid);
									cmd.Parameters.AddWithValue("@id", item.EnterpriseId);
									// Just in case something is wrong
									try
									{
										cmd.ExecuteNonQuery();

									}
									catch (Exception) { }
								}
							}
						}

						dbTx.Commit();
					}
					catch (Exception Ex)
					{
						dbTx.Rollback();
						throw Ex;
					}
				}


				return true;
			});

			PerformDatabaseAction(updateAction, dbConnection);
		}

		/// <summary>
		/// Reads ADGUID and team UID string pairs from team_mapping; returns null when the
		/// connection is not open.
		/// </summary>
		public static List<GuidUidLink> GetTeamMapping(SQLiteConnection dbConnection)
		{
			Func<List<GuidUidLink>> getAction = new Func<List<GuidUidLink>>(() => {
				var mapping = new List<GuidUidLink>();
				var commandText = "SELECT ADGUID, TeamId FROM team_mapping";
				using (var sqliteCmd = new SQLiteCommand(commandText, dbConnection))
				{
					using (var reader = sqliteCmd.ExecuteReader())
					{
						if (reader.HasRows)
						{
							while (reader.Read())
							{
								mapping.Add(new GuidUidLink(reader.GetString(0), reader.GetString(1)));
							}
						}
					}
				}

				return mapping;
			});

			return PerformDatabaseAction(getAction, dbConnection);
		}


		/// <summary>
		/// This function will update the team mappings using the provided data
		/// </summary>
		/// <param name="dbConnection">The database connection to use</param>
		/// <param name="mapping">A collection of new team mapping data</param>
		/// <param name="failedTeams">Directory GUIDs of teams whose mappings are left untouched</param>
		public static bool UpdateTeamMappings(SQLiteConnection dbConnection, IEnumerable<GuidUidLink> mapping, IEnumerable<string> failedTeams)
		{

			// Unlike the node and role versions, an error during the transaction is rolled back
			// without being rethrown, and the action returns true either way. False comes back
			// only when the connection was not open.
			Func<bool> updateAction = new Func<bool>(() => {
				// GUIDs in failedTeams are removed from both the stored side and the wanted side,
				// so their rows are neither deleted nor inserted. With failedTeams {T}, a stored
				// (T,u1) survives even when mapping omits T or lists (T,u2).
				HashSet<string> skipGuids = new HashSet<string>();
				if (failedTeams != null)
				{
					skipGuids.UnionWith(failedTeams);
				}

				var dbMap = GetTeamMapping(dbConnection).Where(x => !skipGuids.Contains(x.AdGuid)).ToArray();

				// This are the values that we want
				var forImport = mapping.Where(x => !skipGuids.Contains(x.AdGuid)).ToList();

				var forDelete = new SortedSet<GuidUidLink>(Comparer<GuidUidLink>.Create((x, y) => x.CompareTo(y)));
				forDelete.UnionWith(dbMap);
				forDelete.ExceptWith(forImport);

				var forInsert = new SortedSet<GuidUidLink>(Comparer<GuidUidLink>.Create((x, y) => x.CompareTo(y)));
				forInsert.UnionWith(forImport);
				forInsert.ExceptWith(dbMap);

				if (forDelete.Count > 0 || forInsert.Count > 0)
				{
					var dbTx = dbConnection.BeginTransaction();
					try
					{

						if (forDelete.Count > 0)
						{
							var deleteCmd = "DELETE FROM team_mapping WHERE ADGUID = @guid AND TeamId = @uid";
							using (var cmd = new SQLiteCommand(deleteCmd, dbConnection))
							{
								foreach (var item in forDelete)
								{
									cmd.Parameters.AddWithValue("@guid", item.AdGuid);
									cmd.Parameters.AddWithValue("@uid", item.Uid);
									cmd.ExecuteNonQuery();
								}
							}
						}

						if (forInsert.Count > 0)
						{
							var insertCmd = "INSERT INTO team_mapping (ADGUID, TeamId) VALUES (@guid, @uid)";
							using (var cmd = new SQLiteCommand(insertCmd, dbConnection))
							{
								foreach (var item in forInsert)
								{
									cmd.Parameters.AddWithValue("@guid", item.AdGuid);
									cmd.Parameters.AddWithValue("@uid", item.Uid);
									// Just in case something is wrong
									try
									{
										cmd.ExecuteNonQuery();

									}
									catch (Exception) { }
								}
							}
						}

						dbTx.Commit();
					}
					catch
					{
						dbTx.Rollback();
					}
				}

				return true;
			});



			return PerformDatabaseAction(updateAction, dbConnection);
		}

		/// <summary>
		/// Finds one stored block whose base lies in this enterprise's 2^32-wide window, removes it
		/// from allocated_ids and returns it as (base, length) in range. Returns true only when a
		/// block was found with a positive length. range is null when no block was found or the
		/// connection is not open.
		/// </summary>
		public static bool TryGetAllocatedIds(
			int enterpriseId,
			SQLiteConnection dbConnection,
			out Tuple<long, int> range)
		{
			range = PerformDatabaseAction(new Func<Tuple<long, int>>(() =>
			{
				Tuple<long, int> result = null;

				long returnBase = 0;

				var rangeCommand =
				"SELECT BASE, LEN " +
				"FROM allocated_ids " +
				"WHERE BASE BETWEEN @min AND @max";

				using (var rangeSqliteCmd = new SQLiteCommand(rangeCommand, dbConnection))
				{
					// The enterprise id forms the high 32 bits. For enterpriseId 3 the window runs
					// from 3<<32 = 12884901888 to (4<<32)-1 = 17179869183, so blocks belonging to
					// other enterprise ids do not fall inside it.
					var rangeStart = (long)enterpriseId << 32;
					var rangeEnd = (long)(enterpriseId + 1) << 32;

					rangeSqliteCmd.Parameters.AddWithValue("@min", rangeStart);
					rangeSqliteCmd.Parameters.AddWithValue("@max", rangeEnd - 1);

					using (var rangeReader = rangeSqliteCmd.ExecuteReader())
					{
						if (rangeReader.HasRows)
						{
							// Only the first row read is taken. The query has no ORDER BY, so when
							// several blocks match, SQLite decides which one comes first.
							if (rangeReader.Read())
							{
								result = Tuple.Create(rangeReader.GetInt64(0), rangeReader.GetInt32(1));
								returnBase = rangeReader.GetInt64(0);
							}
						}

					}
				}

				// When a positive base was read, its row is deleted, so a later call does not
				// return the same block.
				if (returnBase > 0)
				{
					rangeCommand = "DELETE FROM allocated_ids WHERE BASE = @base";
					using (var rangeSqliteCmd = new SQLiteCommand(rangeCommand, dbConnection))
					{
						rangeSqliteCmd.Parameters.AddWithValue("@base", returnBase);
						rangeSqliteCmd.ExecuteNonQuery();
					}
				}

				return result;

			}), dbConnection);

			return range != null && range.Item2 > 0;


		}

		/// <summary>
		/// Records a block of id_count ids starting at id_base for TryGetAllocatedIds to pick up
		/// later. A zero count writes nothing, and on a closed connection the insert does not run
		/// and nothing is reported.
		/// </summary>
		public static void StoreAllocatedIds(SQLiteConnection dbConnection, long id_base, int id_count)
		{

			if (id_count == 0) return;


			PerformDatabaseAction(new Func<bool>(() =>
			{
				string commandText =
					"INSERT INTO allocated_ids (BASE, LEN) VALUES (@base, @length)";

				using (var sqliteCmd = new SQLiteCommand(commandText, dbConnection))
				{
					sqliteCmd.Parameters.AddWithValue("@base", id_base);
					sqliteCmd.Parameters.AddWithValue("@length", id_count);

					sqliteCmd.ExecuteNonQuery();
				}

				return true;

			}), dbConnection);
		}

		/// <summary>
		/// Adds the ad_attribs row naming the directory attribute used for e-mail, with both values
		/// inlined as quoted SQL literals. With userPrincipalName the fragments form an insert of
		/// ('EMail','userPrincipalName'). A zero return from Sqlite.Insert throws, which
		/// ValidateDBTables turns into validationfailure.
		/// </summary>
		private static void CreateMailPropertyRow(string emailAttrib, SQLiteConnection dbConnection)
		{
			//' Insert a row in table ad_attibs, set Attribute = EMail and Value = emailAttrib
			var myTableObject = new SqlTableObject();
			myTableObject.InsertSQL.Add("INSERT INTO ad_attribs");
			myTableObject.InsertSQL.Add("(Attribute, Value) VALUES(" + QuotedString("EMail") + "," + QuotedString(emailAttrib) + ")");

			Func<bool> insertAction = new Func<bool>(() => {
				var InsertStatus = Sqlite.Insert(myTableObject, dbConnection);

				if (InsertStatus == 0)
				{
					throw new Exception("Insert Mail Property SQL Error: " + myTableObject.InsertSQL.ToString());
				}

				return true;
			});

			PerformDatabaseAction(insertAction, dbConnection);

		}

		/// <summary>
		/// Replaces the resumption code and server key id in admin row 2. The code is encrypted
		/// with the transmission key key and stored in the NodeName column, and the id goes in
		/// BridgeID. If row 2 does not exist nothing is written and the result is still true; false
		/// comes only from an exception, with its text in errorText.
		/// </summary>
		public static bool UpdateResumptionCode(
			string resumptionCode,
			int serverKeyId,
			SQLiteConnection dbConnection,
			out string errorText)
		{
			Func<bool> updateAction = new Func<bool>(() => {
				var keys = new KeyValues();
				keys.LoadKeys();

				using (var ad = new SQLiteDataAdapter())
				{
					// The select includes RowID, the primary key, so SQLiteCommandBuilder can
					// generate an UPDATE that targets this row.
					ad.SelectCommand = new SQLiteCommand("SELECT RowID, NodeName, BridgeID FROM bridge_settings WHERE RowID=2", dbConnection);
					using (var cb = new SQLiteCommandBuilder(ad))
					{
						using (var dt = new System.Data.DataTable())
						{
							ad.Fill(dt);
							dt.PrimaryKey = new System.Data.DataColumn[] { dt.Columns["RowID"] };

							if (dt.Rows.Count == 1)
							{
								dt.Rows[0]["NodeName"] = KPLib.EncryptValue(resumptionCode, keys.TransmissionKeyKey);
								dt.Rows[0]["BridgeID"] = serverKeyId;

								// ad.Update sends only changed rows, here the single modified row,
								// through the generated UPDATE.
								ad.UpdateCommand = cb.GetUpdateCommand();
								ad.Update(dt);
							}
						}
					}
				}

				return true;
			});

			return ConnectAndPerformDatabaseAction(updateAction, dbConnection, out errorText);
		}

		/// <summary>
		/// Removes admin row 2; the result is true unless an exception is thrown.
		/// </summary>
		public static bool DeleteAdminLoginInfo(
			SQLiteConnection dbConnection,
			out string errorText)
		{
			Func<bool> deleteAction = new Func<bool>(() => {
				var myTableObject = new SqlTableObject();
				myTableObject.DeleteSQL.Clear();
				myTableObject.DeleteSQL.Add("DELETE FROM bridge_settings WHERE RowID=2");

				Sqlite.Delete(myTableObject, dbConnection);

				return true;
			});

			return ConnectAndPerformDatabaseAction(deleteAction, dbConnection, out errorText);
		}


		/// <summary>
		/// Column list shared by the admin and proxy rows; the trailing space lets
		/// GetBridgeSettingsSelect append the FROM clause directly.
		/// </summary>
		const string sqlAdminLoginInfoProjection = "SELECT RowID, TreeKey, TransmissionKey, BridgeID, NodeID, EnterpriseName, NodeName, AdminAccountName, KeeperHost, SyncDownFlag ";

		/// <summary>
		/// For rowId 2 this yields the projection followed by FROM bridge_settings WHERE RowID = 2.
		/// rowId is an int, so only digits and a sign are inserted into the text.
		/// </summary>
		private static string GetBridgeSettingsSelect(int rowId)
		{
			return sqlAdminLoginInfoProjection + $"FROM bridge_settings WHERE RowID = {rowId}";
		}

		/// <summary>
		/// Writes admin login data into row 2, inserting the row when it is absent and updating it
		/// otherwise. Columns are reused: TreeKey holds the device token, BridgeID the server key
		/// id and NodeID the enterprise id. TransmissionKey holds the encrypted device private key,
		/// and NodeName the encrypted resumption code.
		/// </summary>
		public static bool WriteAdminLoginInfo(KeeperAdminLoginInfo loginInfo, SQLiteConnection dbConnection, out string errorText)
		{
			Func<bool> writeAction = new Func<bool>(() => {
				var keys = new KeyValues();
				keys.LoadKeys();

				using (var ad = new SQLiteDataAdapter())
				{
					ad.SelectCommand = new SQLiteCommand(GetBridgeSettingsSelect(2), dbConnection);
					using (var cb = new SQLiteCommandBuilder(ad))
					{
						using (var dt = new System.Data.DataTable())
						{
							ad.Fill(dt);
							dt.PrimaryKey = new System.Data.DataColumn[] { dt.Columns["RowID"] };

							System.Data.DataRow newRow= null;
							// A new row gets SyncDownFlag 0 and an empty EnterpriseName, the NOT
							// NULL columns that login data does not fill, so the insert meets the
							// table's constraints.
							if (dt.Rows.Count == 0)
							{
								newRow = dt.NewRow();
								newRow["RowID"] = 2;
								newRow["SyncDownFlag"] = 0;
								newRow["EnterpriseName"] = "";
							}
							else
							{
								newRow = dt.Rows[0];
							}
							newRow["AdminAccountName"] = loginInfo.UserName;
							newRow["KeeperHost"] = loginInfo.KeeperServer;
							newRow["BridgeID"] = loginInfo.ServerKeyId;
							newRow["NodeID"] = loginInfo.McEnterpriseId;
							newRow["TreeKey"] = loginInfo.DeviceToken;

							// The private key is Base64Url-encoded before encryption, and
							// GetAdminLoginInfo reverses this by decrypting and then
							// Base64Url-decoding. A null key or null code is stored as an empty
							// string, which the reader skips.
							var dk = loginInfo.DevicePrivateKey == null ? "" 
								: KPLib.EncryptValue(CryptoUtils.Base64UrlEncode(loginInfo.DevicePrivateKey), keys.TransmissionKeyKey);
							newRow["TransmissionKey"] = dk;

							var ec = loginInfo.ResumptionCode== null ? "" : KPLib.EncryptValue(loginInfo.ResumptionCode, keys.TransmissionKeyKey);
							newRow["NodeName"] = ec;

							ad.InsertCommand = cb.GetInsertCommand();
							ad.UpdateCommand = cb.GetUpdateCommand();
							// The new row is attached only here, after its fields are set, so
							// ad.Update issues an INSERT for it. An existing row was changed in
							// place and gets the UPDATE instead.
							if (dt.Rows.Count == 0) {
								dt.Rows.Add(newRow);
							}
							ad.Update(dt);
						}
					}
				}

				return true;
			});

			return ConnectAndPerformDatabaseAction(writeAction, dbConnection, out errorText);
		}

		/// <summary>
		/// Returns the admin login data from row 2, or null when the row is missing. Null is also
		/// returned when an exception occurs; in that case errorText is not empty.
		/// </summary>
		public static KeeperAdminLoginInfo GetAdminLoginInfo(SQLiteConnection dbConnection, out string errorText)
		{
			Func<KeeperAdminLoginInfo> readAction = new Func<KeeperAdminLoginInfo>(() => {
				using (var ad = new SQLiteDataAdapter())
				{
					ad.SelectCommand = new SQLiteCommand(GetBridgeSettingsSelect(2), dbConnection);
					using (var dt = new System.Data.DataTable())
					{
						ad.Fill(dt);

						if (dt.Rows.Count <= 0) return null;

						var dr = dt.Rows[0];
						var loginInfo = new KeeperAdminLoginInfo();
						var keys = new KeyValues();
						keys.LoadKeys();

						loginInfo.UserName = (dr["AdminAccountName"] ?? "").ToString();
						loginInfo.KeeperServer = (dr["KeeperHost"] ?? "").ToString();

						loginInfo.ServerKeyId = Convert.ToInt32((dr["BridgeID"] ?? 1).ToString());
						loginInfo.McEnterpriseId = Convert.ToInt32((dr["NodeID"] ?? 0).ToString());

						loginInfo.DeviceToken = (dr["TreeKey"] ?? "").ToString();

						// An empty TransmissionKey or NodeName leaves DevicePrivateKey or
						// ResumptionCode unset, so no empty string is decrypted.
						var passwd = (dr["TransmissionKey"] ?? "").ToString();
						if (!string.IsNullOrEmpty(passwd))
						{
							passwd = KPLib.DecryptValue(passwd, keys.TransmissionKeyKey);
							loginInfo.DevicePrivateKey = CryptoUtils.Base64UrlDecode(passwd);
						}

						passwd = (dr["NodeName"] ?? "").ToString();
						if (!string.IsNullOrEmpty(passwd))
						{ 
							loginInfo.ResumptionCode = KPLib.DecryptValue(passwd, keys.TransmissionKeyKey);
						}

						return loginInfo;
					}
				}
			});

			return ConnectAndPerformDatabaseAction(readAction, dbConnection, out errorText);
		}

		/// <summary>
		/// Reads bridge row 1 into a BridgeSettings, and returns an empty BridgeSettings, not null,
		/// when the row is absent. TreeKey is stored as plain Base64. TransmissionKey is decrypted
		/// with the loaded key and then Base64-decoded, and stays unset when no transmission key
		/// key is loaded.
		/// </summary>
		public static BridgeSettings GetBridgeSettings(SQLiteConnection dbConnection, out string error_msg)
		{
			Func<BridgeSettings> readAction = new Func<BridgeSettings>(() => {

				var bSettings = new BridgeSettings();
				var keys = new KeyValues();
				keys.LoadKeys();

				var myTableObject = new SqlTableObject();
				myTableObject.ReadSQL.Add("SELECT RowID, TreeKey, TransmissionKey, BridgeID, NodeID, EnterpriseName, NodeName, AdminAccountName, KeeperHost");
				myTableObject.ReadSQL.Add("FROM bridge_settings");
				myTableObject.ReadSQL.Add("WHERE RowID=1");

				Sqlite.Read(myTableObject, dbConnection);
				if (myTableObject.TableData.Rows.Count > 0)
				{
					var row = myTableObject.TableData.Rows[0];

					bSettings.TreeKey = Convert.FromBase64String(row["TreeKey"].ToString());

					bSettings.Bridge = new BridgeSeat()
					{
						BridgeId = Convert.ToInt64(row["BridgeID"].ToString()),
						NodeId = Convert.ToInt64(row["NodeID"].ToString()),
						EnterpriseName = row["EnterpriseName"].ToString(),
						NodeName = row["NodeName"].ToString(),
						AdminAccountName = row["AdminAccountName"].ToString(),
						KeeperHost = row["KeeperHost"].ToString()
					};

					if (!string.IsNullOrEmpty(keys.TransmissionKeyKey))
					
						{
							bSettings.TransmissionKey = Convert.FromBase64String(KPLib.DecryptValue(row["TransmissionKey"].ToString(), keys.TransmissionKeyKey));
					}
				}

				return bSettings;
			});

			return ConnectAndPerformDatabaseAction(readAction, dbConnection, out error_msg);
		}

		/// <summary>
		/// Builds a detached one-row DataTable for row 1 and passes it, with its select, to
		/// Sqlite.InsertOrUpdateTable. SyncDownFlag is written as 0 on each call. A negative status
		/// throws, which ConnectAndPerformDatabaseAction turns into false with the message in
		/// error_msg.
		/// </summary>
		public static bool WriteBridgeSettings(BridgeSettings bridgeSettings, SQLiteConnection dbConnection, out string error_msg)
		{
			Func<bool> writeAction = new Func<bool>(() => {
				var keys = new KeyValues();
				keys.LoadKeys();

				var myTableObject = new SqlTableObject();
				myTableObject.ReadSQL.Add("SELECT RowID, TreeKey, TransmissionKey, BridgeID, NodeID, EnterpriseName, NodeName, SyncDownFlag, AdminAccountName, KeeperHost");
				myTableObject.ReadSQL.Add("FROM bridge_settings");
				myTableObject.ReadSQL.Add("WHERE RowID=1");

				// The local columns mirror the select list, with RowID as the DataTable primary
				// key.
				myTableObject.TableData.PrimaryKey = new System.Data.DataColumn[1] { myTableObject.TableData.Columns.Add("RowID") };
				myTableObject.TableData.Columns.Add("TreeKey");
				myTableObject.TableData.Columns.Add("TransmissionKey");
				myTableObject.TableData.Columns.Add("BridgeID");
				myTableObject.TableData.Columns.Add("NodeID");
				myTableObject.TableData.Columns.Add("EnterpriseName");
				myTableObject.TableData.Columns.Add("NodeName");
				myTableObject.TableData.Columns.Add("SyncDownFlag");
				myTableObject.TableData.Columns.Add("AdminAccountName");
				myTableObject.TableData.Columns.Add("KeeperHost");

				var dr = myTableObject.TableData.NewRow();

				dr["RowID"] = 1;

				dr["TreeKey"] = Convert.ToBase64String(bridgeSettings.TreeKey);
				dr["BridgeID"] = bridgeSettings.Bridge.BridgeId;
				dr["NodeID"] = bridgeSettings.Bridge.NodeId;
				dr["EnterpriseName"] = bridgeSettings.Bridge.EnterpriseName.ToString();
				dr["NodeName"] = bridgeSettings.Bridge.NodeName.ToString(); 
				dr["SyncDownFlag"] = 0;
				dr["AdminAccountName"] = bridgeSettings.Bridge.AdminAccountName.ToString();
				dr["KeeperHost"] = bridgeSettings.Bridge.KeeperHost.ToString();

				// Without a loaded transmission key key, the TransmissionKey cell stays empty in
				// this row. The key bytes are Base64-encoded before encryption, matching the
				// decode order in GetBridgeSettings.
				if (!string.IsNullOrEmpty(keys.TransmissionKeyKey))
				{
					dr["TransmissionKey"] = KPLib.EncryptValue(
							Convert.ToBase64String(bridgeSettings.TransmissionKey),
							keys.TransmissionKeyKey);
				}

				myTableObject.TableData.Rows.Add(dr);

				var insertStatus = Sqlite.InsertOrUpdateTable(myTableObject, dbConnection);

				if (insertStatus > -1)
				{
					return true;
				}
				else
					throw new Exception("Error, no rows affected: " + insertStatus.ToString());

			});

			return ConnectAndPerformDatabaseAction(writeAction, dbConnection, out error_msg);
		}

		/// <summary>
		/// Removes bridge row 1 only; rows 2 and 3, holding admin login and proxy credentials,
		/// remain.
		/// </summary>
		public static bool DeleteBridge(SQLiteConnection dbConnection, out string error_msg)
		{
			Func<bool> deleteAction = new Func<bool>(() => {
				var myTableObject = new SqlTableObject();
				myTableObject.DeleteSQL.Clear();
				myTableObject.DeleteSQL.Add("DELETE FROM bridge_settings WHERE RowID=1");

				Sqlite.Delete(myTableObject, dbConnection);

				return true;
			});

			return ConnectAndPerformDatabaseAction(deleteAction, dbConnection, out error_msg);
		}

		/// <summary>
		/// Stores proxy data in row 3. The endpoint goes in KeeperHost and the user name in
		/// AdminAccountName. The password, encrypted with the transmission key key, goes in
		/// TransmissionKey.
		/// </summary>
		public static bool WriteProxyCredentials(
			string proxyEndpoint,
			string proxyUsername, 
			string proxyPassword, 
			SQLiteConnection dbConnection, 
			out string errorText)
		{
			// Fails early only when there is neither an endpoint nor a full credential pair. An
			// endpoint alone passes, and so do a user name and password with no endpoint. A user
			// name without a password and with no endpoint is rejected.
			if(string.IsNullOrEmpty(proxyEndpoint) && (string.IsNullOrEmpty(proxyUsername) || string.IsNullOrEmpty(proxyPassword)))
			{
				errorText = "Empty username and/or password";
				return false;
			}
			Func<bool> writeAction = new Func<bool>(() => {
				var keys = new KeyValues();
				keys.LoadKeys();

				using (var ad = new SQLiteDataAdapter())
				{
					ad.SelectCommand = new SQLiteCommand(GetBridgeSettingsSelect(3), dbConnection);
					using (var cb = new SQLiteCommandBuilder(ad))
					{
						using (var dt = new System.Data.DataTable())
						{
							ad.Fill(dt);
							dt.PrimaryKey = new System.Data.DataColumn[] { dt.Columns["RowID"] };

							System.Data.DataRow newRow;
							// A new row 3 gets an empty or zero value in every column, which
							// covers the NOT NULL ones, before the supplied values are applied.
							if(dt.Rows.Count == 0)
							{
								newRow = dt.NewRow();
								newRow["RowID"] = 3;
								newRow["NodeID"] = 0;
								newRow["BridgeID"] = 0;
								newRow["SyncDownFlag"] = 0;
								newRow["EnterpriseName"] = "";
								newRow["KeeperHost"] = "";
								newRow["TreeKey"] = "";
								newRow["NodeName"] = "";
								newRow["AdminAccountName"] = "";
								newRow["TransmissionKey"] = "";
							}
							else
							{
								newRow = dt.Rows[0];

							}

							// An empty argument leaves the existing value in place, so an update
							// can change the endpoint alone or the credentials alone.
							if (!string.IsNullOrEmpty(proxyEndpoint))
							{
								newRow["KeeperHost"] = proxyEndpoint;
							}

							// The user name and password are written only as a pair; supplying one
							// without the other changes neither.
							if (!string.IsNullOrEmpty(proxyUsername) && !string.IsNullOrEmpty(proxyPassword))
							{
								newRow["AdminAccountName"] = proxyUsername;
								newRow["TransmissionKey"] = KPLib.EncryptValue(proxyPassword, keys.TransmissionKeyKey);
							} 
							
							ad.InsertCommand = cb.GetInsertCommand();
							ad.UpdateCommand = cb.GetUpdateCommand();

							if (dt.Rows.Count == 0)
							{
								dt.Rows.Add(newRow);
							}
							ad.Update(dt);
						}
					}
				}

				return true;
			});

			return ConnectAndPerformDatabaseAction(writeAction, dbConnection, out errorText);
		} 

		/// <summary>
		/// Reads row 3 into the three out values and decrypts the stored password. All three are
		/// empty strings when the row is missing or an exception occurs. False with an empty
		/// errorText means the row is missing; false with text means an error.
		/// </summary>
		public static bool GetProxyCredentials(
			SQLiteConnection dbConnection, 
			out string proxyEndpoint, 
			out string proxyUsername, 
			out string proxyPassword, 
			out string errorText)
		{
			var endpoint = "";
			var username = "";
			var password = "";

			var fResult = ConnectAndPerformDatabaseAction(new Func<bool>(() => {
					var keys = new KeyValues();
					keys.LoadKeys();

					using (var ad = new SQLiteDataAdapter())
					{
						ad.SelectCommand = new SQLiteCommand(GetBridgeSettingsSelect(3), dbConnection);
						using (var dt = new System.Data.DataTable())
						{
							ad.Fill(dt);
							if (dt.Rows.Count <= 0) return false;

							var row = dt.Rows[0];

							endpoint = (row["KeeperHost"] ?? "").ToString();

							username = (row["AdminAccountName"] ?? "").ToString();
							var passwd = (row["TransmissionKey"] ?? "").ToString();
							password = KPLib.DecryptValue(passwd, keys.TransmissionKeyKey);

							return true;
						}
					}
				}), dbConnection, out errorText);

			// The locals let the lambda pass values back, since a lambda cannot assign out
			// parameters. They are copied out after the call whatever its result.
			proxyEndpoint = endpoint;
			proxyUsername = username;
			proxyPassword = password;

			return fResult;
		}

		/// <summary>
		/// Removes proxy row 3.
		/// </summary>
		public static bool DeleteProxyCredentials(
			SQLiteConnection dbConnection,
			out string error_msg)
		{
			Func<bool> deleteAction = new Func<bool>(() => {
				var myTableObject = new SqlTableObject();
				myTableObject.DeleteSQL.Clear();
				myTableObject.DeleteSQL.Add("DELETE FROM bridge_settings WHERE RowID=3");

				Sqlite.Delete(myTableObject, dbConnection);

				return true;
			});

			return ConnectAndPerformDatabaseAction(deleteAction, dbConnection, out error_msg);
		}

		/// <summary>
		/// Assembles service settings from three tables: row 1 of service_settings, every row of
		/// domain_settings and every row of ad_attribs. A missing settings row leaves the
		/// EnterpriseSettings defaults in place, while domains and attributes are still filled.
		/// Null is returned only on an exception, with its text in error_msg.
		/// </summary>
		public static IServiceSettings GetSvcSettings(SQLiteConnection dbConnection, out string error_msg)
		{
			Func<IServiceSettings> readAction = new Func<IServiceSettings>(() => {
				var svcSettings = new EnterpriseSettings();
				var keys = new KeyValues();
				keys.LoadKeys();

				var myTableObject = new SqlTableObject();
				myTableObject.ReadSQL.Add("SELECT RowID, Debug, PollingInterval, LDAPHost, LDAPPort, LDAPUser, LDAPPass, LDAPSSL, AdminGroup, ExportForest, UseGC, AutomatedTeamApproval, LocalIPAddress, CertificateIssueLevel");
				myTableObject.ReadSQL.Add("FROM service_settings");
				myTableObject.ReadSQL.Add("WHERE RowID=1");

				Sqlite.Read(myTableObject, dbConnection);
				if (myTableObject.TableData.Rows.Count > 0)
				{
					var dr = myTableObject.TableData.Rows[0];

					if (dr != null)
					{
						// Flags are stored as the text 1 or 0; any other stored value reads as
						// false.
						svcSettings.Debug = dr["Debug"].ToString() == "1";
						svcSettings.PollingInterval = Convert.ToInt32(dr["PollingInterval"].ToString());
						svcSettings.LDAPHost = dr["LDAPHost"].ToString();
						svcSettings.LDAPPort = dr["LDAPPort"].ToString();
						svcSettings.LDAPUser = dr["LDAPUser"].ToString();
						// The LDAP password is decrypted with AdPasswordKey, a different key from
						// the one used for bridge and proxy secrets.
						svcSettings.LDAPPass = KPLib.DecryptValue(dr["LDAPPass"].ToString(), keys.AdPasswordKey);
						svcSettings.LDAPSSL = dr["LDAPSSL"].ToString() == "1";
						svcSettings.AdminGroup = dr["AdminGroup"].ToString();
						svcSettings.ExportForest = dr["ExportForest"].ToString() == "1";
						svcSettings.UseGC = dr["UseGC"].ToString() == "1";
						svcSettings.AutomatedTeamApproval = dr["AutomatedTeamApproval"].ToString() == "1";
						svcSettings.LocalIPAddress = dr["LocalIPAddress"].ToString();
						svcSettings.CertificateIssueLevel = Convert.ToInt32((dr["CertificateIssueLevel"] ?? "0").ToString());
					}
				}

				var mTableObject = new SqlTableObject();
				mTableObject.ReadSQL.Add("SELECT DomainGUID, DomainName, DNPath, IsForest, TopLevelNode, NodeFilter, UserFilter, RoleFilter, TeamFilter");
				mTableObject.ReadSQL.Add("FROM domain_settings");

				Sqlite.Read(mTableObject, dbConnection);

				var myList = new List<DomainSettings>();
				foreach (System.Data.DataRow row in mTableObject.TableData.Rows)
				{
					myList.Add(new DomainSettings()
					{
						DomainGuid = row["DomainGUID"].ToString(),
						DomainName = row["DomainName"].ToString(),
						DNPath = row["DNPath"].ToString(),
						IsForestRoot = row["IsForest"].ToString() == "1",
						TopLevelNode = row["TopLevelNode"].ToString(),
						NodeFilter = row["NodeFilter"].ToString(),
						RoleFilter = row["RoleFilter"].ToString(),
						UserFilter = row["UserFilter"].ToString(),
						TeamFilter = row["TeamFilter"].ToString()
					});
				}

				svcSettings.Domains = myList.ToArray();

				var aaTableObject = new SqlTableObject();
				aaTableObject.ReadSQL.Add("SELECT Attribute, Value");
				aaTableObject.ReadSQL.Add("FROM ad_attribs");
				Sqlite.Read(aaTableObject, dbConnection);

				List<LdapAttribute> aaList = new List<LdapAttribute>();
				foreach (System.Data.DataRow row in aaTableObject.TableData.Rows)
				{
					aaList.Add(new LdapAttribute { 
							Attribute = row["Attribute"].ToString(),
							Value = row["Value"].ToString()
					});
				}
				svcSettings.LdapAttributes = aaList.ToArray();

				// Default ports are blanked on read: 636 with SSL, or 389 without SSL, becomes an
				// empty string. Other pairings are kept; LDAPSSL true with port 389, for example,
				// returns 389 unchanged.
				if ((svcSettings.LDAPSSL && svcSettings.LDAPPort == "636") || (!svcSettings.LDAPSSL && svcSettings.LDAPPort == "389"))
				{
					svcSettings.LDAPPort = "";  // We dont store ports we use defaults 
				}

				return svcSettings;
			});

			return ConnectAndPerformDatabaseAction(readAction, dbConnection, out error_msg);
		}

		/// <summary>
		/// Writes service settings row 1, the domain list and the attribute list, with the three
		/// table writes inside one transaction. Any failure is thrown as an exception carrying the
		/// underlying message.
		/// </summary>
		public static void WriteServiceSettings(IServiceSettings svcSettings, SQLiteConnection dbConnection)
		{
			string error_msg;
			var fResult = ConnectAndPerformDatabaseAction(new Func<bool>(() => {
					var keys = new KeyValues();
					keys.LoadKeys();

					var svcSettingsTbl = new SqlTableObject();
					svcSettingsTbl.ReadSQL.Add("SELECT RowID, Debug, PollingInterval, LDAPHost, LDAPPort, LDAPUser, LDAPPass, LDAPSSL, AdminGroup, ExportForest, UseGC, AutomatedTeamApproval, LocalIPAddress, CertificateIssueLevel");
					svcSettingsTbl.ReadSQL.Add("FROM service_settings");
					svcSettingsTbl.ReadSQL.Add("WHERE RowID=1");

					svcSettingsTbl.TableData.PrimaryKey = new System.Data.DataColumn[] { svcSettingsTbl.TableData.Columns.Add("RowID") };
					svcSettingsTbl.TableData.Columns.Add("Debug");
					svcSettingsTbl.TableData.Columns.Add("PollingInterval");
					svcSettingsTbl.TableData.Columns.Add("LDAPhost");
					svcSettingsTbl.TableData.Columns.Add("LDAPPort");
					svcSettingsTbl.TableData.Columns.Add("LDAPUser");
					svcSettingsTbl.TableData.Columns.Add("LDAPPass");
					svcSettingsTbl.TableData.Columns.Add("LDAPSSL");
					svcSettingsTbl.TableData.Columns.Add("AdminGroup");
					svcSettingsTbl.TableData.Columns.Add("ExportForest");
					svcSettingsTbl.TableData.Columns.Add("UseGC");
					svcSettingsTbl.TableData.Columns.Add("AutomatedTeamApproval");
					svcSettingsTbl.TableData.Columns.Add("LocalIPAddress");
					svcSettingsTbl.TableData.Columns.Add("CertificateIssueLevel");
					var dr = svcSettingsTbl.TableData.NewRow();

					dr["RowID"] = 1;

					dr["Debug"] = svcSettings.Debug ? "1" : "0";
					dr["PollingInterval"] = svcSettings.PollingInterval;
					dr["LDAPHost"] = svcSettings.LDAPHost;
					dr["LDAPPort"] = svcSettings.LDAPPort;
					dr["LDAPUser"] = svcSettings.LDAPUser;
					dr["LDAPSSL"] = svcSettings.LDAPSSL ? "1" : "0";
					dr["AdminGroup"] = svcSettings.AdminGroup;
					dr["ExportForest"] = svcSettings.ExportForest ? "1" : "0";
					dr["UseGC"] = svcSettings.UseGC ? "1" : "0";
					// AutomatedTeamApproval is written as 1 on every call, whatever svcSettings
					// holds, so GetSvcSettings reads it back as true.
					dr["AutomatedTeamApproval"] = "1";
					dr["LocalIPAddress"] = svcSettings.LocalIPAddress;
					dr["CertificateIssueLevel"] = svcSettings.CertificateIssueLevel;

					// Without an AD password key the LDAPPass cell stays empty. Otherwise the
					// trimmed password is encrypted, matching the decrypt in GetSvcSettings.
					if (!string.IsNullOrEmpty(keys.AdPasswordKey))
					{
						dr["LDAPPass"] = KPLib.EncryptValue(svcSettings.LDAPPass.ToString().Trim(), keys.AdPasswordKey);
					}

					svcSettingsTbl.TableData.Rows.Add(dr);

					// One transaction covers the settings row, the domain rows and the attribute
					// rows. A failure in any part rolls back all three, and the exception is
					// rethrown.
					using (var dbTx = dbConnection.BeginTransaction())
					{
						try
						{
							var renderedTableRowCount = Sqlite.InsertOrUpdateTable(
								svcSettingsTbl, dbConnection);

							//Save the domains in the domains table
							var domainTable = new SqlTableObject();
							domainTable.ReadSQL.Add("SELECT DomainGUID, DomainName, DNPath, IsForest, TopLevelNode, NodeFilter, UserFilter, RoleFilter, TeamFilter");
							domainTable.ReadSQL.Add("From domain_settings");

							var primaryKey = new System.Data.DataColumn[] { domainTable.TableData.Columns.Add("DomainGUID") };

							domainTable.TableData.Columns.Add("DomainName");
							domainTable.TableData.Columns.Add("DNPath");
							domainTable.TableData.Columns.Add("IsForest");
							domainTable.TableData.Columns.Add("TopLevelNode");
							domainTable.TableData.Columns.Add("NodeFilter");
							domainTable.TableData.Columns.Add("UserFilter");
							domainTable.TableData.Columns.Add("RoleFilter");
							domainTable.TableData.Columns.Add("TeamFilter");
							domainTable.TableData.PrimaryKey = primaryKey;

							// Each non-null domain becomes a row keyed by DomainGUID, and all of
							// them go to InsertOrUpdateTable in one batch.
							foreach (var item in svcSettings.DomainList)
							{
								if (item != null)
								{
									var dataRow = domainTable.TableData.NewRow();
									dataRow["DomainGUID"] = item.DomainGuid;
									dataRow["DomainName"] = item.DomainName;
									dataRow["DNPath"] = item.DNPath;
									dataRow["IsForest"] = item.IsForestRoot ? 1 : 0;
									dataRow["TopLevelNode"] = item.TopLevelNode;
									dataRow["NodeFilter"] = item.NodeFilter;
									dataRow["UserFilter"] = item.UserFilter;
									dataRow["RoleFilter"] = item.RoleFilter;
									dataRow["TeamFilter"] = item.TeamFilter;
									domainTable.TableData.Rows.Add(dataRow);
								}
							}

							Sqlite.InsertOrUpdateTable(domainTable, dbConnection);

							// Delete any domain that the user is no longer using
							domainTable.TableData.Clear();
							// After the write, domain_settings is read back, and each row whose
							// GUID is absent from DomainList is deleted with its own statement.
							// For example, stored GUIDs {d1,d2} with a DomainList of {d1} keep d1
							// and delete d2.
							if (Sqlite.Read(domainTable, dbConnection))
							{
								foreach (System.Data.DataRow R in domainTable.TableData.Rows)
								{
									if (svcSettings.DomainList != null)
									{
										string domainGuid = R["DomainGuid"].ToString();

										var matchingDomains = svcSettings.DomainList.Where(
											d => d.DomainGuid == domainGuid).ToList();

										if (matchingDomains.Any()) continue;

										domainTable.DeleteSQL.Clear();

										// The GUID is inlined through QuotedString, which doubles
										// single quotes, rather than being bound as a parameter.
										domainTable.DeleteSQL.Add(
											"DELETE FROM domain_settings WHERE DomainGUID=" +
											QuotedString(domainGuid));

										Sqlite.Delete(domainTable, dbConnection);
									}
								}
							}

							//Save the attributes in the ad_attribs table
							var adTable = new SqlTableObject();
							adTable.ReadSQL.Add("SELECT Attribute, Value");
							adTable.ReadSQL.Add("From ad_attribs");

							primaryKey = new System.Data.DataColumn[] { adTable.TableData.Columns.Add("Attribute") };

							adTable.TableData.Columns.Add("Value");
							adTable.TableData.PrimaryKey = primaryKey;

							//Convert the attributes lists into DataTable for SQL Write
							var allAttributelist = svcSettings.UserAttributeList;
							// No delete is issued for ad_attribs rows missing from
							// UserAttributeList, unlike the domain rows handled above.
							if (allAttributelist != null)
							{
								foreach (var item in allAttributelist)
								{
									if (item == null) continue;

									var dataRow = adTable.TableData.NewRow();
									dataRow["Attribute"] = item.Attribute;
									dataRow["Value"] = item.Value;
									adTable.TableData.Rows.Add(dataRow);
								}
							}

							Sqlite.InsertOrUpdateTable(adTable, dbConnection);
							dbTx.Commit();
						}
						catch (Exception)
						{
							dbTx.Rollback();
							throw;
						}
					}

					return true;
				}), dbConnection, out error_msg);
			// ConnectAndPerformDatabaseAction turns exceptions into false, so the failure is
			// raised again here as an exception carrying its message.
			if (!fResult) throw new Exception("Write service settings failed: " + error_msg);
		}

		/// <summary>
		/// Wraps S in single quotes for inlining into SQL and doubles any inner quote, so it's
		/// becomes 'it''s'.
		/// </summary>
		private static string QuotedString(string S)
		{
			var temp = S.Replace("'", "''");
			return "'" + temp + "'";
		}
	}
}
