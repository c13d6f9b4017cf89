/*
 * Converts two fixed-format input files into Access tables through a native conversion routine and
 * the AccesBD helper, then derives a per-sequence medication export text file and a log of the
 * rejected records. CreerTabCor imports the correspondence file and builds NOSEJ_NOSEQ (stay,
 * sequence and entry date). tt_MED later joins the medication records against that table, so
 * CreerTabCor has to run first on the same database. Both methods delete their previous output
 * files, check the inputs, convert, import and then run a fixed chain of SQL statements. Each one
 * reports the step where it stopped as an integer code, with 0 for success.
 */
using System;
using System.IO;
using System.Text;
using System.Data.OleDb;
using System.Runtime.InteropServices;
using QUATEVIA.API.PP.UTILS;
using QUATEVIA.API.PP.UTILS.BD;

namespace Quatevia.Pmsi.Paprica.Libttficpat
{
    public class CFichComp
    {
        /// <summary>
        /// Native export from the any2csv library, with strings marshalled as ANSI and the cdecl
        /// convention. The calls below treat a non-zero return as a failed conversion, and they
        /// then import the output file name combined with the output directory.
        /// </summary>
        [DllImport("any2csv", EntryPoint = "any2csvcpt", 
                   CharSet = CharSet.Ansi, 
                   CallingConvention = CallingConvention.Cdecl)]
      private static extern int any2csvcpt(string sNomFicEnt, string sFicOut, string sNomRepOut, string sFic_Fmt);
        
        /// <summary>
        /// Connection string kept from the constructor and handed to each new AccesBD and to the
        /// reader connection in tt_MED.
        /// </summary>
        private string sCnx;

        /// <summary>
        /// Longueur d'un enregistrement médicament = 92
        /// </summary>
        private const int LG_MED = 92;

        
        public CFichComp(string sCnxStr)
        {
            sCnx = sCnxStr;
        }
        
