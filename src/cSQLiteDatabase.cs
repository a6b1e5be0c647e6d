using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using OBROLIAUtils;

namespace SQLiteUtils
{
	/// <summary>
	/// Classe assurant l'intégration d'une base de donnée SQLite dans l'application. Cette intégration se fait par
	/// importation de la DLL sqlite3.dll et gestion des différentes fonctions de cette bibliothèque.
	/// </summary>
	public class cSQLiteDatabase
	{
		/// <summary>
		/// Codes de retour de la bibliothèque SQLite.
		/// </summary>
		private const int SQL_OK = 0; // operation successful
		/// <summary>
		/// SQL_ROW and SQL_DONE are the results of sqlite3_step; SQL_DONE is also the result when
		/// sqlite3_backup_step has copied everything.
		/// </summary>
		private const int SQL_ROW = 100; // operation has returned a row
		private const int SQL_DONE = 101; // there are no more rows to output

		public const int SQLITE_OPEN_READONLY = 0x00000001;
		public const int SQLITE_OPEN_READWRITE = 0x00000002;
		public const int SQLITE_OPEN_CREATE = 0x00000004;

		public const int SQLITE_ERROR = 1; /* SQL error or missing database */
		public const int SQLITE_INTERNAL = 2; /* Internal logic error in SQLite */
		public const int SQLITE_PERM = 3; /* Access permission denied */
		public const int SQLITE_ABORT = 4; /* Callback routine requested an abort */
		public const int SQLITE_BUSY = 5; /* The database file is locked */
		public const int SQLITE_LOCKED = 6; /* A table in the database is locked */
		public const int SQLITE_NOMEM = 7; /* A malloc() failed */
		public const int SQLITE_READONLY = 8; /* Attempt to write a readonly database */
		public const int SQLITE_INTERRUPT = 9; /* Operation terminated by sqlite3_interrupt()*/
		public const int SQLITE_IOERR = 10; /* Some kind of disk I/O error occurred */
		public const int SQLITE_CORRUPT = 11; /* The database disk image is malformed */
		public const int SQLITE_NOTFOUND = 12; /* Unknown opcode in sqlite3_file_control() */
		public const int SQLITE_FULL = 13; /* Insertion failed because database is full */
		public const int SQLITE_CANTOPEN = 14; /* Unable to open the database file */
		public const int SQLITE_PROTOCOL = 15; /* Database lock protocol error */
		public const int SQLITE_EMPTY = 16; /* Database is empty */
		public const int SQLITE_SCHEMA = 17; /* The database schema changed */
		public const int SQLITE_TOOBIG = 18; /* String or BLOB exceeds size limit */
		public const int SQLITE_CONSTRAINT = 19; /* Abort due to constraint violation */
		public const int SQLITE_MISMATCH = 20; /* Data type mismatch */
		public const int SQLITE_MISUSE = 21; /* Library used incorrectly */
		public const int SQLITE_NOLFS = 22; /* Uses OS features not supported on host */
		public const int SQLITE_AUTH = 23; /* Authorization denied */
		public const int SQLITE_FORMAT = 24; /* Auxiliary database format error */
		public const int SQLITE_RANGE = 25; /* 2nd parameter to sqlite3_bind out of range */
		public const int SQLITE_NOTADB = 26; /* File opened that is not a database file */

		/// <summary>
		/// Enumération des types de données SQLite
		/// </summary>
		public enum SQLiteDataTypes
		{
			/// <summary>
			/// These values match the codes returned by sqlite3_column_type: 1 integer, 2 float, 3
			/// text, 4 blob, 5 null.
			/// </summary>
			INT = 1,
			FLOAT = 2,
			TEXT = 3,
			BLOB = 4,
			NULL = 5
		};

		#region Accès aux fonctions de sqlite3.dll

		// database functions
		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_open_v2( IntPtr fileName , out IntPtr database , int Flags , IntPtr VFS );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_open( IntPtr fileName , out IntPtr database );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_close( IntPtr database );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int RegisterUserFunctions( IntPtr database );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_exec( IntPtr database , IntPtr query , IntPtr callback , IntPtr arguments , out IntPtr error );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern IntPtr sqlite3_errmsg( IntPtr database );

