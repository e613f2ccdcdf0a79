/*
 * Opens a detached primary data file or a native backup, then prints the database name, the server
 * version, the table's script, a header of column names, every row with its values joined by " |
 * ", and the row count. After the file probe picks a reader, Main uses only IDatabaseReader, so
 * both sources take the same path. Exit code 2 means a wrong argument count, 1 means any exception
 * (its message goes to standard error), and 0 means success.
 */
using System;
using System.Data;
using Quest.DatabaseReader.SqlServer.PL;
using Quest.DatabaseReader.SqlServer.PL.Memory;

// Prints a table of a detached data file (.mdf) or a native backup (.bak): its script and its rows.
// Usage: dotnet run --project examples/ReadTable -- <file.mdf|file.bak> <table>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Usage: ReadTable <file.mdf|file.bak> <table>");
            return 2;
        }

        try
        {
            IDatabaseReader reader;
            // Unknown and every other file type that is not PrimaryData go to the backup reader.
            if (DetachDataReader.TestFileType(args[0]) == DbFileType.PrimaryData)
            {
                DetachDataReader detach = new DetachDataReader();
                detach.Open(args[0]);
                reader = detach;
            }
            else
            {
                BackupDataReader backup = new BackupDataReader(new MemoryPages());
                backup.Open(args[0]);
                reader = backup;
            }

            Console.WriteLine("Database: {0}", reader.DatabaseName);
            Console.WriteLine("Server version: {0}", reader.ServerVersion);

            int id = reader.FindObjectID(args[1]);
            Console.WriteLine(ScriptGenerator.CreateInstance(reader.ServerVersion, reader).GetTableScript(id));

            DataTable table = reader.ReadTable(id);
            string[] names = new string[table.Columns.Count];
            for (int i = 0; i < names.Length; i++)
                names[i] = table.Columns[i].ColumnName;
            Console.WriteLine(string.Join(" | ", names));
            foreach (DataRow row in table.Rows)
                Console.WriteLine(string.Join(" | ", row.ItemArray));
            Console.WriteLine("({0} rows)", table.Rows.Count);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
