// Stand-in du fournisseur OLE DB Jet (Microsoft Access), qui ne tourne pas ici :
// la base est le fichier SQLite nommé par Data Source (Microsoft.Data.Sqlite), le dialecte
// SQL de Jet y est traduit et l'import des fichiers texte délimités est refait comme Jet le fait.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Connexion à la base : le fichier SQLite nommé par Data Source, créé s'il manque
    /// </summary>
    public class OleDbConnection : IDisposable
    {
        internal readonly SqliteConnection oSqlite;

        public OleDbConnection(string sCnxString)
        {
            var oChaine = new DbConnectionStringBuilder { ConnectionString = sCnxString };
            oSqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = (string)oChaine["Data Source"] }.ToString());
            // Les fonctions de Jet ; NULL en entrée donne NULL en sortie
            oSqlite.CreateFunction("LEFT", (object v, long n) => Texte(v)?.Substring(0, (int)Math.Min(n, Texte(v).Length)));
            oSqlite.CreateFunction("RIGHT", (object v, long n) => Texte(v)?.Substring((int)Math.Max(0, Texte(v).Length - n)));
            oSqlite.CreateFunction("MID", (object v, long d, long l) => Texte(v)?.Substring((int)Math.Min(d - 1, Texte(v).Length), (int)Math.Min(l, Math.Max(0, Texte(v).Length - d + 1))));
            oSqlite.CreateFunction("INSTR", (long d, object v, object c) => Texte(v) == null || Texte(c) == null ? null : (object)(long)(Texte(v).IndexOf(Texte(c), (int)Math.Min(d - 1, Texte(v).Length), StringComparison.Ordinal) + 1));
            oSqlite.CreateFunction("ISNUMERIC", (object v) => double.TryParse(Texte(v), NumberStyles.Float, CultureInfo.InvariantCulture, out _));
            // Only the dd/MM/yyyy form counts as a date here, whereas Jet's IsDate also accepts
            // other date layouts.
            oSqlite.CreateFunction("ISDATE", (object v) => DateTime.TryParseExact(Texte(v), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _));
            oSqlite.CreateFunction("CLNG", (object v) => Texte(v) == null ? null : (object)(long)Math.Round(double.Parse(Texte(v), NumberStyles.Float, CultureInfo.InvariantCulture)));
            // Returns a whole number of days since 1 January of year 1 rather than a Date value as
            // Jet's CVDate does; for example, 02/01/0001 gives 1.
            oSqlite.CreateFunction("CVDATE", (object v) => Texte(v) == null ? null : (object)(DateTime.ParseExact(Texte(v), "dd/MM/yyyy", CultureInfo.InvariantCulture).Ticks / TimeSpan.TicksPerDay));
        }

        private static string Texte(object v) => v == null || v is DBNull ? null : Convert.ToString(v, CultureInfo.InvariantCulture);

        public void Open() => oSqlite.Open();

        public void Close() => oSqlite.Close();

        public void Dispose() => oSqlite.Dispose();
    }

    /// <summary>
    /// Commande SQL écrite dans le dialecte de Jet
    /// </summary>
    public class OleDbCommand : IDisposable
    {
        private static readonly Regex rxImport = new Regex(@"^SELECT \* INTO (\w+) FROM (?:\[Text;Database=(.*?);.*\]\.\[(.*)\]|OPENROWSET\('[^']*','Text;Database=(.*?);','SELECT \* FROM (.*)'\))$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly OleDbConnection oConnexion;
        private readonly SqliteCommand oSqliteCmd;

        public string CommandText { get; set; }

        public int CommandTimeout { get; set; } = 30;

        public OleDbCommand(string sRequete, OleDbConnection oCnx)
        {
            CommandText = sRequete;
            oConnexion = oCnx;
            oSqliteCmd = oCnx.oSqlite.CreateCommand();
        }

        public int ExecuteNonQuery()
        {
            var oImport = rxImport.Match(CommandText);
            if (!oImport.Success)
            {
                return Preparer().ExecuteNonQuery();
            }
            if (oImport.Groups[2].Success)
            {
                return ImporterTexte(oImport.Groups[1].Value, oImport.Groups[2].Value, Path.Join(oImport.Groups[2].Value, oImport.Groups[3].Value));
            }
            return ImporterTexte(oImport.Groups[1].Value, oImport.Groups[4].Value, Path.Join(oImport.Groups[4].Value, oImport.Groups[5].Value));
        }

        public object ExecuteScalar() => Preparer().ExecuteScalar();

        public OleDbDataReader ExecuteReader() => new OleDbDataReader(Preparer().ExecuteReader());

        public void Dispose() => oSqliteCmd.Dispose();

        internal SqliteCommand Preparer()
        {
            oSqliteCmd.CommandText = Traduire(CommandText);
            oSqliteCmd.CommandTimeout = CommandTimeout;
            return oSqliteCmd;
        }

        /// <summary>
        /// Traduit le dialecte de Jet dans celui de SQLite
        /// </summary>
        private static string Traduire(string sJet)
        {
            // Le + de Jet joint du texte : || hors des chaînes littérales
            var sSql = new StringBuilder();
            bool bLitteral = false;
            foreach (char c in sJet)
            {
                bLitteral ^= c == '\'';
                // Every + outside a literal becomes ||, so adding two numbers concatenates them
                // here, unlike Jet, where + adds numbers.
                sSql.Append(c == '+' && !bLitteral ? "||" : c.ToString());
            }
            string sTrad = Regex.Replace(sSql.ToString(), @"DELETE\s*\*\s*FROM", "DELETE FROM", RegexOptions.IgnoreCase);
            sTrad = Regex.Replace(sTrad, @"\s*WITH\s+IGNORE\s+NULL", "", RegexOptions.IgnoreCase);
            return Regex.Replace(sTrad, @"\b(LEFT|RIGHT|MID)\$\(", "$1(", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Importe un fichier texte délimité dans une nouvelle table, comme le pilote texte de Jet :
        /// en-tête, séparateur et colonnes lus dans la section [fichier] de schema.ini
        /// </summary>
        private int ImporterTexte(string sTable, string sRep, string sFichier)
        {
            var dSection = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string sIni = Path.Combine(sRep, "schema.ini");
            string sSection = null;
            foreach (string sLigne in File.Exists(sIni) ? File.ReadAllLines(sIni) : new string[0])
            {
                int iEgal = sLigne.IndexOf('=');
                if (sLigne.TrimStart().StartsWith("["))
                    sSection = sLigne.Trim().Trim('[', ']');
                else if (iEgal > 0 && string.Equals(sSection, Path.GetFileName(sFichier), StringComparison.OrdinalIgnoreCase))
                    dSection[sLigne.Substring(0, iEgal).Trim()] = sLigne.Substring(iEgal + 1).Trim();
            }

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var lLignes = File.ReadAllLines(sFichier, Encoding.GetEncoding(1252)).ToList();
            if (dSection.TryGetValue("ColNameHeader", out string sEntete) && bool.Parse(sEntete))
                lLignes.RemoveAt(0);
            var oFormat = Regex.Match(dSection.GetValueOrDefault("Format", ""), @"Delimited\((.)\)");
            char cSep = oFormat.Success ? oFormat.Groups[1].Value[0] : ',';

            var lColonnes = new List<string>();
            for (int i = 1; dSection.TryGetValue("Col" + i, out string sCol); i++)
                lColonnes.Add(Regex.Replace(sCol, @"^(\S+)", "[$1]"));
            // With no ColN entries the columns are named F1, F2 and so on, even when a header line
            // was removed, whereas Jet would take the names from that header.
            if (lColonnes.Count == 0)
                lColonnes.AddRange(Enumerable.Range(1, lLignes.Select(l => l.Split(cSep).Length).DefaultIfEmpty(1).Max()).Select(i => "F" + i));

            using (var oTransac = oConnexion.oSqlite.BeginTransaction())
            {
                oSqliteCmd.Transaction = oTransac;
                oSqliteCmd.CommandText = "CREATE TABLE [" + sTable + "] (" + string.Join(",", lColonnes) + ")";
                oSqliteCmd.ExecuteNonQuery();
                oSqliteCmd.CommandText = "INSERT INTO [" + sTable + "] VALUES (" + string.Join(",", lColonnes.Select((c, i) => "$p" + i)) + ")";
                foreach (string sLigne in lLignes)
                {
                    // Fields are cut at every separator with no handling of quoted text, unlike
                    // Jet's text driver, which accepts a double-quote delimiter around a field.
                    string[] tChamps = sLigne.Split(cSep);
                    oSqliteCmd.Parameters.Clear();
                    for (int i = 0; i < lColonnes.Count; i++)
                        oSqliteCmd.Parameters.AddWithValue("$p" + i, i < tChamps.Length && tChamps[i].Length > 0 ? tChamps[i] : DBNull.Value);
                    oSqliteCmd.ExecuteNonQuery();
                }
                oTransac.Commit();
            }
            return lLignes.Count;
        }
    }

    /// <summary>
    /// Lecture en avant des lignes d'une requête
    /// </summary>
    public class OleDbDataReader
    {
        private readonly SqliteDataReader oLecteur;

        internal OleDbDataReader(SqliteDataReader oSqliteLecteur)
        {
            oLecteur = oSqliteLecteur;
        }

        public bool Read() => oLecteur.Read();

        public object this[string sColonne] => oLecteur[sColonne];

        public void Close() => oLecteur.Dispose();
    }

    /// <summary>
    /// Remplit un DataSet en mode déconnecté
    /// </summary>
    public class OleDbDataAdapter : IDisposable
    {
        private readonly OleDbConnection oConnexion;
        private readonly OleDbCommand oCommande;

        public OleDbDataAdapter(string sRequete, string sCnxString)
        {
            oConnexion = new OleDbConnection(sCnxString);
            oCommande = new OleDbCommand(sRequete, oConnexion);
        }

        public int Fill(DataSet dsDataSet, string sNomTable)
        {
            oConnexion.Open();
            try
            {
                // Tables.Add throws if the DataSet already holds a table of that name, and every
                // column is typed object. The real adapter fills an existing table and types
                // columns from the data.
                var oTable = dsDataSet.Tables.Add(sNomTable);
                var oLecteur = oCommande.Preparer().ExecuteReader();
                for (int i = 0; i < oLecteur.FieldCount; i++)
                    oTable.Columns.Add(oLecteur.GetName(i), typeof(object));
                while (oLecteur.Read())
                {
                    var tValeurs = new object[oLecteur.FieldCount];
                    oLecteur.GetValues(tValeurs);
                    oTable.Rows.Add(tValeurs);
                }
                oLecteur.Dispose();
                return oTable.Rows.Count;
            }
            finally
            {
                oConnexion.Close();
            }
        }

        public void Dispose()
        {
            oCommande.Dispose();
            oConnexion.Dispose();
        }
    }
}