		// statement functions
		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_prepare_v2( IntPtr database , IntPtr query , int length , out IntPtr statement ,
		                                            out IntPtr tail );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_step( IntPtr statement );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_column_count( IntPtr statement );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern IntPtr sqlite3_column_name( IntPtr statement , int columnNumber );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_column_type( IntPtr statement , int columnNumber );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern long sqlite3_column_int64( IntPtr statement , int columnNumber );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern double sqlite3_column_double( IntPtr statement , int columnNumber );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern IntPtr sqlite3_column_text( IntPtr statement , int columnNumber );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern IntPtr sqlite3_column_blob( IntPtr statement , int columnNumber );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_column_bytes( IntPtr statement , int columnNumber );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern IntPtr sqlite3_column_table_name( IntPtr statement , int columnNumber );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_finalize( IntPtr handle );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_busy_timeout( IntPtr _dbPointer , int _TimeOut );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_errcode( IntPtr _dbPointer );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_free( IntPtr _msgPointer );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_enable_shared_cache( int enable );

		#region sqlite3_backup_init

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern IntPtr sqlite3_backup_init( IntPtr pDest , IntPtr zDestName , IntPtr pSource , IntPtr zSourceName );

		#endregion

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_backup_step( IntPtr pBackup , int page );

		[DllImport( "sqlite3" , CallingConvention = CallingConvention.Cdecl )]
		private static extern int sqlite3_backup_finish( IntPtr pBackup );

		#endregion

		/// <summary>
		/// Attributs privés de la classe.
		/// </summary>
		private String sErrorMsg = "";

		/// <summary>
		/// bConnected is set by both OpenDatabase overloads and cleared by CloseDatabase; it
		/// follows the value of the database handle.
		/// </summary>
		public bool bConnected;
		private IntPtr database;

		/// <summary>
		/// Constructeur 1.
		/// </summary>
		public cSQLiteDatabase()
		{
			// IntPtr.Zero marks "no open connection", and the other methods rely on this value.
			database = IntPtr.Zero;
		}

		/// <summary>
		/// Contructeur 2.
		/// </summary>
		/// <param name="baseName">Nom de la base à ouveir.</param>
		/// <param name="iMode">Mode d'ouverture.</param>
		public cSQLiteDatabase( string baseName , int iMode )
		{
			// This constructor cannot return the result of the open; callers must check bConnected
			// or GetErrorMsg.
			OpenDatabase( baseName , iMode );
		}

		/// <summary>
		/// Ouvre une base de donnée SQLite
		/// </summary>
		/// <param name="baseName">Nom du fichier</param>
		/// <param name="iMode">Mode d'ouverture</param>
		/// <returns>true si tout s'est bien passé, false en cas d'erreur</returns>
		public bool OpenDatabase( string baseName , int iMode )
		{
			sErrorMsg = "";

			// Ouverture de la base de donnée
			// In c# strings are represented internally using two bytes per character (unicode does 
			// not define the value of those bytes up to version 3) and, more importantly to us, 
			// the type never includes the ending \0 as such. (In other words, the character array 
			// referred to by the IntPointer returning from Marshal.StringToHGlobalAnsi can actually 
			// be longer than the apparent initial value.)

			IntPtr fileNamePtr = cConversions.sysStringToPointer( baseName );
			// The file name buffer is released right after sqlite3_open_v2 returns, because SQLite
			// keeps its own copy of the name; the pointer must not be reused afterwards.
			int retCode = sqlite3_open_v2( fileNamePtr , out database , iMode , IntPtr.Zero );
			cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , fileNamePtr );

			if ( retCode != SQL_OK )
			{
				// A failed open leaves the handle at IntPtr.Zero, so CloseDatabase will not try to
				// close it.
				database = IntPtr.Zero;
				sErrorMsg = "Error with opening database " + baseName + "!";
				bConnected = false;
				return false;
			}

			// Enregistrement des fonctions additionnelles
			retCode = RegisterUserFunctions( database );
			// RegisterUserFunctions reports success with 1, not with SQL_OK (0), so this test must
			// not be changed to compare against SQL_OK.
			if ( retCode != 1 )
			{
				sqlite3_close( database );
				database = IntPtr.Zero;
				sErrorMsg = "Error registring functions " + baseName + "!";
				bConnected = false;
				return false;
			}

			// Définition du TimeOut
			sqlite3_busy_timeout( database , 10000 );
			// The connection counts as open only after the open, the function registration and the
			// timeout have all been done.
			bConnected = true;
			return true;
		}

