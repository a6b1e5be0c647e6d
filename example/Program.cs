/*
 * Walks through cSQLiteDatabase on two files in the folder named by the single argument. It builds
 * a fruit table in a fresh database, then prints its rows and table names. It then copies the
 * file, encrypts the copy, reads it back with the key and decrypts it again. Check prints each
 * call's outcome, with the library's error message on failure, and Main carries on after a failed
 * step.
 */
using System;
using System.Data;
using System.IO;
using SQLiteUtils;

namespace SQLiteUtils.Example
{
	/// <summary>
	/// Short example of a caller of cSQLiteDatabase, on database files in the folder given as argument.
	/// </summary>
	public static class Program
	{
		private const int MODE = cSQLiteDatabase.SQLITE_OPEN_READWRITE | cSQLiteDatabase.SQLITE_OPEN_CREATE;
		private const string KEY = "example key";

		public static int Main( string[] args )
		{
			// Anything but exactly one argument prints the usage line and exits with 2.
			if ( args.Length != 1 )
			{
				Console.Error.WriteLine( "usage: Example <folder>" );
				return 2;
			}
			Directory.CreateDirectory( args[0] );
			string sDatabase = Path.Combine( args[0] , "example.db" );
			string sCopy = Path.Combine( args[0] , "example-copy.db" );

			// Removing the files of an earlier run lets CREATE TABLE succeed instead of finding
			// fruit already there; File.Delete does nothing when a file is absent.
			File.Delete( sDatabase );
			File.Delete( sCopy );

			cSQLiteDatabase db = new cSQLiteDatabase();
			Check( db , db.OpenDatabase( sDatabase , MODE ) , "OpenDatabase" );
			Check( db , db.ExecuteNonQuery( "CREATE TABLE fruit ( name TEXT , price REAL )" ) , "CREATE TABLE" );
			db.BeginTransaction();
			Check( db , db.ExecuteNonQuery( "INSERT INTO fruit VALUES ( 'apple' , 1.5 ) , ( 'pear' , 2.25 ) , ( 'crème' , 3 )" ) , "INSERT" );
			db.CommitTransaction();
			PrintRows( db );
			Console.WriteLine( "tables: " + string.Join( ", " , db.GetTables().ToArray() ) );
			db.CloseDatabase();

			Check( db , db.MakeBackup( sDatabase , sCopy ) , "MakeBackup" );
			Check( db , db.EncryptDatabase( sCopy , MODE , KEY ) , "EncryptDatabase" );
			Check( db , db.OpenDatabase( sCopy , MODE , KEY ) , "OpenDatabase with key" );
			PrintRows( db );
			db.CloseDatabase();
			Check( db , db.DecryptDatabase( sCopy , MODE , KEY ) , "DecryptDatabase" );
			return 0;
		}

		private static void PrintRows( cSQLiteDatabase db )
		{
			DataTable dt = new DataTable();
			if ( Check( db , db.ExecuteQuery( "SELECT name , price FROM fruit" , ref dt ) , "ExecuteQuery" ) )
			{
				foreach ( DataRow dr in dt.Rows )
				{
					Console.WriteLine( dr["name"] + " " + dr["price"] );
				}
			}
		}

		private static bool Check( cSQLiteDatabase db , bool bResult , string sCall )
		{
			Console.WriteLine( sCall + ( bResult ? ": ok" : ": failed: " + db.GetErrorMsg() ) );
			return bResult;
		}
	}
}
