/*
 * Stores all of the program's persistent data in one SQLite file under the user's application-data
 * folder, using a static class with no shared connection. Every public method opens its own
 * connection through Oeffne and disposes it before returning. Vorbereiten must run before any
 * other call so that the tables and later-added columns exist. Stations with their vehicles,
 * appointments and dispatch rules are saved by deleting the table contents and writing the whole
 * list again inside one transaction, so a failed save leaves the previous rows in place. Settings
 * and alarm history are upserted row by row instead.
 */
using ELSjugend.Models;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELSjugend.Services
{
    /// <summary>
    /// Lokale Speicherung: alle Daten liegen in einer kleinen
    /// SQLite-Datenbankdatei (<c>%AppData%\ELSjugend\elsjugend.db</c>).
    /// <b>Keine Bilder</b> werden hier abgelegt.
    /// </summary>
    public static class Datenbank
    {
        /// <summary>
        /// Per-user application-data folder that holds the database file; Oeffne creates it on
        /// demand.
        /// </summary>
        public static string Ordner { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ELSjugend");

        /// <summary>
        /// Full path of the database file, built once from Ordner.
        /// </summary>
        public static string Datei { get; } = Path.Combine(Ordner, "elsjugend.db");

        /// <summary>
        /// Returns a new, already opened connection that the caller must dispose; every public
        /// method here uses it through a using declaration.
        /// </summary>
        private static SqliteConnection Oeffne()
        {
            // Creating the folder first is needed because SQLite creates a missing database file
            // but not its parent directory; the call does nothing if the folder already exists.
            Directory.CreateDirectory(Ordner);
            var conn = new SqliteConnection($"Data Source={Datei}");
            conn.Open();
            return conn;
        }

        /// <summary>Legt die Tabellen an, falls nicht vorhanden (idempotent).</summary>
        public static void Vorbereiten()
        {
            using var conn = Oeffne();
            using var cmd = conn.CreateCommand();
            // Stations and vehicles keep the Ids supplied by the caller and no autoincrement, so
            // saving writes the objects' own Ids back unchanged; Historie.Nr is likewise given by
            // the caller, while Termine and Aao number their rows themselves.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS Einstellungen (
                    Schluessel TEXT PRIMARY KEY,
                    Wert       TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS Wachen (
                    Id          INTEGER PRIMARY KEY,
                    Name        TEXT NOT NULL,
                    Art         INTEGER NOT NULL,
                    Adresse     TEXT NOT NULL DEFAULT '',
                    Lat         REAL,
                    Lon         REAL,
                    Reihenfolge INTEGER NOT NULL DEFAULT 0
                );
                CREATE TABLE IF NOT EXISTS Fahrzeuge (
                    Id          INTEGER PRIMARY KEY,
                    WacheId     INTEGER NOT NULL,
                    Funkrufname TEXT NOT NULL,
                    Kategorie   TEXT NOT NULL DEFAULT '',
                    Bezeichnung TEXT NOT NULL DEFAULT '',
                    Reihenfolge INTEGER NOT NULL DEFAULT 0
                );
                CREATE TABLE IF NOT EXISTS Termine (
                    Id      INTEGER PRIMARY KEY AUTOINCREMENT,
                    Datum   TEXT NOT NULL,
                    Uhrzeit TEXT NOT NULL DEFAULT '',
                    Titel   TEXT NOT NULL,
                    Zusatz  TEXT NOT NULL DEFAULT ''
                );
                CREATE TABLE IF NOT EXISTS Historie (
                    Nr        INTEGER PRIMARY KEY,
                    Zeit      TEXT NOT NULL,
                    Fahrzeug  TEXT NOT NULL DEFAULT '',
                    Stichwort TEXT NOT NULL DEFAULT '',
                    Ortsteil  TEXT NOT NULL DEFAULT '',
                    Strasse   TEXT NOT NULL DEFAULT ''
                );
                CREATE TABLE IF NOT EXISTS Aao (
                    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    Stichwort   TEXT NOT NULL,
                    Art         INTEGER NOT NULL,
                    Kategorie   TEXT NOT NULL DEFAULT '',
                    Anzahl      INTEGER NOT NULL DEFAULT 1,
                    WacheId     INTEGER,
                    Reihenfolge INTEGER NOT NULL DEFAULT 0
                );
                """;
            // All statements run in one batch; IF NOT EXISTS makes a repeat call leave existing
            // tables and data untouched.
            cmd.ExecuteNonQuery();

            // Migration für bestehende Datenbanken: Ansage/Besatzung kamen nachträglich hinzu.
            ErgaenzeSpalte(conn, "Fahrzeuge", "Ansage", "TEXT NOT NULL DEFAULT ''");
            // Each column is added only when it is missing, so old and new database files end up
            // with the same Fahrzeuge layout.
            ErgaenzeSpalte(conn, "Fahrzeuge", "Besatzung", "TEXT NOT NULL DEFAULT ''");
        }

        /// <summary>
        /// Adds one column when the table does not have it yet; it is only called from Vorbereiten
        /// with fixed names, because table and column names are spliced into the SQL text rather
        /// than bound as parameters.
        /// </summary>
        private static void ErgaenzeSpalte(SqliteConnection conn, string tabelle, string spalte, string typ)
        {
            using (var pruef = conn.CreateCommand())
            {
                pruef.CommandText = "SELECT COUNT(*) FROM pragma_table_info($t) WHERE name = $s";
                pruef.Parameters.AddWithValue("$t", tabelle);
                pruef.Parameters.AddWithValue("$s", spalte);
                if (Convert.ToInt64(pruef.ExecuteScalar()) > 0) return;
            }
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"ALTER TABLE {tabelle} ADD COLUMN {spalte} {typ}";
            cmd.ExecuteNonQuery();
        }

        // --- Einstellungen (Schlüssel/Wert) -------------------------------------

        public static Dictionary<string, string> LadeEinstellungen()
        {
            // Keys are unique because Schluessel is the primary key, so the indexer assignment
            // never overwrites within one load; an empty table yields an empty dictionary.
            var dict = new Dictionary<string, string>();
            using var conn = Oeffne();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Schluessel, Wert FROM Einstellungen";
            using var leser = cmd.ExecuteReader();
            while (leser.Read()) dict[leser.GetString(0)] = leser.GetString(1);
            return dict;
        }

        /// <summary>
        /// Writes a single setting with its own connection and no transaction, so the statement
        /// commits immediately.
        /// </summary>
        public static void SpeichereEinstellung(string schluessel, string wert)
        {
            using var conn = Oeffne();
            SchreibeEinstellung(conn, null, schluessel, wert);
        }

        /// <summary>
        /// Shared by SpeichereEinstellung (t is null) and SpeichereStammdaten (t is the open
        /// transaction), so a setting is either committed alone or together with the station data.
        /// </summary>
        private static void SchreibeEinstellung(SqliteConnection conn, SqliteTransaction? t, string schluessel, string wert)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = t;
            // Upsert: a new key is inserted, an existing key only has its value replaced.
            cmd.CommandText = "INSERT INTO Einstellungen (Schluessel, Wert) VALUES ($s, $w) ON CONFLICT(Schluessel) DO UPDATE SET Wert = excluded.Wert";
            cmd.Parameters.AddWithValue("$s", schluessel);
            cmd.Parameters.AddWithValue("$w", wert);
            cmd.ExecuteNonQuery();
        }

        // --- Wachen & Fahrzeuge --------------------------------------------------

        public static List<Wache> LadeWachen()
        {
            // Loads in two passes on one connection: first all stations, then all vehicles, which
            // are attached to their station's list.
            var wachen = new List<Wache>();
            using var conn = Oeffne();
            using (var cmd = conn.CreateCommand())
            {
                // Reihenfolge holds the position written by SpeichereStammdaten, and Id breaks
                // ties, so the list comes back in the order it was saved.
                cmd.CommandText = "SELECT Id, Name, Art, Adresse, Lat, Lon FROM Wachen ORDER BY Reihenfolge, Id";
                using var leser = cmd.ExecuteReader();
                while (leser.Read())
                {
                    wachen.Add(new Wache
                    {
                        Id = leser.GetInt32(0),
                        Name = leser.GetString(1),
                        Art = (WachenArt)leser.GetInt32(2),
                        Adresse = leser.GetString(3),
                        Lat = leser.IsDBNull(4) ? null : leser.GetDouble(4),
                        Lon = leser.IsDBNull(5) ? null : leser.GetDouble(5),
                    });
                }
            }
            // The first reader is disposed when its block ends, which is why the second command
            // can run on the same connection.
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Id, WacheId, Funkrufname, Kategorie, Bezeichnung, Ansage, Besatzung FROM Fahrzeuge ORDER BY Reihenfolge, Id";
                using var leser = cmd.ExecuteReader();
                while (leser.Read())
                {
                    // Linear search over the stations loaded above for the vehicle's WacheId.
                    var w = wachen.FirstOrDefault(w => w.Id == leser.GetInt32(1));
                    // When no station matches, the null-conditional skips the whole Add including
                    // the initializer, so the vehicle is dropped and w! is never evaluated on
                    // null.
                    w?.Fahrzeuge.Add(new Fahrzeug
                    {
                        Id = leser.GetInt32(0),
                        WacheId = w!.Id,
                        Funkrufname = leser.GetString(2),
                        Kategorie = leser.GetString(3),
                        Bezeichnung = leser.GetString(4),
                        Ansage = leser.GetString(5),
                        Besatzung = leser.GetString(6),
                        Status = 6, // nicht einsatzbereit
                    });
                }
            }
            return wachen;
        }

        /// <summary>Ersetzt alle Stammdaten (Wachen, Fahrzeuge) und hinterlegt zusätzlich
        /// alle als Schlüssel/Wert übergebenen Einstellungen — in einem gemeinsamen Vorgang.</summary>
        public static void SpeichereStammdaten(IEnumerable<Wache> wachen, IReadOnlyDictionary<string, string> einstellungen)
        {
            // Replaces all stations and vehicles and writes the given settings in one transaction;
            // if any statement throws, the transaction is disposed without Commit and the old rows
            // stay.
            using var conn = Oeffne();
            using var t = conn.BeginTransaction();

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = t;
                // Clears both tables before reinserting, so stations or vehicles missing from the
                // passed list are deleted.
                cmd.CommandText = "DELETE FROM Fahrzeuge; DELETE FROM Wachen;";
                cmd.ExecuteNonQuery();
            }

            // r counts across all stations, so the first station gets Reihenfolge 0, the second 1,
            // and so on, matching the ORDER BY in LadeWachen.
            int r = 0;
            foreach (var w in wachen)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = t;
                    cmd.CommandText = "INSERT INTO Wachen (Id, Name, Art, Adresse, Lat, Lon, Reihenfolge) VALUES ($id, $n, $a, $adr, $lat, $lon, $r)";
                    cmd.Parameters.AddWithValue("$id", w.Id);
                    cmd.Parameters.AddWithValue("$n", w.Name);
                    cmd.Parameters.AddWithValue("$a", (int)w.Art);
                    cmd.Parameters.AddWithValue("$adr", w.Adresse);
                    cmd.Parameters.AddWithValue("$lat", (object?)w.Lat ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$lon", (object?)w.Lon ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$r", r++);
                    cmd.ExecuteNonQuery();
                }
                // fr restarts at 0 for each station, so a vehicle's Reihenfolge is its position
                // within its own station; for example, the third vehicle of any station gets 2.
                int fr = 0;
                foreach (var f in w.Fahrzeuge)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = t;
                    cmd.CommandText = "INSERT INTO Fahrzeuge (Id, WacheId, Funkrufname, Kategorie, Bezeichnung, Ansage, Besatzung, Reihenfolge) VALUES ($id, $w, $f, $k, $b, $an, $bs, $r)";
                    cmd.Parameters.AddWithValue("$id", f.Id);
                    cmd.Parameters.AddWithValue("$w", w.Id);
                    cmd.Parameters.AddWithValue("$f", f.Funkrufname);
                    cmd.Parameters.AddWithValue("$k", f.Kategorie);
                    cmd.Parameters.AddWithValue("$b", f.Bezeichnung);
                    cmd.Parameters.AddWithValue("$an", f.Ansage);
                    cmd.Parameters.AddWithValue("$bs", f.Besatzung);
                    cmd.Parameters.AddWithValue("$r", fr++);
                    cmd.ExecuteNonQuery();
                }
            }

            // Settings use the same transaction, so they are only kept if the station data is
            // committed too.
            foreach (var (s, v) in einstellungen) SchreibeEinstellung(conn, t, s, v);

            t.Commit();
        }

        /// <summary>Speichert ausschließlich die <b>Besatzung</b> aller Fahrzeuge — getrennt vom Stammdaten-Speichern.</summary>
        public static void SpeichereBesatzungen(IEnumerable<Fahrzeug> fahrzeuge)
        {
            // Updates only the crew text of vehicles already in the table, matched by Id, in one
            // transaction; a vehicle whose Id has no row changes nothing, and all other columns
            // stay as they are.
            using var conn = Oeffne();
            using var t = conn.BeginTransaction();
            foreach (var f in fahrzeuge)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = t;
                cmd.CommandText = "UPDATE Fahrzeuge SET Besatzung = $b WHERE Id = $id";
                cmd.Parameters.AddWithValue("$b", f.Besatzung);
                cmd.Parameters.AddWithValue("$id", f.Id);
                cmd.ExecuteNonQuery();
            }
            t.Commit();
        }

        // --- Termine -------------------------------------------------------------

        public static List<Termin> LadeTermine()
        {
            // Rows come back sorted by date text, which is in yyyy-MM-dd form and therefore sorts
            // chronologically, then by time text and insertion Id.
            var liste = new List<Termin>();
            using var conn = Oeffne();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Datum, Uhrzeit, Titel, Zusatz FROM Termine ORDER BY Datum, Uhrzeit, Id";
            using var leser = cmd.ExecuteReader();
            while (leser.Read())
            {
                // A row whose date text does not match yyyy-MM-dd exactly is skipped instead of
                // causing an error.
                if (DateTime.TryParseExact(leser.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var datum))
                    liste.Add(new Termin { Datum = datum, Uhrzeit = leser.GetString(1), Titel = leser.GetString(2), Zusatz = leser.GetString(3) });
            }
            return liste;
        }

        /// <summary>
        /// Replaces all appointments; rows get new autoincrement Ids on every save, and since
        /// LadeTermine reads no Id, nothing depends on them.
        /// </summary>
        public static void SpeichereTermine(IEnumerable<Termin> termine)
        {
            using var conn = Oeffne();
            using var t = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = t;
                cmd.CommandText = "DELETE FROM Termine";
                cmd.ExecuteNonQuery();
            }
            foreach (var x in termine)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = t;
                cmd.CommandText = "INSERT INTO Termine (Datum, Uhrzeit, Titel, Zusatz) VALUES ($d, $u, $t, $z)";
                // Must use the same format that LadeTermine parses, or the row would be skipped on
                // the next load.
                cmd.Parameters.AddWithValue("$d", x.Datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("$u", x.Uhrzeit);
                cmd.Parameters.AddWithValue("$t", x.Titel);
                cmd.Parameters.AddWithValue("$z", x.Zusatz);
                cmd.ExecuteNonQuery();
            }
            t.Commit();
        }

        // --- Einsatz-Historie ----------------------------------------------------

        /// <summary>Einen Alarm in der Historie merken und nur die 10 neuesten behalten.</summary>
        public static void MerkeAlarm(HistorienEintrag e)
        {
            // Insert and pruning run in one transaction, so the table never holds more than the
            // ten newest entries after a commit.
            using var conn = Oeffne();
            using var t = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = t;
                // When Nr already exists, only Fahrzeug is replaced; time, keyword and address of
                // the first entry with that number are kept.
                cmd.CommandText =
                    "INSERT INTO Historie (Nr, Zeit, Fahrzeug, Stichwort, Ortsteil, Strasse) VALUES ($n, $z, $f, $s, $o, $st) " +
                    "ON CONFLICT(Nr) DO UPDATE SET Fahrzeug = excluded.Fahrzeug";
                cmd.Parameters.AddWithValue("$n", e.Nr);
                // Fixed-width, zero-padded time text, so ordering by the Zeit text matches
                // chronological order in the pruning and loading queries.
                cmd.Parameters.AddWithValue("$z", e.Zeit.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("$f", e.Fahrzeug);
                cmd.Parameters.AddWithValue("$s", e.Stichwort);
                cmd.Parameters.AddWithValue("$o", e.Ortsteil);
                cmd.Parameters.AddWithValue("$st", e.Strasse);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = t;
                // Keeps the ten rows with the latest Zeit and deletes the rest; with eleven rows,
                // the oldest one is removed.
                cmd.CommandText = "DELETE FROM Historie WHERE Nr NOT IN (SELECT Nr FROM Historie ORDER BY Zeit DESC LIMIT 10)";
                cmd.ExecuteNonQuery();
            }
            t.Commit();
        }

        /// <summary>
        /// Deletes every history row in autocommit mode, without a transaction.
        /// </summary>
        public static void LeereHistorie()
        {
            using var conn = Oeffne();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Historie";
            cmd.ExecuteNonQuery();
        }

        public static List<HistorienEintrag> LadeHistorie()
        {
            var liste = new List<HistorienEintrag>();
            using var conn = Oeffne();
            using var cmd = conn.CreateCommand();
            // The LIMIT repeats the ten-entry bound even though MerkeAlarm already prunes, and
            // newest entries come first.
            cmd.CommandText = "SELECT Nr, Zeit, Fahrzeug, Stichwort, Ortsteil, Strasse FROM Historie ORDER BY Zeit DESC LIMIT 10";
            using var leser = cmd.ExecuteReader();
            while (leser.Read())
            {
                // Rows whose time text does not match the storage format exactly are left out of
                // the result.
                if (DateTime.TryParseExact(leser.GetString(1), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var zeit))
                    liste.Add(new HistorienEintrag
                    {
                        Nr = leser.GetInt32(0), Zeit = zeit, Fahrzeug = leser.GetString(2),
                        Stichwort = leser.GetString(3), Ortsteil = leser.GetString(4), Strasse = leser.GetString(5),
                    });
            }
            return liste;
        }

        // --- AAO-Regeln (Stärke je Stichwort) ------------------------------------

        public static List<AaoRegel> LadeAao()
        {
            var liste = new List<AaoRegel>();
            using var conn = Oeffne();
            using var cmd = conn.CreateCommand();
            // Rules are grouped by keyword, and within one keyword they keep the order in which
            // SpeichereAao wrote them.
            cmd.CommandText = "SELECT Stichwort, Art, Kategorie, Anzahl, WacheId FROM Aao ORDER BY Stichwort, Reihenfolge, Id";
            using var leser = cmd.ExecuteReader();
            while (leser.Read())
            {
                // A stored Art of 1 maps to Wache and every other value to Fahrzeugtyp;
                // Anzahl is raised to at least 1, so a stored 0 or negative count loads as 1; a
                // NULL WacheId becomes null.
                liste.Add(new AaoRegel
                {
                    Stichwort = leser.GetString(0),
                    Art = leser.GetInt32(1) == 1 ? AaoArt.Wache : AaoArt.Fahrzeugtyp,
                    Kategorie = leser.GetString(2),
                    Anzahl = Math.Max(1, leser.GetInt32(3)),
                    WacheId = leser.IsDBNull(4) ? null : leser.GetInt32(4),
                });
            }
            return liste;
        }

        /// <summary>
        /// Replaces all dispatch rules in one transaction; Reihenfolge follows the enumeration
        /// order of the passed list, counted across all keywords.
        /// </summary>
        public static void SpeichereAao(IEnumerable<AaoRegel> regeln)
        {
            using var conn = Oeffne();
            using var t = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = t;
                cmd.CommandText = "DELETE FROM Aao";
                cmd.ExecuteNonQuery();
            }
            int r = 0;
            foreach (var x in regeln)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = t;
                cmd.CommandText = "INSERT INTO Aao (Stichwort, Art, Kategorie, Anzahl, WacheId, Reihenfolge) VALUES ($s, $a, $k, $n, $w, $r)";
                cmd.Parameters.AddWithValue("$s", x.Stichwort);
                cmd.Parameters.AddWithValue("$a", (int)x.Art);
                cmd.Parameters.AddWithValue("$k", x.Kategorie);
                cmd.Parameters.AddWithValue("$n", x.Anzahl);
                // A null WacheId is written as SQL NULL, which LadeAao reads back as null.
                cmd.Parameters.AddWithValue("$w", x.WacheId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$r", r++);
                cmd.ExecuteNonQuery();
            }
            t.Commit();
        }

        /// <summary>Kleine Zahlen-Helfer (kulturinvariant).</summary>
        public static string Zahl(double? d) => d?.ToString(CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// Parses with a dot as the decimal point; "52.5" gives 52.5, while "52,5" or an empty
        /// string gives null, because NumberStyles.Float does not allow group separators.
        /// </summary>
        public static double? Zahl(string s)
            => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }
}