		/// <summary>
		/// Make a backup copy of one database to another
		/// </summary>
		/// <param name="origin"></param>
		/// <param name="destination"></param>
		/// <returns></returns>
		public bool MakeBackup( string origin , string destination )
		{
			// Open the donor database
			IntPtr pFrom;
			IntPtr fileNamePtr = cConversions.sysStringToPointer( origin );
			// Both connections stay local to this method, and every path that leaves after the
			// backup starts closes both of them.
			int retCode = sqlite3_open( fileNamePtr , out pFrom );
			cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , fileNamePtr );

			if ( retCode != SQL_OK )
			{
				pFrom = IntPtr.Zero;
				sErrorMsg = "Error with opening database " + origin + "!";
				return false;
			}

			// Open the destination database
			fileNamePtr = cConversions.sysStringToPointer( destination );
			IntPtr pTo;
			retCode = sqlite3_open( fileNamePtr , out pTo );
			cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , fileNamePtr );

			if ( retCode != SQL_OK )
			{
				sqlite3_close( pFrom );
				pTo = IntPtr.Zero;
				sErrorMsg = "Error with opening database " + destination + "!";
				return false;
			}

			// Set up the backup procedure to copy from the "main" database of pFrom to the "main" database of pTo.
			IntPtr mainString = cConversions.sysStringToPointer( "main" );
			// The same "main" buffer serves as both the source and the destination schema name; it
			// is freed only after sqlite3_backup_init has returned.
			IntPtr pBackup = sqlite3_backup_init( pTo , mainString , pFrom , mainString );
			cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , mainString );

			if ( pBackup == IntPtr.Zero )
			{
				sqlite3_close( pFrom );
				sqlite3_close( pTo );
				pFrom = IntPtr.Zero;
				pTo = IntPtr.Zero;

				sErrorMsg = "Error initializing backup!";
				// A partly written destination file is deleted so that a failed backup never
				// leaves a file that looks like a valid copy.
				if ( File.Exists( destination ) ) File.Delete( destination );
				return false;
			}

			// Each iteration of this loop tries to copy all remaining pages to the backup database. 
			// If the database is busy or locked, sleep for 1 second before repeating. 
			do
			{
				// A page count of -1 asks for every remaining page in one step. SQL_OK means pages
				// remain, while BUSY or LOCKED means the source was in use; in all three cases the
				// loop waits 1000 ms and tries again.
				retCode = sqlite3_backup_step( pBackup , -1 );
				if ( retCode == SQL_OK || retCode == SQLITE_BUSY || retCode == SQLITE_LOCKED )
				{
					Thread.Sleep( 1000 );
				}
			}
			while ( retCode == SQL_OK || retCode == SQLITE_BUSY || retCode == SQLITE_LOCKED );

			// Only SQL_DONE means the copy finished; any other code ends the loop as a failure.
			if ( retCode != SQL_DONE )
			{
				// The message comes from the destination connection, which is the one
				// sqlite3_backup_init was called on.
				sErrorMsg = "Error creating backup: " +
				            cConversions.sysPointerToString( sqlite3_errmsg( pTo ) ) + "!";
				sqlite3_backup_finish( pBackup );
				sqlite3_close( pFrom );
				sqlite3_close( pTo );
				pFrom = IntPtr.Zero;
				pTo = IntPtr.Zero;
				if ( File.Exists( destination ) ) File.Delete( destination );
				return false;
			}

			// Release resources allocated by backup_init().
			retCode = sqlite3_backup_finish( pBackup );
			if ( retCode != SQL_OK )
			{
				sErrorMsg = "Error finalizing backup: " +
				            cConversions.sysPointerToString( sqlite3_errmsg( pTo ) ) + "!";

				sqlite3_close( pFrom );
				sqlite3_close( pTo );
				pFrom = IntPtr.Zero;
				pTo = IntPtr.Zero;

				if ( File.Exists( destination ) ) File.Delete( destination );
				return false;
			}

			// Close the database connections
			sqlite3_close( pFrom );
			sqlite3_close( pTo );
			pFrom = IntPtr.Zero;
			pTo = IntPtr.Zero;

			return true;
		}

		/// <summary>
		/// Open SQLite database
		/// </summary>
		/// <param name="baseName"></param>
		/// <param name="iMode"></param>
		/// <param name="sKey"></param>
		/// <returns></returns>
		public bool OpenDatabase( string baseName , int iMode , string sKey )
		{
			sErrorMsg = "";

			// Ouverture de la base de donnée
			// In c# strings are represented internally using two bytes per character (unicode does 
			// not define the value of those bytes up to version 3) and, more importantly to us, 
			// the type never includes the ending \0 as such. (In other words, the character array 
			// referred to by the IntPointer returning from Marshal.StringToHGlobalAnsi can actually 
			// be longer than the apparent initial value.)

			IntPtr fileNamePtr = cConversions.sysStringToPointer( baseName );
			int retCode = sqlite3_open_v2( fileNamePtr , out database , iMode , IntPtr.Zero );
			cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , fileNamePtr );

			if ( retCode != SQL_OK )
			{
				database = IntPtr.Zero;
				sErrorMsg = "Error with opening database " + baseName + "!";
				bConnected = false;
				return false;
			}

			// Enable encryption
			IntPtr queryPtr = cConversions.sysStringToPointer( "pragma activate_extensions='see-YOUR_ACTIVATION_KEY'" );
			IntPtr err;
			retCode = sqlite3_exec( database , queryPtr , IntPtr.Zero , IntPtr.Zero , out err );
			cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , queryPtr );

			if ( retCode != SQL_OK )
			{
				sqlite3_close( database );
				database = IntPtr.Zero;
				sErrorMsg = "Error activating encryption extension " + baseName + "!";
				bConnected = false;
				return false;
			}

			// Set key
			if ( sKey != "" )
			{
				// Single quotes in the key are doubled so the key stays one SQL string literal;
				// for example, O'k becomes 'O''k'. A null key gets past the empty-string test and
				// is sent as an empty key.
				queryPtr = cConversions.sysStringToPointer( "pragma key = '" + ( sKey ?? "" ).Replace( "'" , "''" ) + "'" );
				retCode = sqlite3_exec( database , queryPtr , IntPtr.Zero , IntPtr.Zero , out err );
				cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , queryPtr );

				if ( retCode != SQL_OK )
				{
					sqlite3_close( database );
					database = IntPtr.Zero;
					sErrorMsg = "Error setting encryption key " + baseName + "!";
					bConnected = false;
					return false;
				}
			}

			// Enregistrement des fonctions additionnelles
			retCode = RegisterUserFunctions( database );
			if ( retCode != 1 )
			{
				sqlite3_close( database );
				database = IntPtr.Zero;
				sErrorMsg = "Error registring functions " + baseName + "!";
				bConnected = false;
				return false;
			}

			// Définition du TimeOut
			sqlite3_busy_timeout( database , 10000 );

			bConnected = true;
			return true;
		}

		/// <summary>
		/// Encrypt database (if not empty key, secure database with password, else empty)
		/// </summary>
		/// <param name="baseName"></param>
		/// <param name="iMode"></param>
		/// <param name="sKey"></param>
		/// <returns></returns>
		public bool EncryptDatabase( string baseName , int iMode , string sKey )
		{
			sErrorMsg = "";

			// Ouverture de la base de donnée
			// In c# strings are represented internally using two bytes per character (unicode does 
			// not define the value of those bytes up to version 3) and, more importantly to us, 
			// the type never includes the ending \0 as such. (In other words, the character array 
			// referred to by the IntPointer returning from Marshal.StringToHGlobalAnsi can actually 
			// be longer than the apparent initial value.)

			IntPtr fileNamePtr = cConversions.sysStringToPointer( baseName );
			IntPtr pDatabase;
			// A separate local connection is used and closed again, so the main database handle
			// and bConnected are never affected.
			int retCode = sqlite3_open( fileNamePtr , out pDatabase );
			cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , fileNamePtr );

			if ( retCode != SQL_OK )
			{
				pDatabase = IntPtr.Zero;
				sErrorMsg = "Error with opening database " + baseName + "!";
				return false;
			}

			// Enable encryption
			IntPtr queryPtr = cConversions.sysStringToPointer( "pragma activate_extensions='see-YOUR_ACTIVATION_KEY'" );
			IntPtr err;
			retCode = sqlite3_exec( pDatabase , queryPtr , IntPtr.Zero , IntPtr.Zero , out err );
			cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , queryPtr );

			if ( retCode != SQL_OK )
			{
				sqlite3_close( pDatabase );
				pDatabase = IntPtr.Zero;
				sErrorMsg = "Error activating encryption extension " + baseName + "!";
				return false;
			}

			// Set key
			if ( sKey != "" )
			{
				// rekey re-encrypts the open file with the new key. With an empty key this step is
				// skipped and the file protection is left unchanged.
				queryPtr = cConversions.sysStringToPointer( "pragma rekey = '" + ( sKey ?? "" ).Replace( "'" , "''" ) + "'" );
				retCode = sqlite3_exec( pDatabase , queryPtr , IntPtr.Zero , IntPtr.Zero , out err );
				cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , queryPtr );

				if ( retCode != SQL_OK )
				{
					sqlite3_close( pDatabase );
					pDatabase = IntPtr.Zero;
					sErrorMsg = "Error setting encryption key " + baseName + "!";
					return false;
				}
			}

			// Enregistrement des fonctions additionnelles
			retCode = RegisterUserFunctions( pDatabase );
			if ( retCode != 1 )
			{
				sqlite3_close( pDatabase );
				pDatabase = IntPtr.Zero;
				sErrorMsg = "Error registring functions " + baseName + "!";
				return false;
			}

			// close database
			sqlite3_close( pDatabase );
			sqlite3_free( IntPtr.Zero );
			return true;
		}

		/// <summary>
		/// Décrypte une base SQLite de tout caractère de protection
		/// </summary>
		/// <param name="baseName"></param>
		/// <param name="iMode"></param>
		/// <param name="sKey"></param>
		/// <returns></returns>
		public bool DecryptDatabase( string baseName , int iMode , string sKey )
		{
			sErrorMsg = "";

			// Ouverture de la base de donnée
			// In c# strings are represented internally using two bytes per character (unicode does 
			// not define the value of those bytes up to version 3) and, more importantly to us, 
			// the type never includes the ending \0 as such. (In other words, the character array 
			// referred to by the IntPointer returning from Marshal.StringToHGlobalAnsi can actually 
			// be longer than the apparent initial value.)

			IntPtr fileNamePtr = cConversions.sysStringToPointer( baseName );
			IntPtr pDatabase;
			int retCode = sqlite3_open( fileNamePtr , out pDatabase );
			cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , fileNamePtr );

			if ( retCode != SQL_OK )
			{
				pDatabase = IntPtr.Zero;
				sErrorMsg = "Error with opening database " + baseName + "!";
				return false;
			}

			// Enable encryption
			IntPtr queryPtr = cConversions.sysStringToPointer( "pragma activate_extensions='see-YOUR_ACTIVATION_KEY'" );
			IntPtr err;
			retCode = sqlite3_exec( pDatabase , queryPtr , IntPtr.Zero , IntPtr.Zero , out err );
			cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , queryPtr );

			if ( retCode != SQL_OK )
			{
				sqlite3_close( pDatabase );
				pDatabase = IntPtr.Zero;
				sErrorMsg = "Error activating encryption extension " + baseName + "!";
				return false;
			}

			// Set key
			if ( sKey != "" )
			{
				// The current key must be given first, so that the existing pages can be read
				// before rekey rewrites them.
				queryPtr = cConversions.sysStringToPointer( "pragma key = '" + ( sKey ?? "" ).Replace( "'" , "''" ) + "'" );
				retCode = sqlite3_exec( pDatabase , queryPtr , IntPtr.Zero , IntPtr.Zero , out err );
				cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , queryPtr );

				if ( retCode != SQL_OK )
				{
					sqlite3_close( pDatabase );
					pDatabase = IntPtr.Zero;
					sErrorMsg = "Error setting encryption key " + baseName + "!";
					return false;
				}

				// decrypt database
				queryPtr = cConversions.sysStringToPointer( "pragma rekey = ''" );
				retCode = sqlite3_exec( pDatabase , queryPtr , IntPtr.Zero , IntPtr.Zero , out err );
				cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , queryPtr );

				if ( retCode != SQL_OK )
				{
					sqlite3_close( pDatabase );
					pDatabase = IntPtr.Zero;
					sErrorMsg = "Error setting encryption key " + baseName + "!";
					return false;
				}
			}

			// Enregistrement des fonctions additionnelles
			retCode = RegisterUserFunctions( pDatabase );
			if ( retCode != 1 )
			{
				sqlite3_close( pDatabase );
				pDatabase = IntPtr.Zero;
				sErrorMsg = "Error registring functions " + baseName + "!";
				return false;
			}

			// close database
			sqlite3_close( pDatabase );
			sqlite3_free( IntPtr.Zero );
			return true;
		}

		/// <summary>
		/// Ferme la base de donnée SQLite
		/// </summary>
		public void CloseDatabase()
		{
			// The check for IntPtr.Zero means that calling CloseDatabase twice, or calling it
			// before any open, does nothing.
			if ( database != IntPtr.Zero )
			{
				// Fermeture de la base
				sqlite3_close( database );

				// Libération de la mémoire utilisée par sqlite3
				sqlite3_free( IntPtr.Zero );
				database = IntPtr.Zero;
				bConnected = false;
			}
		}

		/// <summary>
		/// Recherche du nom des différentes tables de la base
		/// </summary>
		/// <returns></returns>
		public ArrayList GetTables()
		{
			// Internal sqlite_ tables are left out of the main schema, temporary tables and views
			// are included, and ORDER BY 1 sorts the combined list by name.
			string sqlCommand = @"SELECT name FROM sqlite_master " +
			                    @"WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%'" +
			                    "UNION ALL " + @"SELECT name FROM sqlite_temp_master " +
			                    @"WHERE type IN ('table','view') " + @"ORDER BY 1";

			DataTable dtResult = new DataTable();
			// The query result is not checked: if it fails, dtResult stays empty and an empty list
			// is returned.
			ExecuteQuery( sqlCommand , ref dtResult );

			ArrayList tableNames = new ArrayList();
			foreach ( DataRow dR in dtResult.Rows )
			{
				tableNames.Add( dR.ItemArray[0].ToString() );
			}
			return tableNames;
		}

		/// <summary>
		/// Exécution d'une requète SQL
		/// </summary>
		/// <param name="query"></param>
		/// <returns></returns>
		public bool ExecuteNonQuery( string query )
		{
			sErrorMsg = "";

			IntPtr errorPointer;
			int retCode;

			// Exécution de la requète
			IntPtr queryPtr = cConversions.sysStringToPointer( query );
			retCode = sqlite3_exec( database , queryPtr , IntPtr.Zero , IntPtr.Zero , out errorPointer );
			cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , queryPtr );

			// Envoi un message d'erreur en cas d'erreur d'exécution de la requète
			if ( retCode != SQL_OK )
			{
				// The text of the failing query is included in the message, followed by SQLite's
				// own error description for this connection.
				sErrorMsg = "Error executing query: \"" + query + "\"!\n" +
				            cConversions.sysPointerToString( sqlite3_errmsg( database ) );

				sqlite3_free( errorPointer );
				errorPointer = IntPtr.Zero;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Exécution d'une requète SQL
		/// </summary>
		/// <param name="query"></param>
		/// <param name="dtDestination"></param>
		/// <returns></returns>
		public bool ExecuteQuery( string query , ref DataTable dtDestination )
		{
			IntPtr tailPointer;
			IntPtr statementPointer;

			// Prepare
			try
			{
				IntPtr queryPtr = cConversions.sysStringToPointer( query );
				// The length passed is the length of the converted buffer, so SQLite reads exactly
				// that many bytes of the query.
				int retCode = sqlite3_prepare_v2( database , queryPtr , cConversions.sysGetPointerLenght( queryPtr ) ,
				                               out statementPointer , out tailPointer );
				cConversions.HeapFree( cConversions.GetProcessHeap() , 0 , queryPtr );

				// Success is judged by sqlite3_errcode on the connection rather than by the value
				// returned from prepare; the returned value is overwritten here.
				retCode = sqlite3_errcode( database );

				if ( retCode != SQL_OK )
				{
					sErrorMsg = "Error preparing query: \"" + query + "\"!\n" +
					            cConversions.sysPointerToString( sqlite3_errmsg( database ) );
					return false;
				}
			}
			catch ( Exception )
			{
				return false;
			}

			// There must be a valid incoming datatable
			if ( dtDestination == null )
				dtDestination = new DataTable();

			// Procede to read everything into the table in real time
			dtDestination.BeginLoadData();
			// The first row decides the column set and types, and later rows are added into those
			// columns by position.
			int returnCode = ReadFirstRow( statementPointer , ref dtDestination );
			while ( returnCode == SQL_ROW )
			{
				returnCode = ReadNextRow( statementPointer , ref dtDestination );
			}

			// Only SQL_DONE means every row was read; any other code is an error of the step.
			if ( returnCode != SQL_DONE )
			{
				sErrorMsg = "Error executing query: \"" + query + "\"!\n" +
				            cConversions.sysPointerToString( sqlite3_errmsg( database ) );
			}

			// Cleanup
			sqlite3_finalize( statementPointer );
			// This pairs with BeginLoadData, which turned off notifications and constraint checks
			// during the load.
			dtDestination.EndLoadData();

			return returnCode == SQL_DONE;
		}

		private int ReadFirstRow( IntPtr statement , ref DataTable table )
		{
			bool addCol = false;

			// If the columns have not yet been instansiated, create them
			if ( table.Columns.Count == 0 )
			{
				// When the table has no columns, it is replaced by a new one named "resultTable";
				// the caller sees the new table through ref.
				table = new DataTable( "resultTable" );
			}

			// Step through the first row
			int sqlStatus = sqlite3_step( statement );

			// There will be a weird case where the result after running the step is SQL_OK, that's 
			// because a create, alter, drop, begin, commit, rollback, etc was executed
			// The data must be extracted normally otherwise

			int j;

			// Statements that return no rows, such as DDL or transaction commands, skip this block
			// and leave the table unchanged.
			if ( sqlStatus == SQL_ROW )
			{
				int fieldCount = sqlite3_column_count( statement );
				string fieldName = "";
				int type = 0;
				object[] oArray = new object[fieldCount];

				// Fill columns of the first row
				for ( int i = 0 ; i < fieldCount ; i++ )
				{
					fieldName = cConversions.sysPointerToString( sqlite3_column_name( statement , i ) );
					// A column whose name already exists is reused, and only missing names are
					// added, so a table that already has a schema keeps it.
					j = table.Columns.IndexOf( fieldName );

					if ( j < 0 )
					{
						addCol = true;
					}
					else
					{
						addCol = false;
					}

					// The column type comes from the value in the first row, so a column whose
					// first value is NULL is created as String.
					type = sqlite3_column_type( statement , i );
					switch ( type )
					{
						case (int) SQLiteDataTypes.INT:
							if ( addCol )
							{
								table.Columns.Add( fieldName , Type.GetType( "System.Int64" ) );
							}
							oArray[i] = sqlite3_column_int64( statement , i );
							break;
						case (int) SQLiteDataTypes.FLOAT:
							if ( addCol )
							{
								table.Columns.Add( fieldName , Type.GetType( "System.Double" ) );
							}
							oArray[i] = sqlite3_column_double( statement , i );
							break;
						case (int) SQLiteDataTypes.TEXT:
							if ( addCol )
							{
								table.Columns.Add( fieldName , Type.GetType( "System.String" ) );
							}
							oArray[i] = cConversions.sysPointerToString( sqlite3_column_text( statement , i ) );
							break;
						case (int) SQLiteDataTypes.BLOB:
							if ( addCol )
							{
								table.Columns.Add( fieldName , Type.GetType( "System.Byte[]" ) );
							}
							oArray[i] = cConversions.sysPointerToBytes( sqlite3_column_blob( statement , i ) , sqlite3_column_bytes( statement , i ) );
							break;
						default:
							if ( addCol )
							{
								table.Columns.Add( fieldName , Type.GetType( "System.String" ) );
							}
							// SQL NULL values are stored as an empty string in a String column, and as DBNull
							// in a column of any other type.
							oArray[i] = table.Columns[fieldName].DataType == typeof( string ) ? (object) "" : DBNull.Value;
							break;
					}
				}
				table.Rows.Add( oArray );
			}

			// The first row has already been added at this point, so this step moves on to the
			// second row; the caller keeps looping while the result is SQL_ROW.
			return sqlite3_step( statement );
		}

		private int ReadNextRow( IntPtr statement , ref DataTable table )
		{
			// The table columns have been set on step 0, the fields are guaranteed not to change

			// Read the current row
			int fieldCount = sqlite3_column_count( statement );
			int type = 0;
			object[] oArray = new object[fieldCount];

			// Fill columns of the row
			for ( int i = 0 ; i < fieldCount ; i++ )
			{
				type = sqlite3_column_type( statement , i );
				switch ( type )
				{
					case (int) SQLiteDataTypes.INT:
						oArray[i] = sqlite3_column_int64( statement , i );
						break;
					case (int) SQLiteDataTypes.FLOAT:
						oArray[i] = sqlite3_column_double( statement , i );
						break;
					case (int) SQLiteDataTypes.TEXT:
						oArray[i] = cConversions.sysPointerToString( sqlite3_column_text( statement , i ) );
						break;
					case (int) SQLiteDataTypes.BLOB:
						oArray[i] = cConversions.sysPointerToBytes( sqlite3_column_blob( statement , i ) , sqlite3_column_bytes( statement , i ) );
						break;
					default:
						oArray[i] = table.Columns[i].DataType == typeof( string ) ? (object) "" : DBNull.Value;
						break;
				}
			}
			table.Rows.Add( oArray );
			// Returns the status of the next step, so the loop stops on SQL_DONE or on any error
			// code.
			return sqlite3_step( statement );
		}

		/// <summary>
		/// Lance une transaction
		/// </summary>
		public void BeginTransaction()
		{
			// The result is discarded; a failure can only be seen through GetErrorMsg.
			ExecuteNonQuery( "Begin Transaction" );
		}

		/// <summary>
		/// Commit une transaction
		/// </summary>
		public void CommitTransaction()
		{
			ExecuteNonQuery( "Commit Transaction" );
		}

		/// <summary>
		/// Rollback une transaction, annule toutes les modifications depuis le début de la transaction
		/// </summary>
		public void RollbackTransaction()
		{
			ExecuteNonQuery( "Rollback Transaction" );
		}

		/// <summary>
		/// Renvoie le dernier message d'erreur
		/// </summary>
		/// <returns></returns>
		public String GetErrorMsg()
		{
			return sErrorMsg;
		}

		/// <summary>
		/// Gestion des messages d'erreurs
		/// </summary>
		private void SetSQLErrorMessage( int iErrorCode )
		{
			// Turns a SQLite result code into a readable message; codes not in the list clear the
			// message.
			switch ( iErrorCode )
			{
				case SQLITE_ERROR:
					sErrorMsg = "SQL error or missing database";
					break;
				case SQLITE_INTERNAL:
					sErrorMsg = "Internal logic error in SQLite";
					break;
				case SQLITE_PERM:
					sErrorMsg = "Access permission denied";
					break;
				case SQLITE_ABORT:
					sErrorMsg = "Callback routine requested an abort";
					break;
				case SQLITE_BUSY:
					sErrorMsg = "The database file is locked";
					break;
				case SQLITE_LOCKED:
					sErrorMsg = "A table in the database is locked";
					break;
				case SQLITE_NOMEM:
					sErrorMsg = "A malloc() failed";
					break;
				case SQLITE_READONLY:
					sErrorMsg = "Attempt to write a readonly database";
					break;
				case SQLITE_INTERRUPT:
					sErrorMsg = "Operation terminated by sqlite3_interrupt()";
					break;
				case SQLITE_IOERR:
					sErrorMsg = "Some kind of disk I/O error occurred";
					break;
				case SQLITE_CORRUPT:
					sErrorMsg = "The database disk image is malformed";
					break;
				case SQLITE_NOTFOUND:
					sErrorMsg = "Unknown opcode in sqlite3_file_control()";
					break;
				case SQLITE_FULL:
					sErrorMsg = "Insertion failed because database is full";
					break;
				case SQLITE_CANTOPEN:
					sErrorMsg = "Unable to open the database file";
					break;
				case SQLITE_PROTOCOL:
					sErrorMsg = "Database lock protocol error";
					break;
				case SQLITE_EMPTY:
					sErrorMsg = "Database is empty";
					break;
				case SQLITE_SCHEMA:
					sErrorMsg = "The database schema changed";
					break;
				case SQLITE_TOOBIG:
					sErrorMsg = "String or BLOB exceeds size limit";
					break;
				case SQLITE_CONSTRAINT:
					sErrorMsg = "Abort due to constraint violation";
					break;
				case SQLITE_MISMATCH:
					sErrorMsg = "Data type mismatch";
					break;
				case SQLITE_MISUSE:
					sErrorMsg = "Library used incorrectly";
					break;
				case SQLITE_NOLFS:
					sErrorMsg = "Uses OS features not supported on host";
					break;
				case SQLITE_AUTH:
					sErrorMsg = "Authorization denied";
					break;
				case SQLITE_FORMAT:
					sErrorMsg = "Auxiliary database format error";
					break;
				case SQLITE_RANGE:
					sErrorMsg = "2nd parameter to sqlite3_bind out of range";
					break;
				case SQLITE_NOTADB:
					sErrorMsg = "File opened that is not a database file";
					break;
				default:
					sErrorMsg = "";
					break;
			}
		}
	}
}
