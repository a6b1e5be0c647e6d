/*
 * Stand-in for the RegisterUserFunctions export that the original native build added beside SQLite.
 * No SQL in this project calls a user function, so it registers none: it reports success (1) for a
 * connection handle and failure (0) for a null one. The build links it against libsqlite3mc.so, so
 * that every sqlite3_* import of cSQLiteDatabase resolves in that one SQLite.
 */
#include <stddef.h>

typedef struct sqlite3 sqlite3;

int RegisterUserFunctions( sqlite3 *db )
{
	return db != NULL ? 1 : 0;
}
