using System;
using System.IO;
using System.Text;

namespace QUATEVIA.API.PP.UTILS
{
	/// <summary>
	/// Conversion d'un fichier texte de tout encodage en ANSI (Windows-1252)
	/// </summary>
	public class Any2ansi
	{
		/// <summary>
		/// Convertit un fichier en ANSI, un octet par caractère, et écarte les lignes hors longueur
		/// </summary>
		/// <remarks>Un BOM décide de l'encodage lu (UTF-8, UTF-16) ; sans BOM, UTF-8 si les octets en sont, sinon ANSI</remarks>
		/// <param name="sFicEnt">Le fichier à convertir</param>
		/// <param name="sFicSor">Le fichier ANSI produit</param>
		/// <param name="sFicLog">Le fichier des lignes rejetées, avec leur numéro</param>
		/// <param name="bNettoyer">Retirer les lignes vides</param>
		/// <param name="iLgMin">La longueur minimale d'une ligne</param>
		/// <param name="iLgMax">La longueur maximale d'une ligne</param>
		/// <param name="lNbLigTot">Le nombre de lignes lues</param>
		/// <param name="lNbLigRej">Le nombre de lignes rejetées pour leur longueur</param>
		/// <param name="lNbLigNett">Le nombre de lignes vides retirées</param>
		/// <returns>0, ou 1 si un fichier ne peut être lu ou écrit</returns>
		public int any2ansi(string sFicEnt, string sFicSor, string sFicLog, bool bNettoyer, int iLgMin, int iLgMax, ref long lNbLigTot, ref long lNbLigRej, ref long lNbLigNett)
		{
			try
			{
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
				var oAnsi = Encoding.GetEncoding(1252);
				var oEntree = oAnsi;
				try
				{
					// The strict decoder throws on any invalid UTF-8 sequence, so only a file that
					// decodes in full is read as UTF-8. Pure ASCII also passes.
					new UTF8Encoding(false, true).GetString(File.ReadAllBytes(sFicEnt));
					oEntree = Encoding.UTF8;
				}
				catch (DecoderFallbackException)
				{
				}

				// A byte order mark still overrides the encoding chosen above.
				using(var oLecteur = new StreamReader(sFicEnt, oEntree, true))
				using(var oSortie = new StreamWriter(sFicSor, false, oAnsi))
				using(var oLog = new StreamWriter(sFicLog, false, oAnsi))
				{
					string sLigne;
					while((sLigne = oLecteur.ReadLine()) != null)
					{
						// The counters are added to and never reset, so the caller starts them at
						// zero.
						lNbLigTot++;
						if(bNettoyer && sLigne.Trim().Length == 0)
						{
							lNbLigNett++;
						}
						else if(sLigne.Length < iLgMin || sLigne.Length > iLgMax)
						{
							lNbLigRej++;
							oLog.WriteLine("Ligne {0} : longueur {1} : {2}", lNbLigTot, sLigne.Length, sLigne);
						}
						else
						{
							oSortie.WriteLine(sLigne);
						}
					}
				}
				return 0;
			}
			catch
			{
				// Any exception, such as a missing or locked file, gives 1. The counters and the
				// output files keep whatever was reached before it.
				return 1;
			}
		}
	}
}