        /// <summary>
        /// Returns false only if a delete throws, for example on a locked file or a missing
        /// directory; File.Delete does nothing when the file itself is absent.
        /// </summary>
        private static bool nettoyer_tt_TabCor(string sRepOut)
        {
            //-----------------------------------------------------------------
            // On va nettoyer tous les fichiers complémentaires qui existent
            //-----------------------------------------------------------------
            try
            {
                File.Delete(Path.Combine(sRepOut, "tabcor.txt"));
                File.Delete(Path.Combine(sRepOut, "tabcor.log.txt"));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same rule as nettoyer_tt_TabCor, applied to the four intermediate files of tt_MED.
        /// </summary>
        private static bool nettoyer_tt_MED(string sRepOut)
        {
            //-----------------------------------------------------------------
            // On va nettoyer tous les fichiers complémentaires qui existent
            //-----------------------------------------------------------------
            try
            {
                File.Delete(Path.Combine(sRepOut, "med_ansi.txt"));
                File.Delete(Path.Combine(sRepOut, "med_ansi.log.txt"));
                File.Delete(Path.Combine(sRepOut, "med_pat.txt"));
                File.Delete(Path.Combine(sRepOut, "med_pat.log.txt"));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Return codes: 7 cleanup failed, 1 input file missing, 2 format file missing, 4
        /// conversion failed, 5 import failed, 0 done. The steps after the import are not checked.
        /// </summary>
        public int CreerTabCor(string NomFic, string sFicFmt, string sRepOut)
        {
            //-----------------------------------------------------------------
            // On va nettoyer tous les fichiers complémentaires qui existent
            //-----------------------------------------------------------------
            if (!nettoyer_tt_TabCor(sRepOut)) 
            {
                // Cleanup runs before the input checks, so old output is removed even when the
                // call later returns 1 or 2.
                return 7;
            }

            //---------------------------------------
            //on controle l'existence des intrants
            //--------------------------------------
            if (!File.Exists(NomFic)) {
            	return 1;
            }
            
            if (!File.Exists(sFicFmt)) {
            	return 2;
            }
            
            // Conversion des fichiers
            if (any2csvcpt(NomFic, "tabcor.txt", sRepOut, sFicFmt)  != 0) {
            	return 4;
            }
            
            // On stocke les données en table Access
            var oBD = new AccesBD(sCnx);
            // Import type 1 drops TABCOR and recreates it with SELECT INTO over the text file in
            // sRepOut.
            if (!oBD.ImporterFichier(Path.Combine(sRepOut, "tabcor.txt"),"TABCOR",1))
            {
                return 5;
            }

            // on cree une table vide pour la sortie
            oBD.doREQ_ACT("DROP TABLE NOSEJ_NOSEQ");
            // doREQ_ACT catches every error and returns false. Its result is ignored here, so a
            // failing DROP (table absent) or a failing CREATE does not stop the sequence.
            oBD.doREQ_ACT("CREATE TABLE NOSEJ_NOSEQ (NOSEJ TEXT(20),NOSEQ TEXT(5),DATENT TEXT(10),CPTENR TEXT(10))");
            // Expects TABCOR to expose columns named NOSEJ, NOSEQ, DATENT and CPTENR.
            oBD.doREQ_ACT("INSERT INTO NOSEJ_NOSEQ (NOSEJ,NOSEQ,DATENT,CPTENR) SELECT NOSEJ,NOSEQ,DATENT,CPTENR FROM TABCOR");
            oBD.doREQ_ACT("CREATE INDEX idx1 ON NOSEJ_NOSEQ(NOSEJ) WITH IGNORE NULL");
            oBD.doREQ_ACT("CREATE INDEX idx2 ON NOSEJ_NOSEQ(NOSEQ) WITH IGNORE NULL");
            oBD.doREQ_ACT("CREATE INDEX idx3 ON NOSEJ_NOSEQ(DATENT) WITH IGNORE NULL");
            oBD.doREQ_ACT("CREATE INDEX idx4 ON NOSEJ_NOSEQ(CPTENR) WITH IGNORE NULL");
            // Left-pads DATENT to 8 characters, e.g. "1234567" becomes "01234567". The next update
            // cuts it into "01/23/4567", i.e. ddmmyyyy read as dd/mm/yyyy.
            oBD.doREQ_ACT("UPDATE NOSEJ_NOSEQ SET DATENT=RIGHT$('00000000'+DATENT,8)");
            oBD.doREQ_ACT("UPDATE NOSEJ_NOSEQ SET DATENT= LEFT$(DATENT,2)+'/'+MID$(DATENT,3,2)+'/'+RIGHT$(DATENT,4)");
            // Any value that is still not a valid date gets a fixed fallback, so every row holds a
            // parsable DATENT for the later CLNG and CVDate conversions in tt_MED.
            oBD.doREQ_ACT("UPDATE NOSEJ_NOSEQ SET DATENT='01/01/2053' WHERE NOT ISDATE(DATENT)");
			
            return 0;
        }//fin de la fonction public int CreerTabCor(string NomFic, string sFicFmt, 
        // string sRepOut)
        
        /// <summary>
        /// Traiter le fichier des médicaments administrées au patient
        /// </summary>
        /// <param name="sFINESS">Le FINESS de l'établissement</param>
        /// <param name="sAnnee">L'année de traitement</param>
        /// <param name="Periode">La période de traitement</param>
        /// <param name="cheminFichierMedicaments">Le chemin vers le fichier des médicaments facturés au patient</param>
        /// <param name="sFicFmt">Le FMT</param>
        /// <param name="sRepOut">Le répertoire de sortie</param>
        /// <returns> Un chiffre de -1 à 7 pour donner les erreurs</returns>
        public int tt_MED(string sFINESS, string sAnnee, string Periode, string cheminFichierMedicaments,string sFicFmt, string sRepOut)
        {
            // Line counters filled through ref parameters by any2ansi.
            long lNbLigTot = 0;
            long lNbLigRej = 0;
            long lNbLigNett = 0;
            bool bOk = false;
            var oConvert = new Any2ansi();
            
            // On va nettoyer tous les fichiers complémentaires qui existent
            if (!nettoyer_tt_MED(sRepOut))
            {
                return 7;
            }
            
            if(File.Exists(cheminFichierMedicaments)==false)
            	return 1;
            	
            if(File.Exists(sFicFmt)==false)
            	return 2;
            
            // Converts the raw medication file to med_ansi.txt and its log, passing LG_MED as both
            // length arguments. A non-zero return gives code 3.
            if(oConvert.any2ansi(cheminFichierMedicaments, Path.Combine(sRepOut, "med_ansi.txt"), Path.Combine(sRepOut, "med_ansi.log.txt"), 
              true, LG_MED, LG_MED,ref lNbLigTot, ref lNbLigRej, ref lNbLigNett)!=0)
            	return 3;
            
            // When rejected plus cleaned lines equal the total, no usable line is left and -1 is
            // returned before any database work.
            if(lNbLigRej + lNbLigNett == lNbLigTot) {
            	return -1;
            }
            
            if(any2csvcpt(Path.Combine(sRepOut, "med_ansi.txt"), "med_pat.txt", sRepOut, sFicFmt)!=0)
            	return 4;
            
            AccesBD oBD = new AccesBD(sCnx);
            
            // on lit le nouveau fichier texte pour l'importer
            if (!oBD.ImporterFichier(Path.Combine(sRepOut, "med_pat.txt"), "MED_PAT",1))
            {
                return 5;
            }

            oBD.doREQ_ACT("DROP TABLE MED_PAT_EXP");
            // Working copy that the filters below narrow down; MED_PAT keeps every imported row
            // for the final log.
            oBD.doREQ_ACT("CREATE TABLE MED_PAT_EXP(CPTENR TEXT(10),FINESS TEXT(9),TYPEPREST TEXT(2),ADMNOSEJ TEXT(20),NORUM TEXT(10),DATEDEB TEXT(10), DATEFIN TEXT(10),CODEUCD TEXT(15),NOMBRE TEXT(10),MONTANT TEXT(10))");
            oBD.doREQ_ACT("CREATE INDEX idx_med_1 ON MED_PAT(NOMBRE) WITH IGNORE NULL");
            oBD.doREQ_ACT("CREATE INDEX idx_med_11 ON MED_PAT(MONTANT) WITH IGNORE NULL");
            
            // Copies only rows where both NOMBRE and MONTANT are numeric and contain neither '.'
            // nor ',', so decimal or non-numeric quantities and amounts are left out.
            oBD.doREQ_ACT("INSERT INTO MED_PAT_EXP SELECT * FROM MED_PAT WHERE INSTR(1,NOMBRE,'.')=0 AND INSTR(1,NOMBRE,',')=0 AND ISNUMERIC(NOMBRE) AND INSTR(1,MONTANT,'.')=0 AND INSTR(1,MONTANT,',')=0 AND ISNUMERIC(MONTANT)");
            oBD.doREQ_ACT("CREATE INDEX idx_med_2 ON MED_PAT_EXP(FINESS) WITH IGNORE NULL");
            oBD.doREQ_ACT("CREATE INDEX idx_med_21 ON MED_PAT_EXP(CPTENR) WITH IGNORE NULL");
            oBD.doREQ_ACT("CREATE INDEX idx_med_22 ON MED_PAT_EXP(ADMNOSEJ) WITH IGNORE NULL");
            oBD.doREQ_ACT("CREATE INDEX idx_med_23 ON MED_PAT_EXP(DATEDEB) WITH IGNORE NULL");
            // Quotes in the FINESS are doubled to stay inside the SQL literal, and a null FINESS
            // compares as an empty string.
            oBD.doREQ_ACT("DELETE * FROM MED_PAT_EXP WHERE FINESS<>'" + (sFINESS ?? string.Empty).Replace("'", "''") + "'");
            oBD.doREQ_ACT("DELETE * FROM MED_PAT_EXP WHERE TYPEPREST<>'01'");
            
            // Missing start dates get a sentinel value. After the padding and slicing below it
            // reads '01/05/1968', and the date-based deletes skip that value.
            oBD.doREQ_ACT("UPDATE MED_PAT_EXP SET DATEDEB='01051968' WHERE DATEDEB IS NULL");
            oBD.doREQ_ACT("UPDATE MED_PAT_EXP SET DATEDEB=RIGHT$('00000000'+DATEDEB,8)");
            oBD.doREQ_ACT("UPDATE MED_PAT_EXP SET DATEDEB= LEFT$(DATEDEB,2)+'/'+MID$(DATEDEB,3,2)+'/'+RIGHT$(DATEDEB,4)");
            // Invalid dates also fall back to the sentinel, so they are kept rather than removed
            // by the date filters.
            oBD.doREQ_ACT("UPDATE MED_PAT_EXP SET DATEDEB='01/05/1968' WHERE NOT ISDATE(DATEDEB)");
            
            // Traitement avec l'NOSEqUENCE et le periode.
            string[] sJourfin =  new string[12]{"0131", "0229", "0331","0430","0531","0630","0731","0831","0930","1031","1130","1231"};

            // Convert.ToInt32 throws on a non-numeric period. Period 13 is treated as 12, and any
            // other value outside 1..12 makes the array lookup throw.
            int iPeriode = Convert.ToInt32(Periode);
            if (iPeriode == 13) iPeriode= 12;
            // Builds a yyyymmdd bound. For example, period 3 appends "0331" to the year.
            string sDateFin = sAnnee + sJourfin[iPeriode - 1];
             
            string sReq1 = "DELETE * FROM MED_PAT_EXP WHERE (DATEDEB<>'01/05/1968') AND ";
            // Rearranges dd/mm/yyyy into yyyymmdd before the numeric comparison, which removes
            // records that start after the end of the period.
            sReq1 = sReq1 + " CLNG(RIGHT(DATEDEB,4) + MID(DATEDEB,4,2) + LEFT(DATEDEB,2) )>" + sDateFin;
            oBD.doREQ_ACT(sReq1);
            
            // On supprime toute administration de médicaments avant l'entrée.
            string sReq3 = "DELETE * FROM MED_PAT_EXP WHERE ADMNOSEJ IN ";
            // Removes every record of a stay as soon as one of its records has a start date before
            // the stay's DATENT in NOSEJ_NOSEQ.
            sReq3 = sReq3 + "(SELECT MED_PAT_EXP.ADMNOSEJ FROM MED_PAT_EXP INNER JOIN NOSEJ_NOSEQ on MED_PAT_EXP.ADMNOSEJ = NOSEJ_NOSEQ.NOSEJ ";
            sReq3 = sReq3 + "WHERE (CLNG(RIGHT(DATEDEB,4) + MID(DATEDEB,4,2) + LEFT(DATEDEB,2)) < CLNG(RIGHT(DATENT,4) + MID(DATENT,4,2) + LEFT(DATENT,2)) ";
            sReq3 = sReq3 + "AND DATEDEB<>'01/05/1968'))";
            oBD.doREQ_ACT(sReq3);
            
             
            //********************************************************************
	         oBD.doREQ_ACT("DROP TABLE MED_PAT_SUM");
	         // NOMBRE and MONTANT become DOUBLE here, converted from the text columns that passed
	         // the numeric filter.
	         oBD.doREQ_ACT("CREATE TABLE MED_PAT_SUM (FINESS TEXT(9),ADMNOSEJ TEXT(20),CODEUCD TEXT(15),NOMBRE DOUBLE,DATEDEB TEXT(10),MONTANT DOUBLE)");
	         oBD.doREQ_ACT("INSERT INTO  MED_PAT_SUM SELECT MED_PAT_EXP.FINESS, MED_PAT_EXP.ADMNOSEJ, MED_PAT_EXP.CODEUCD, MED_PAT_EXP.NOMBRE, MED_PAT_EXP.DATEDEB, MED_PAT_EXP.MONTANT " +
				                       "FROM MED_PAT_EXP ORDER BY MED_PAT_EXP.FINESS, MED_PAT_EXP.ADMNOSEJ, MED_PAT_EXP.CODEUCD");
	         oBD.doREQ_ACT("CREATE INDEX idx_med_24 ON MED_PAT_SUM(ADMNOSEJ) WITH IGNORE NULL");
	         
	         // on cree une table vide pour la sortie
	         oBD.doREQ_ACT("DROP TABLE EXP_MED");
	         // Output table with one row per matching record, where NBRSS is always set to 1.
	         oBD.doREQ_ACT("CREATE TABLE EXP_MED (FINESS TEXT(9),NOSEQ TEXT(5),CODEUCD TEXT(15),NBRSS INTEGER,NOMBRE DOUBLE,MONTANT DOUBLE,MOIS TEXT(2),DELAI INTEGER)");
	         // MOIS is the mm part of DATEDEB. DELAI is the day count from the stay's entry date
	         // to DATEDEB, stored in an INTEGER column. The inner join drops records whose stay
	         // has no sequence.
	         oBD.doREQ_ACT("INSERT INTO EXP_MED (FINESS,NOSEQ,CODEUCD,NBRSS,NOMBRE,MONTANT,MOIS,DELAI) " +
	                      " SELECT MED_PAT_SUM.FINESS, NOSEJ_NOSEQ.NOSEQ, MED_PAT_SUM.CODEUCD, 1, MED_PAT_SUM.NOMBRE, MED_PAT_SUM.MONTANT, Mid$(MED_PAT_SUM.DATEDEB,4,2) AS MOIS, " + 
	                      " CVDate(MED_PAT_SUM.DATEDEB)-CVDate(NOSEJ_NOSEQ.DATENT) AS DELAI " +
	                      " FROM MED_PAT_SUM INNER JOIN NOSEJ_NOSEQ ON MED_PAT_SUM.ADMNOSEJ = NOSEJ_NOSEQ.NOSEJ");
	         oBD.doREQ_ACT("CREATE INDEX idx_med_3 ON EXP_MED(NOMBRE) WITH IGNORE NULL");
	         oBD.doREQ_ACT("CREATE INDEX idx_med_31 ON EXP_MED(MONTANT) WITH IGNORE NULL");
	         oBD.doREQ_ACT("CREATE INDEX idx_med_4 ON EXP_MED(DELAI) WITH IGNORE NULL");
	         oBD.doREQ_ACT("CREATE INDEX idx_med_5 ON EXP_MED(NOSEQ) WITH IGNORE NULL");
	         // Caps both values at ten digits so they fit the 10-character fields of the export
	         // line.
	         oBD.doREQ_ACT("UPDATE EXP_MED SET NOMBRE=9999999999 WHERE NOMBRE>9999999999");
	         oBD.doREQ_ACT("UPDATE EXP_MED SET MONTANT=9999999999 WHERE MONTANT>9999999999");
	         // A negative delay blanks the month, and the writer below blanks the delay as well.
	         oBD.doREQ_ACT("UPDATE EXP_MED SET MOIS='  ' WHERE DELAI<0");
	         bOk = true;
            
            if (bOk)
            {
	          //********************************************************************
	
	          StreamWriter sortie1 = new StreamWriter(Path.Combine(sRepOut, "med_pat_exp.txt"),false, Encoding.Default);
	          // Ordering by NOSEQ sorts the export file by sequence number.
	          string sReq = "SELECT * FROM EXP_MED ORDER BY NOSEQ";
	
	          OleDbConnection oConnect = new OleDbConnection(sCnx);
	          OleDbCommand oCommand = new OleDbCommand(sReq, oConnect);
	          
	          oConnect.Open();
	          
	          // The same command and connection are reused for the log query after this reader is
	          // closed.
	          OleDbDataReader oRow = oCommand.ExecuteReader();
	
	          int iNb = 0;
	          
	          string sDelai = string.Empty;
	          string sMois = string.Empty;
	          int iDelai = -1;
	          
	          
	          while (oRow.Read())
	          {
	            iNb += 1;
	            // The delay is capped at 9999 so it fits four characters; e.g. 12 becomes "0012".
	            iDelai = Math.Min(9999, Convert.ToInt32(oRow["DELAI"]));
	            if(iDelai>=0)
	            {
	              sDelai = iDelai.ToString().PadLeft(4, '0');
	              sMois = oRow["MOIS"].ToString().PadLeft(2, '0');
	            }else{
	              sDelai="    ";
	              sMois="  ";
	            }
	            
	            // Fixed-width line: FINESS, literal "01", year (4), period (2), NOSEQ (10), NBRSS
	            // (6), CODEUCD right-padded (9), NOMBRE (10), MONTANT (10), month (2), delay (4).
	            // Padding never truncates, so longer values widen the line.
	            sortie1.WriteLine("{0}01{1}{2}{3}{4}{5}{6}{7}{8}{9}",
   		        sFINESS,
		        sAnnee.PadLeft(4, '0'),
		        Periode.PadLeft(2, '0'), 
		        oRow["NOSEQ"].ToString().PadLeft(10,'0'), 
		        oRow["NBRSS"].ToString().PadLeft(6,'0'),
		        oRow["CODEUCD"].ToString().PadRight(9,' '),
		        oRow["NOMBRE"].ToString().PadLeft(10, '0'),
		        oRow["MONTANT"].ToString().PadLeft(10, '0'),
		        sMois, sDelai
		        );
	          }// fin du while de sortie
	
	          oRow.Close();
	          sortie1.Close();
	
	          // An export with no rows is deleted rather than left empty.
	          if (iNb == 0)
	            File.Delete(Path.Combine(sRepOut, "med_pat_exp.txt"));
	
	          //---------------------------------------------- LOG
	          var sortie2 = new StreamWriter(Path.Combine(sRepOut, "med_pat.log.txt"), false, Encoding.Default);
	          AccesBD oBDLog = new AccesBD(sCnx);
	
	          // Deleting the working rows whose stay has no sequence makes the log query below
	          // list them together with the rows that the filters removed.
	          try
	          {
                // On efface toutes les lignes qui ne sont pas en table EXP_MED
                oBDLog.doREQ_ACT("DELETE * FROM  MED_PAT_EXP WHERE CPTENR  IN (SELECT MED_PAT_EXP.CPTENR " +
					              "FROM MED_PAT_EXP LEFT JOIN NOSEJ_NOSEQ ON MED_PAT_EXP.ADMNOSEJ = NOSEJ_NOSEQ.NOSEJ " +
					              "WHERE (((NOSEJ_NOSEQ.NOSEQ) Is Null)))");
                //****************************************************************
                sortie2.WriteLine("--------------------------------------------------------------------");
                sortie2.WriteLine("Enregistrements médicament non exportés");
                sortie2.WriteLine("--------------------------------------------------------------------");
                sortie2.WriteLine("FINESS;Num sej HAD;Code UCD;Nb UCD administrées;Montant;Date");

                // Lists every imported record whose CPTENR no longer appears in MED_PAT_EXP, i.e.
                // the records that were not exported.
                oCommand.CommandText = "SELECT * FROM  MED_PAT WHERE CPTENR NOT IN (SELECT med_PAT_EXP.CPTENR FROM MED_PAT_EXP)";
                oRow = oCommand.ExecuteReader();
                while (oRow.Read())
                {
                    sortie2.WriteLine("{0};{1};{2};{3};{4};{5}",
					                    oRow["FINESS"].ToString(), oRow["ADMNOSEJ"].ToString(),
					                    oRow["CODEUCD"].ToString(), oRow["NOMBRE"].ToString(),
                                        oRow["MONTANT"].ToString(), oRow["DATEDEB"].ToString());
                } //fin dla table pour le fichier de log

                return 0;
	          }
       		  catch (Exception)
	          {
	            // Code 6 covers only failures during the log phase; an exception earlier in the
	            // export propagates to the caller.
	            return 6;
	          }
	          finally
	          {
		        // The finally block closes the log file, the second reader, the command and the
		        // connection, whether the log phase returned 0 or 6.
		        sortie2.Close();
		        oRow.Close();
		        oCommand.Dispose();
		        oConnect.Close();
	          }
	        }//fin si bok
            return 0;
        }//fin tt_MED
    }//fin de la classe
}//fin du namespace
