using System;
using System.IO;
using System.Data;
using System.Data.OleDb;

namespace QUATEVIA.API.PP.UTILS.BD
{
   public class AccesBD{
		/// <summary>
		/// La chaîne de connection, Strictement privée
		/// </summary>
		private string sConnectionBase;
		
		/// <summary>
		/// Constructeur de la classe AccesBD
		/// </summary>
		/// <remarks>Précisez la chaîne de connection </remarks>
		/// <param name="sCnxString">La chaîne de connection ADO</param>
		public AccesBD(String sCnxString)
		{
			sConnectionBase = sCnxString;
		}
		
		/// <summary>
		/// Rempli un DataSet à partir d'une requête SQL 
		/// </summary>
		/// <remarks>Action en mode déconnectée</remarks>
		/// <param name="sRequete">La requête SQL à exécuter</param>
		/// <param name="sNomTable">Le nom de la table, pour accéder aux resultats du DataSet</param>
		/// <returns>Un objet DataSet</returns>
		/// <example>
		///		Ensemble_resultat = doREQ_SEL_DS( "SELECT * FROM ARTICLE","DATA_ARTICLE");
		///		MonDataGrid.DataSource = Ensemble_resultat ;
		///		MonDataGrid.DataMember = "DATA_ARTICLE";
		///		MonDataGrid.DataBind();
		///</example>
		public DataSet doREQ_SEL_DS(string sRequete, string sNomTable)
		{
			using(var oAdapter = new OleDbDataAdapter(sRequete, sConnectionBase))
			{
				var dsDataSet = new DataSet();
				// Fill opens and closes the connection itself.
				oAdapter.Fill(dsDataSet, sNomTable);
				return dsDataSet;
			}
		}
		
		/// <summary>
		/// Rempli un DataTable à partir d'une requête SQL 
		/// </summary>
		/// <remarks>Action en mode déconnectée</remarks>
		/// <param name="sRequete">La requête SQL à exécuter</param>
		/// <param name="sNomTable">Le nom de la table, pour accéder aux resultats du DataSet</param>
		/// <returns>Un objet DataTable</returns>
		public DataTable doREQ_SEL_DT(string sRequete, string sNomTable)
		{
			using(var oAdapter = new OleDbDataAdapter(sRequete, sConnectionBase))
			{
				var dsDataSet = new DataSet();
				oAdapter.Fill(dsDataSet, sNomTable);
				return dsDataSet.Tables[sNomTable];
			}
		}
		
		/// <summary>
		/// Execute une requête d'action
		/// </summary>
		/// <remarks>Requête d'écriture dans une base (INSERT, UPDATE...)</remarks>
		/// <param name="sRequete">Requête à exécuter</param>
		/// <returns>Retourne True si l'exécution est correcte</returns>
		public bool doREQ_ACT(string sRequete)
		{
			using(var cnx = new OleDbConnection(sConnectionBase))
			using(var cmdTransac = new OleDbCommand(sRequete, cnx))
			{
				try
				{
					// Zero means no time limit: a blocked command waits indefinitely.
					cmdTransac.CommandTimeout = 0;
					cnx.Open();
					cmdTransac.ExecuteNonQuery();
					return true;
				}
				catch
				{
					// Any failure, including the Open, is reported only as false.
					return false;
				}
				finally
				{
					cnx.Close();
				}
			}
		}
		
		/// <summary>
		/// Execute une requête de sélection
		/// </summary>
		/// <param name="sRequete">Requête à exécuter</param>
		/// <returns>Retourne la première valeur du résultat, null en cas d'erreur</returns>
		public virtual object doREQ_SEL(string sRequete)
		{
			using(var cnx = new OleDbConnection(sConnectionBase))
			using(var cmdTransac = new OleDbCommand(sRequete,cnx))
			{
				try
				{
					cmdTransac.CommandTimeout = 0;
					cnx.Open();
					return cmdTransac.ExecuteScalar();
				}
				catch
				{
					// ExecuteScalar also gives null when there are no rows, so null does not
					// always mean an error.
					return null;
				}
				finally
				{
					cnx.Close();
				}
			}
		}
		
		/// <summary>
		/// Importe un fichier texte dans une table
		/// </summary>
		/// <param name="sNomFichier">Le fichier à importer</param>
		/// <param name="sNomTable">La table de destination</param>
		/// <param name="iTypBD">Le type de base (1 ou 2)</param>
		/// <returns>Retourne True si l'éxécution est correcte</returns>
		public bool ImporterFichier(string sNomFichier, string sNomTable, int iTypBD)
		{
			var sReqImport="";
			var oFicInfo = new FileInfo(sNomFichier);
			
			switch(iTypBD)
			{
				case 1:
					// Jet text driver: the folder acts as the database and the file name as the
					// table; HDR=no reads the first line as data.
					sReqImport = "SELECT * INTO " + sNomTable + " FROM [Text;Database=" + oFicInfo.DirectoryName + ";HDR=no;FMT=Delimited].[" + oFicInfo.Name + "]";
					break;
				case 2:
					// OPENROWSET runs on the database server, so the directory must be reachable
					// from that server.
					sReqImport = "SELECT * INTO " + sNomTable + " FROM OPENROWSET('Microsoft.Jet.OLEDB.4.0','Text;Database=" + oFicInfo.DirectoryName + ";','SELECT * FROM " + oFicInfo.Name + "')";
					break;
				default:
					// Any other type returns before the DROP, so the table is left untouched.
					return false;
			}
			// on efface la table
			doREQ_ACT("DROP TABLE " + sNomTable);
			return doREQ_ACT(sReqImport);
		}
	}
}
