/*
 * Merges every *.db file in the current directory into the first one found, copying rows of five
 * tables in a fixed order and giving each copied row a new Id. One open target connection receives
 * one INSERT ... SELECT per source row, with the source file attached as db2. Old-to-new Id maps
 * filled while copying parent tables rewrite the *_Id columns of later tables, so a table must be
 * listed before any table referring to it. Each source file is then moved into Merged, and the
 * target is renamed with a timestamp prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.SQLite;

namespace SQLite_MergeTool
{
    public class MergeTool
    {
        // Merge routine
        public static void MergeDatabases()
        {
            // Processed in this order, so MPatients, MOrders and MOrderResults are copied, and
            // their maps filled, before rows that point to them.
            string[] Tablenames = { "MPatients", "MOrders", "MOrderAttachments", "MOrderResults", "MRequests" };
            var files = Directory.GetFiles(Directory.GetCurrentDirectory(), "*.db");

            // With zero or one database there is nothing to merge, and only a message is shown.
            if (files.Length > 1)
            {
                // DBFile 0 Basis
                string merge_dbFilePath = files[0];

                // Create Directory for merged Files
                Directory.CreateDirectory("Merged");

                // Backup First Database = Base
                File.Copy(merge_dbFilePath, Path.Combine(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + "Merged" + Path.DirectorySeparatorChar, Path.GetFileName(merge_dbFilePath)));
                Console.WriteLine("Datei '" + Path.GetFileName(merge_dbFilePath) + "' wird als Ausgangsdatenbank genutzt!");

                // Connect first Database = merge Database
                SQLiteConnection toConn = new SQLiteConnection("Data Source=" + merge_dbFilePath + "; Version=3;");
                toConn.Open();

                // No Processing of first DB
                files = files.Where(x => x != merge_dbFilePath).ToArray();

                // Iterate over Input DBs
                foreach (var dbFilePath in files)
                {
                    Console.WriteLine("Datei '" + Path.GetFileName(dbFilePath) + "' wird verarbeitet ...");

                    // Create Translate Dictionary for new IDs
                    Dictionary<long, long> DictOldNewIdMPatients = new Dictionary<long, long>();
                    // The maps are created anew for each source file, because an old Id only
                    // identifies a row within its own database. MOrderAttachments and MRequests
                    // get no map, since no case in the switch below looks them up.
                    Dictionary<long, long> DictOldNewIdMOrders = new Dictionary<long, long>();
                    Dictionary<long, long> DictOldNewIdMOrderResults = new Dictionary<long, long>();

                    // Connect Source DBs
                    SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbFilePath + ";Version=3;");
                    conn.Open();

                    foreach (string tablename in Tablenames)
                    {
                        SQLiteCommand fromCommand = new SQLiteCommand("select * from " + tablename + " order by Id", conn);
                        SQLiteDataReader reader = fromCommand.ExecuteReader();

                        while (reader.Read())
                        {
                            long oldId = reader.GetInt64(reader.GetOrdinal("Id"));

                            List<string> ColumnNames = new List<string>();
                            List<string> InsertValues = new List<string>();

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string Columnname = reader.GetName(i);
                                // Id is left out of the column list so the target assigns a fresh
                                // one, avoiding clashes with Ids already present.
                                if (Columnname != "Id")
                                {
                                    ColumnNames.Add(Columnname);

                                    // check if New ID is needed
                                    if (!Columnname.EndsWith("_Id"))
                                    {
                                        // A plain column name makes the SELECT below copy the
                                        // source value unchanged.
                                        InsertValues.Add(Columnname);
                                    } //new ID is not needed - like Id
                                    else
                                    {
                                        // A NULL foreign key stays NULL; otherwise the old Id is
                                        // swapped for the target Id recorded when its parent row
                                        // was copied.
                                        if (!reader.IsDBNull(reader.GetOrdinal(Columnname)))
                                        {
                                            long NewId_foreigntable = 0;
                                            long OldId_foreigntable = reader.GetInt64(reader.GetOrdinal(Columnname));

                                            // Example: an MOrders row whose MPatient_Id is 7,
                                            // where patient 7 was inserted earlier as rowid 42,
                                            // gets the literal 42. An old Id missing from the map
                                            // makes the indexer throw KeyNotFoundException.
                                            switch (Columnname)
                                            {
                                                case "MPatient_Id":
                                                case "Patient_Id":
                                                    NewId_foreigntable = DictOldNewIdMPatients[OldId_foreigntable];
                                                    break;
                                                case "MOrder_Id":
                                                    NewId_foreigntable = DictOldNewIdMOrders[OldId_foreigntable];
                                                    break;
                                                case "MOrderResult_Id":
                                                    NewId_foreigntable = DictOldNewIdMOrderResults[OldId_foreigntable];
                                                    break;
                                            }


                                            // Any other column ending in _Id matches no case and
                                            // leaves the value at 0, so it stops the merge here,
                                            // as does a mapped Id of 0.
                                            if (NewId_foreigntable == 0)
                                                throw new Exception("No new Value for foreignkey found!");

                                            InsertValues.Add(NewId_foreigntable.ToString());
                                        }
                                        else
                                            InsertValues.Add("NULL");
                                    }
                                }
                            }

                            // timewise bad performing
                            SQLiteCommand toCommand = new SQLiteCommand(@"
                                ATTACH DATABASE @dbFilePath AS db2;
                                INSERT INTO " + tablename + " (" + String.Join(", ", ColumnNames.ToArray()) + ") SELECT " + String.Join(", ", InsertValues.ToArray()) + " FROM db2." + tablename + " where Id = " + oldId + @";
                                DETACH DATABASE 'db2';
                            ", toConn);
                            // Each row gets its own command that attaches the source file, inserts
                            // one row and detaches it again. For MOrders with columns Id,
                            // MPatient_Id and Name, row 5 becomes INSERT INTO MOrders
                            // (MPatient_Id, Name) SELECT 42, Name FROM db2.MOrders where Id = 5.
                            // Only the file path is passed as a parameter; names and values go
                            // into the text.
                            toCommand.Parameters.AddWithValue("@dbFilePath", dbFilePath);

                            toCommand.ExecuteNonQuery();

                            // The rowid of the row just inserted through the target connection,
                            // recorded as the new Id for the old one.
                            long lastInsertId = toConn.LastInsertRowId;


                            // Add throws if an old Id repeats within one table.
                            if (tablename == "MPatients")
                                DictOldNewIdMPatients.Add(oldId, lastInsertId);
                            if (tablename == "MOrders")
                                DictOldNewIdMOrders.Add(oldId, lastInsertId);
                            if (tablename == "MOrderResults")
                                DictOldNewIdMOrderResults.Add(oldId, lastInsertId);

                            toCommand.Dispose();
                        }
                        reader.Close();
                        fromCommand.Dispose();
                    }

                    // disconnect current database
                    conn.Close();
                    conn.Dispose();

                    // Move Database after every iteration (for debug)
                    string databasename = Path.GetFileName(dbFilePath);
                    // The source connection is closed first so the file can be moved; a file of
                    // the same name already in Merged makes File.Move throw.
                    File.Move(dbFilePath, Path.Combine(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + "Merged" + Path.DirectorySeparatorChar, databasename));
                }

                // Disconnect (base = merge database
                toConn.Close();
                toConn.Dispose();

                // Rename Base Database (initial DB) to indicate Merging
                string finishedDBFile = Path.GetFileName(merge_dbFilePath);
                // The target connection was disposed just before, so the merged base can be
                // renamed, prefixed with the current time as yyyyMMdd_HHmmss and two underscores.
                File.Move(merge_dbFilePath, Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "__" + finishedDBFile);

                // Console Output
                Console.WriteLine("SQLite - Datenbanken erfolgreich gemerged! (" + finishedDBFile + ") Bitte Enter drücken...");
                Console.ReadLine();
            }
            else
            {
                Console.WriteLine("Merge nicht erforderlich. Es befinden sich nicht mehr als eine Datenbank im Ordner. Bitte Enter drücken...");
                Console.ReadLine();
            }
        }
    }
}
