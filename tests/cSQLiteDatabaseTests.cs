/*
 * Exercises cSQLiteDatabase through its public calls. xUnit builds a new instance per test, so
 * each test gets its own temp folder from the field initializer, and Dispose removes that folder
 * with everything in it. MakeDatabase writes the closed three-row table t that most tests start
 * from, CountRows reads it back, and Header reads the raw start of a file to tell a plain database
 * from an encrypted one.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using SQLiteUtils;
using Xunit;

namespace SQLiteUtils.Tests
{
	/// <summary>
	/// Tests of cSQLiteDatabase, each on files in its own temp folder.
	/// </summary>
	public class cSQLiteDatabaseTests : IDisposable
	{
		private const int MODE = cSQLiteDatabase.SQLITE_OPEN_READWRITE | cSQLiteDatabase.SQLITE_OPEN_CREATE;
		private readonly string sFolder = Directory.CreateTempSubdirectory( "sqliteutils" ).FullName;

		public void Dispose()
		{
			Directory.Delete( sFolder , true );
		}

		private string FilePath( string sName )
		{
			return Path.Combine( sFolder , sName );
		}

		/// <summary>
		/// Creates a database holding table t with three rows, closed again.
		/// </summary>
		private string MakeDatabase( string sName )
		{
			cSQLiteDatabase db = new cSQLiteDatabase();
			Assert.True( db.OpenDatabase( FilePath( sName ) , MODE ) );
			// Two statements share one string, so the test relies on ExecuteNonQuery running both;
			// the error message is shown if it fails.
			Assert.True( db.ExecuteNonQuery( "CREATE TABLE t ( id INTEGER , name TEXT ); INSERT INTO t VALUES ( 1 , 'a' ) , ( 2 , 'b' ) , ( 3 , 'c' )" ) , db.GetErrorMsg() );
			db.CloseDatabase();
			return FilePath( sName );
		}

		/// <summary>
		/// Number of rows in table t, or -1 where the query fails.
		/// </summary>
		private static int CountRows( cSQLiteDatabase db )
		{
			DataTable dt = new DataTable();
			// count(*) comes back boxed as long, so it must be unboxed as long before narrowing to
			// int. A failed query, such as on an encrypted file opened without its key, gives -1.
			return db.ExecuteQuery( "SELECT count(*) FROM t" , ref dt ) ? (int) (long) dt.Rows[0][0] : -1;
		}

		private static string Header( string sPath )
		{
			// A plain SQLite file starts with the ASCII text SQLite format 3 followed by a NUL;
			// the 15 bytes read here are that text without the NUL.
			byte[] aHeader = new byte[15];
			using ( FileStream fs = File.OpenRead( sPath ) )
			{
				fs.ReadExactly( aHeader );
			}
			return Encoding.ASCII.GetString( aHeader );
		}

		[Fact]
		public void OpenAndCloseDatabase()
		{
			cSQLiteDatabase db = new cSQLiteDatabase();
			Assert.True( db.OpenDatabase( FilePath( "é.db" ) , MODE ) );
			Assert.True( db.bConnected );
			db.CloseDatabase();
			Assert.False( db.bConnected );
			Assert.True( File.Exists( FilePath( "é.db" ) ) );

			// The folder missing does not exist, so opening fails even with SQLITE_OPEN_CREATE,
			// and bConnected stays false.
			Assert.False( db.OpenDatabase( FilePath( "missing/a.db" ) , MODE ) );
			Assert.False( db.bConnected );
			Assert.StartsWith( "Error with opening database" , db.GetErrorMsg() );
		}

		[Fact]
		public void ExecuteNonQueryCreatesAndFillsTable()
		{
			cSQLiteDatabase db = new cSQLiteDatabase();
			db.OpenDatabase( MakeDatabase( "a.db" ) , MODE );
			Assert.Equal( 3 , CountRows( db ) );

			Assert.False( db.ExecuteNonQuery( "INSERT INTO missing VALUES ( 1 )" ) );
			Assert.Contains( "INSERT INTO missing VALUES ( 1 )" , db.GetErrorMsg() );
			Assert.Contains( "no such table: missing" , db.GetErrorMsg() );
			db.CloseDatabase();
		}

		[Fact]
		public void ExecuteQueryFillsDataTable()
		{
			cSQLiteDatabase db = new cSQLiteDatabase();
			db.OpenDatabase( FilePath( "a.db" ) , MODE );
			// The rows hold a value past the int range, NULLs, non-ASCII text and a BLOB with an
			// inner zero byte, which must be copied whole rather than cut at the zero.
			db.ExecuteNonQuery( "CREATE TABLE v ( i INTEGER PRIMARY KEY , r REAL , s TEXT , n TEXT , b BLOB ); INSERT INTO v VALUES ( 7 , 0.1 , 'é' , NULL , x'610062' ) , ( 8000000000 , NULL , 'x' , NULL , NULL )" );

			DataTable dt = new DataTable();
			Assert.True( db.ExecuteQuery( "SELECT i , r , s , n , b FROM v WHERE s <> 'ü' ORDER BY i" , ref dt ) );
			Assert.Equal( "resultTable" , dt.TableName );
			Assert.Equal( new[] { typeof( long ) , typeof( double ) , typeof( string ) , typeof( string ) , typeof( byte[] ) } ,
			              new[] { dt.Columns[0].DataType , dt.Columns[1].DataType , dt.Columns[2].DataType , dt.Columns[3].DataType , dt.Columns[4].DataType } );
			// Column n holds only NULLs and reads back typed string with empty text. NULLs in r
			// and b, whose other row has a value, read as DBNull.
			Assert.Equal( new object[] { 7L , 0.1 , "é" , "" , new byte[] { 0x61 , 0 , 0x62 } } , dt.Rows[0].ItemArray );
			Assert.Equal( new object[] { 8000000000L , DBNull.Value , "x" , "" , DBNull.Value } , dt.Rows[1].ItemArray );
			Assert.Equal( 2 , dt.Rows.Count );

			Assert.False( db.ExecuteQuery( "SELECT * FROM missing" , ref dt ) );
			Assert.StartsWith( "Error preparing query" , db.GetErrorMsg() );
			// The duplicate key 7 makes the INSERT fail, and the message carries SQLite's UNIQUE
			// constraint text.
			Assert.False( db.ExecuteQuery( "INSERT INTO v ( i ) VALUES ( 7 )" , ref dt ) );
			Assert.Contains( "UNIQUE constraint failed" , db.GetErrorMsg() );
			db.CloseDatabase();
		}

		[Fact]
		public void GetTablesListsTablesAndViews()
		{
			cSQLiteDatabase db = new cSQLiteDatabase();
			db.OpenDatabase( FilePath( "a.db" ) , MODE );
			// AUTOINCREMENT makes SQLite add its internal sqlite_sequence table, which the
			// expected list leaves out. The name prefixes fix the sorted order, and the temp table
			// must appear too.
			db.ExecuteNonQuery( "CREATE TABLE b_table ( id INTEGER PRIMARY KEY AUTOINCREMENT ); CREATE VIEW a_view AS SELECT id FROM b_table; CREATE TEMP TABLE c_temp ( x )" );

			Assert.Equal( new ArrayList { "a_view" , "b_table" , "c_temp" } , db.GetTables() );
			db.CloseDatabase();
		}

		[Fact]
		public void TransactionRollbackDiscardsAndCommitKeeps()
		{
			string sPath = MakeDatabase( "a.db" );
			cSQLiteDatabase db = new cSQLiteDatabase();
			db.OpenDatabase( sPath , MODE );
			db.BeginTransaction();
			db.ExecuteNonQuery( "INSERT INTO t VALUES ( 4 , 'd' )" );
			db.RollbackTransaction();
			Assert.Equal( 3 , CountRows( db ) );

			db.BeginTransaction();
			db.ExecuteNonQuery( "INSERT INTO t VALUES ( 4 , 'd' )" );
			db.CommitTransaction();
			db.CloseDatabase();

			// Reopening checks that the committed row reached the file, not just the open
			// connection.
			db.OpenDatabase( sPath , MODE );
			Assert.Equal( 4 , CountRows( db ) );
			db.CloseDatabase();
		}

		[Fact]
		public void MakeBackupCopiesEveryRow()
		{
			string sPath = MakeDatabase( "a.db" );
			cSQLiteDatabase db = new cSQLiteDatabase();
			Assert.True( db.MakeBackup( sPath , FilePath( "copy.db" ) ) , db.GetErrorMsg() );
			db.OpenDatabase( FilePath( "copy.db" ) , MODE );
			Assert.Equal( 3 , CountRows( db ) );
			db.CloseDatabase();

			Assert.False( db.MakeBackup( sPath , FilePath( "missing/copy.db" ) ) );
		}

		[Fact]
		public void EncryptDatabaseNeedsKeyToRead()
		{
			string sPath = MakeDatabase( "a.db" );
			cSQLiteDatabase db = new cSQLiteDatabase();
			// The key holds a single quote, a character that SQL string literals must escape.
			Assert.True( db.EncryptDatabase( sPath , MODE , "O'k" ) , db.GetErrorMsg() );
			Assert.NotEqual( "SQLite format 3" , Header( sPath ) );

			db.OpenDatabase( sPath , MODE );
			Assert.Equal( -1 , CountRows( db ) );
			db.CloseDatabase();

			Assert.True( db.OpenDatabase( sPath , MODE , "O'k" ) , db.GetErrorMsg() );
			Assert.Equal( 3 , CountRows( db ) );
			db.CloseDatabase();
		}

		[Fact]
		public void DecryptDatabaseNeedsRightKey()
		{
			string sPath = MakeDatabase( "a.db" );
			cSQLiteDatabase db = new cSQLiteDatabase();
			db.EncryptDatabase( sPath , MODE , "O'k" );

			// A wrong key fails at setting the key. The next call, with the right key, shows the
			// file was still usable after that failure.
			Assert.False( db.DecryptDatabase( sPath , MODE , "wrong" ) );
			Assert.StartsWith( "Error setting encryption key" , db.GetErrorMsg() );

			Assert.True( db.DecryptDatabase( sPath , MODE , "O'k" ) , db.GetErrorMsg() );
			Assert.Equal( "SQLite format 3" , Header( sPath ) );
			db.OpenDatabase( sPath , MODE );
			Assert.Equal( 3 , CountRows( db ) );
			db.CloseDatabase();
		}
	}
}
