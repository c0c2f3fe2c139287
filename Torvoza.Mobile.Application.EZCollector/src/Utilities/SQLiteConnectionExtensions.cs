/*
 * Inserts every object in a sequence with SQLite INSERT OR REPLACE, each into the table mapped
 * from its runtime type, and returns the summed row counts.
 */
using System.Collections.Generic;
using SQLite;
using Torvoza.Mobile.Application.EZCollector.DataModels;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    public static class SQLiteConnectionExtensions
    {
        public static int InsertOrReplaceAll(this SQLiteConnection connection, System.Collections.IEnumerable objects, bool runInTransaction = true)
        {
            int results = 0;

            // A null sequence returns 0 without touching the database.
            if (objects == null)
            {
                return results;
            }

            if (runInTransaction)
            {
                // All inserts share one transaction, so an exception inside the loop rolls back
                // the whole batch before it propagates.
                connection.RunInTransaction(delegate ()
                {
                    foreach (object r in objects)
                    {
                        results += connection.Insert(r, "OR REPLACE", Orm.GetType(r));
                    }
                });
            }
            else
            {
                foreach (object r in objects)
                {
                    results += connection.Insert(r, "OR REPLACE", Orm.GetType(r));
                }
            }

            return results;
        }
    }
}
