/*
 * Drives the form that creates, edits and duplicates a delivery note and deletes one still on
 * hold. The header goes to the BL table, the lines go to LIGNEBL, and validation posts stock
 * outflows to MVTSTOCK and PRODUIT.QSTOCK. The static entry points Nouveau, Modifie and Duplique
 * check rights and then open the form as a modal dialog, and Supprime works without opening it. On
 * Load, Initialisation reads the destinataire and, for an existing note, locks it and loads its
 * header and lines. Enregistre writes everything in one transaction; for a note being rebuilt it
 * first reverses the note's previous stock outflows. Each line's returned quantity limits how its
 * delivered quantity can be edited or the line deleted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;
using ZalriTix.Etats;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fenêtre <b>Fen_BL</b> : saisie d'un Bon de Livraison (mouvements de stock, retour, etc.).
/// </summary>
public class Fen_BL : FenPiece
{
	/// <summary>
	/// Serves as the grid column name and as the LIGNEBL field name, both when lines are read in
	/// RemplitLignes and when they are inserted in Enregistre.
	/// </summary>
	private const string ColRetour = "QRETOUR";
	/// <summary>
	/// Zero means creation. Otherwise it is the NUMBL key, which is used for the lock, for
	/// printing, for returns and for the rewrite.
	/// </summary>
	private readonly long _numBL;
	private readonly long _code;
	/// <summary>Bon de livraison dupliqué (0 s'il s'agit d'une création classique).</summary>
	private readonly long _source;
	/// <summary>
	/// True when the loaded note has ENATTENTE = 1. Such a note has never been destocked, and
	/// Enregistre always rebuilds it.
	/// </summary>
	private bool _enAttente;
	/// <summary>
	/// Set only after Verrous.Bloque succeeds, so the FormClosed handler releases only a lock that
	/// this window took.
	/// </summary>
	private bool _bloque;

	private readonly ChampSaisie SAIS_Destinataire, SAIS_ADRESSE, SAIS_CODPOS, SAIS_VILLE, SAI_Commentaire;
	private readonly ChampDate SAIS_DATEPC;
	private readonly Label LibNoPC, Etat;
	/// <summary>
	/// Initialisation shows or hides these buttons depending on whether the note is new, on hold or
	/// already validated.
	/// </summary>
	private readonly BoutonCampinGest BT_BLAttente, BTN_IMPRIMER, BT_RETOURBL, BT_ModifQRetour;

	/// <summary>Numéro de BL final, principalement utilisé après une duplication.</summary>
	public long NumBLEnregistre { get; private set; }

	/// <summary>
	/// The text number "BL" plus a counter. It stays empty until a note is loaded or a number is
	/// allocated during a first save.
	/// </summary>
	private string _numeroPiece = "";

	/// <param name="numBL">0 en création, sinon BL à modifier.</param>
	/// <param name="codeDestinataire">Destinataire du BL.</param>
	/// <param name="blADupliquer">BL dont les lignes sont reprises pour une duplication.</param>
	public Fen_BL(long numBL, long codeDestinataire, long blADupliquer = 0) : base("Bon de livraison", 1080, 690)
	{
		_numBL = numBL;
		_code = codeDestinataire;
		_source = blADupliquer;
		LibNoPC = new Label { Location = new Point(16, 40), Size = new Size(1040, 30), Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = Look.TexteTitre, UseMnemonic = false, BackColor = Look.Fond };
		Etat = new Label { Location = new Point(16, 70), Size = new Size(1040, 20), Font = Theme.Police, ForeColor = Theme.Gris, UseMnemonic = false, BackColor = Look.Fond };
		Controls.Add(LibNoPC);
		Controls.Add(Etat);

		// ----- En-tête : informations du destinataire -----
		var carte = Carte(16, 96, 1048, 128, AnchorStyles.Top | AnchorStyles.Left);
		// Local helper that builds a labelled input of the given position, width and maximum
		// length, and places it on the header card.
		ChampSaisie saisie(string lib, int x, int y, int l, int max, int largeurLibelle = 80)
		{
			var c = new ChampSaisie { Libelle = lib, LargeurLibelle = largeurLibelle, Location = new Point(x, y), Size = new Size(l, 28), MaxLength = max };
			carte.Controls.Add(c);
			return c;
		}
		SAIS_Destinataire = saisie("Nom", 12, 10, 460, 250, 80);
		SAIS_ADRESSE = saisie("Adresse", 12, 46, 460, 250, 80);
		SAIS_CODPOS = saisie("Code postal", 12, 82, 200, 10, 80);
		SAIS_VILLE = saisie("Ville", 222, 82, 250, 100, 40);
		SAIS_DATEPC = new ChampDate { Libelle = "Date", LargeurLibelle = 60, Location = new Point(500, 10), Size = new Size(200, 28) };
		carte.Controls.Add(SAIS_DATEPC);
		// Only date changes are wired here to mark the form as modified.
		SAIS_DATEPC.Modification += (_, __) => Modifiee = true;
		SAI_Commentaire = new ChampSaisie { Libelle = "Commentaire / référence", LibelleEnHaut = true, Location = new Point(720, 4), Size = new Size(312, 84), MaxLength = 1000, Multiligne = true };
		carte.Controls.Add(SAI_Commentaire);
		var bChampMetier = new BoutonCampinGest { Text = "Ajouter un texte métier...", Location = new Point(720, 94), Size = new Size(180, 24) };
		// The popup receives the current comment and returns the text that replaces it entirely.
		bChampMetier.Click += (_, __) => Protege(() => { SAI_Commentaire.Valeur = Popup_Commentaire.Ouvre(this, SAI_Commentaire.Valeur); FocusCB(); });
		carte.Controls.Add(bChampMetier);

		BandeauScan(16, 236, 1048);

		// Lignes du BL
		var carteTable = Carte(16, 292, 900, 330, AnchorStyles.Top | AnchorStyles.Left);
		ColonneTexte(ColRef, "Référence", 150, max: 50);
		ColonneTexte(ColLib, "Désignation", 0, max: 2000);
		ColonneZone();
		ColonneTexte(ColUnite, "Unité", 60, max: 3);
		ColonneNombre(ColQte, "Quantité", 90);
		ColonneNombre(ColRetour, "Q retour", 80, true);
		carteTable.Controls.Add(Table);

		// Une quantité livrée ne peut pas passer sous la quantité déjà retournée
		Table.CellValidating += Table_CellValidating;

		// Boutons d'action sur les lignes
		int yb = 292;
		// Stacks each line button in the right-hand column and moves down 36 px after each one.
		// The yb += 10 steps add gaps between groups, so buttons land at 292, 328, 364, then 410
		// after the gap.
		var boutonLigne = new Func<string, string, Action, BoutonCampinGest>((t, aide, a) =>
			{ var b = Bouton(t, 928, yb, 136, 30, aide, a, false, AnchorStyles.Top | AnchorStyles.Left); yb += 36; return b; });
		boutonLigne("▲  Monter", "Monter la ligne sélectionnée", () => Deplace(-1));
		boutonLigne("▼  Descendre", "Descendre la ligne sélectionnée", () => Deplace(1));
		boutonLigne("✕  Supprimer", "Supprimer la ligne sélectionnée", SupprimeLigne);
		yb += 10;
		boutonLigne("Voir le produit", "Fiche du produit de la ligne sélectionnée", VoirProduit);
		boutonLigne("En commande", "Commandes fournisseur en cours pour le produit de la ligne sélectionnée", ProduitEnCommande);
		yb += 10;
		// Kept in a field because Initialisation hides it on notes that are on hold or new.
		BT_ModifQRetour = boutonLigne("Modifier Q retour", "Corriger la quantité retournée du produit sélectionné", ModifQRetour);

		// Contrôles pied de fenêtre : imprimer + retour de BL à gauche / annuler + attente + valider à droite
		BTN_IMPRIMER = Bouton("Imprimer", 16, 640, 110, 34, "Imprimer le bon de livraison enregistré", () =>
		{
			// Printing uses _numBL and so reads the stored note; the user is warned when on-screen
			// changes would be missing from the print.
			if (Modifiee)
				Outils.Info("Les modifications ne sont pas encore enregistrées : c'est le bon de livraison enregistré qui sera imprimé.");
			ImpressionsStock.BL(this, _numBL);
		}, false, AnchorStyles.Top | AnchorStyles.Left);
		BT_RETOURBL = Bouton("Retour de BL", 134, 640, 130, 34, "Retour de marchandises de ce bon de livraison", RetourBL, false, AnchorStyles.Top | AnchorStyles.Left);
		Bouton("Annuler", 708, 640, 110, 34, "", Annule, false, AnchorStyles.Top | AnchorStyles.Left);
		// The hold path calls Enregistre(true), which saves lines but posts no stock movement.
		BT_BLAttente = Bouton("Mettre en attente", 826, 640, 130, 34, "", () => Enregistre(true), false, AnchorStyles.Top | AnchorStyles.Left);
		Bouton("Valider", 964, 640, 100, 34, "", () => Enregistre(false), true, AnchorStyles.Top | AnchorStyles.Left);

		FormClosed += (_, __) => { if (_bloque) Verrous.Debloque("BL", _numBL); };
		// Initialisation runs at Load, so any Close it calls ends the dialog before the user can
		// type anything.
		Load += (_, __) => Protege(Initialisation);
	}

	private void Initialisation()
	{
		// Without the destinataire row the form cannot fill its title or default address, so it
		// closes.
		DataRow dest = Bdd.LitRecherchePremier("DESTINATAIRE", "CODE", _code);
		if (dest == null)
		{
			Outils.Erreur("Impossible de se positionner sur le destinataire.");
			Close();
			return;
		}

		if (_numBL > 0)
		{
			DataRow bl = Bdd.LitRecherchePremier("BL", "NUMBL", _numBL);
			if (bl == null)
			{
				Outils.Info("Impossible de se positionner sur la pièce commerciale sélectionnée.");
				Close();
				return;
			}
			_numeroPiece = Txt(bl["NUMEROPIECE"]);
			// On failure, qui holds the station that owns the lock. The form then closes without
			// setting _bloque, so it never releases someone else's lock.
			if (!Verrous.Bloque("BL", _numBL, out string qui))
			{
				Outils.Info("Le Bon de Livraison n° " + _numeroPiece + " est actuellement en cours d'utilisation sur le poste : " + qui + "." + Environment.NewLine + Environment.NewLine + "Vous ne pouvez pas y accéder pour le moment.");
				Close();
				return;
			}
			_bloque = true;
			// Decides the visible state and forces a full rebuild on the next save.
			_enAttente = Dec(bl["ENATTENTE"]) == 1;
			SAIS_Destinataire.Valeur = Txt(bl["NOM"]);
			SAIS_ADRESSE.Valeur = Txt(bl["ADRESSE"]);
			SAIS_CODPOS.Valeur = Txt(bl["CODEPOSTAL"]);
			SAIS_VILLE.Valeur = Txt(bl["VILLE"]);
			SAI_Commentaire.Valeur = Txt(bl["OBSERVATIONS"]);
			// A DATEBL that is not a DateTime, such as a database null, falls back to today.
			SAIS_DATEPC.Valeur = bl["DATEBL"] is DateTime d ? d : DateTime.Today;
			// Loading from the note itself keeps each line's returned quantity.
			RemplitLignes(_numBL);

			Text = "Bon de Livraison n° " + _numeroPiece + " - Destinataire : " + _code + " - " + Txt(dest["NOM"]);
			LibNoPC.Text = "Bon de livraison " + _numeroPiece + "  ·  " + Txt(dest["NOM"]);
			Etat.Text = _enAttente ? "En attente : le stock n'a pas encore été déstocké." : "Déjà enregistré : en cours de modification.";
			// A note on hold can stay on hold; a validated note can instead take returns and
			// returned-quantity corrections.
			BT_BLAttente.Visible = _enAttente;
			BT_RETOURBL.Visible = !_enAttente;
			BT_ModifQRetour.Visible = !_enAttente;
		}
		else
		{
			SAIS_DATEPC.Valeur = DateTime.Today;
			SAIS_Destinataire.Valeur = Txt(dest["NOM"]);
			SAIS_ADRESSE.Valeur = Txt(dest["ADRESSE"]);
			SAIS_CODPOS.Valeur = Txt(dest["CODEPOSTAL"]);
			SAIS_VILLE.Valeur = Txt(dest["VILLE"]);
			// A new note has nothing stored yet to print, return or correct.
			BTN_IMPRIMER.Visible = false;
			BT_RETOURBL.Visible = false;
			BT_ModifQRetour.Visible = false;
			Text = "Gestion Bons de Livraison : Numéro de bon pas encore attribué.";
			LibNoPC.Text = "Nouveau bon de livraison  ·  " + Txt(dest["NOM"]);
			Etat.Text = "En cours de préparation : pas encore enregistré (le numéro est attribué à l'enregistrement).";
			// Duplication copies only the lines and the comment from the source note; the name and
			// address come from the newly chosen destinataire.
			if (_source > 0)
			{
				RemplitLignes(_source);
				SAI_Commentaire.Valeur = Txt(Bdd.Valeur("SELECT OBSERVATIONS FROM BL WHERE NUMBL = @N", ("@N", _source)));
			}
		}
		RADTITRE.Text = "  " + Text;
		// Only a duplicated note opens flagged as modified, since its copied lines are not stored
		// anywhere yet.
		Modifiee = _numBL == 0 && _source > 0;
	}

	private void RemplitLignes(long numBL)
	{
		// Rows are cleared first, so a reload after a correction replaces the grid instead of
		// appending to it. ORDER BY IDLIGNEBL restores the entry order.
		Table.Rows.Clear();
		DataTable lignes = Bdd.Requete("SELECT REFERENCE, LIBPROD, NOMZONE, UNITE, QUANTITE, QRETOUR FROM LIGNEBL WHERE NUMBL = @N ORDER BY IDLIGNEBL", ("@N", numBL));
		foreach (DataRow l in lignes.Rows)
		{
			string zone = Txt(l["NOMZONE"]);
			ZoneConnue(zone);
			// An empty zone is stored in the cell as null, not as an empty string. The lines of a
			// duplicated note start with nothing returned.
			AjouteLigne(Txt(l["REFERENCE"]), Txt(l["LIBPROD"]), zone == "" ? null : zone, Txt(l[ColUnite]), Dec(l["QUANTITE"]), numBL == _numBL ? Dec(l[ColRetour]) : 0m);
		}
	}

	/// <summary>
	/// Fills a new grid row from a product row with quantity 1, nothing returned, and the station's
	/// zone (null when that zone is empty).
	/// </summary>
	protected override void RemplitLigne(DataGridViewRow row, DataRow p)
	{
		row.Cells[ColRef].Value = Txt(p["REFERENCE"]).Trim();
		row.Cells[ColLib].Value = Txt(p["LIBPROD"]);
		row.Cells[ColZone].Value = ZonePosteNom == "" ? null : ZonePosteNom;
		row.Cells[ColUnite].Value = Txt(p[ColUnite]);
		row.Cells[ColQte].Value = 1m;
		row.Cells[ColRetour].Value = 0m;
	}

	/// <summary>Scan produit : incrément de la quantité (1 par passage), pas de regroupement pour les articles uniques.</summary>
	protected override void Scanne(DataRow p)
	{
		string réf = Txt(p["REFERENCE"]).Trim();
		// A CUMULPASBL of 0 lets repeated scans add up on the existing line with the same
		// reference and zone. Any other value always gives a new line. For example, two scans give
		// one line of quantity 2 in the first case and two lines of 1 in the second.
		DataGridViewRow existant = Dec(p["CUMULPASBL"]) == 0 ? LigneDuProduit(réf, ZonePosteNom) : null;
		if (existant != null)
		{
			// Adds 1 per scan, so a line at 3 becomes 4.
			existant.Cells[ColQte].Value = Dec(existant.Cells[ColQte].Value) + 1;
			Table.CurrentCell = existant.Cells[ColQte];
			return;
		}
		// AjouteLigne returns the new row's index, and focus moves to that row's quantity cell so
		// it can be corrected right away.
		int idx = AjouteLigne(réf, Txt(p["LIBPROD"]), ZonePosteNom == "" ? null : ZonePosteNom, Txt(p[ColUnite]), 1m, 0m);
		Table.CurrentCell = Table.Rows[idx].Cells[ColQte];
	}

	private void Table_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
	{
		// Only quantity edits on real rows are checked; other columns and the new-row placeholder
		// pass unchecked.
		if (Table.Columns[e.ColumnIndex].Name != ColQte || Table.Rows[e.RowIndex].IsNewRow) return;
		// The delivered quantity may not drop below the returned quantity. Example: with 2
		// returned, typing 1 is refused and the previous value comes back (e.Cancel: the refused
		// value is not committed).
		if (Outils.Val(Convert.ToString(e.FormattedValue)) < Dec(Table.Rows[e.RowIndex].Cells[ColRetour].Value))
		{
			Outils.Info("La quantité de livraison ne peut être inférieure à la quantité de retour.");
			Table.CancelEdit();
			e.Cancel = true;
		}
	}

	private void SupprimeLigne()
	{
		// Commits any edit in progress first, so the returned-quantity check reads committed cell
		// values.
		Table.EndEdit();
		if (LigneChoisie() is not { } ligne) { FocusCB(); return; }
		// Des marchandises ont déjà été retournées sur ce produit : non autorisé
		if (Dec(ligne.Cells[ColRetour].Value) != 0)
		{
			Outils.Info("Vous ne pouvez pas supprimer un produit pour lequel des retours ont été constatés.");
			FocusCB();
			return;
		}
		Table.Rows.Remove(ligne);
		Modifiee = true;
		FocusCB();
	}

	private void RetourBL()
	{
		// Returns are recorded against the stored note, so on-screen changes are ignored after
		// this confirmation.
		if (Modifiee && !Outils.OuiNon("Les modifications de ce bon de livraison ne sont pas enregistrées : le retour se fera sur le BL tel qu'il est enregistré." + Environment.NewLine + Environment.NewLine + "Voulez-vous continuer ?"))
			return;
		// If the return window reports nothing done, the form stays open. Otherwise it closes with
		// OK, and NumBLEnregistre lets the caller refresh that note.
		if (!Fen_RetourBL.Ouvre(this, _numBL, true))
		{
			FocusCB();
			return;
		}
		NumBLEnregistre = _numBL;
		DialogResult = DialogResult.OK;
		Close();
	}

	private void ModifQRetour()
	{
		if (LigneChoisie() is not { } ligne)
		{
			Outils.Info("Sélectionnez d'abord la ligne du produit.");
			FocusCB();
			return;
		}
		// The correction is saved by another window and the lines are then reloaded from the
		// database, so unsaved edits are lost.
		if (Modifiee && !Outils.OuiNon("Les modifications de ce bon de livraison ne sont pas enregistrées et seront perdues." + Environment.NewLine + Environment.NewLine + "Voulez-vous continuer ?"))
			return;
		if (Fen_CorrectionQuantite.CorrigeRetour(this, _numBL, Txt(ligne.Cells[ColRef].Value).Trim()))
		{
			// The reload shows the corrected returned quantity and the form becomes clean again.
			// NumBLEnregistre is set even though the form stays open.
			RemplitLignes(_numBL);
			Modifiee = false;
			NumBLEnregistre = _numBL;
		}
		FocusCB();
	}

	private void ProduitEnCommande()
	{
		if (LigneChoisie() is not { } ligne)
		{
			Outils.Info("Vous n'avez pas sélectionné un produit sur votre Bon de Livraison.");
			FocusCB();
			return;
		}
		string réf = Txt(ligne.Cells[ColRef].Value).Trim();
		// Lists open supplier orders for the reference: the order state, treated as 1 when null,
		// must be below 3, and the ordered quantity must exceed the delivered quantity, with nulls
		// counted as 0. Results are sorted by order date.
		DataTable cdes = Bdd.Requete("SELECT C.NUMEROPIECE, C.NOMFOURNISSEUR, C.DATECOMMANDE, L.QUANTITE, L.QLIVREE FROM LIGNECDEFOURNISSEUR L JOIN COMMANDEFOURNISSEUR C ON C.NUMCOMMANDE = L.NUMCOMMANDE WHERE L.REFERENCE = @R AND COALESCE(C.ETATCOMMANDE, 1) < 3 AND COALESCE(L.QUANTITE, 0) > COALESCE(L.QLIVREE, 0) ORDER BY C.DATECOMMANDE", ("@R", réf));
		if (cdes.Rows.Count == 0)
		{
			Outils.Info("Le produit " + réf + " n'est en commande chez aucun fournisseur.");
			FocusCB();
			return;
		}
		// Remaining quantity is QUANTITE minus QLIVREE. For example, 10 ordered with 4 received
		// shows "6 colis à recevoir", and a missing date shows as blank.
		var lignes = cdes.Rows.Cast<DataRow>().Select(x => "- " + Txt(x["NUMEROPIECE"]) + " du " + (x["DATECOMMANDE"] is DateTime dt ? dt.ToString("dd/MM/yyyy", Fr) : "") + " (" + Txt(x["NOMFOURNISSEUR"]) + ") : " + (Dec(x["QUANTITE"]) - Dec(x["QLIVREE"])).ToString("#,##0.##", Fr) + " colis à recevoir");
		Outils.Info("Le produit " + réf + " est en commande :" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, lignes));
		FocusCB();
	}

	/// <summary>Enregistrement (ou mise en attente) et, si validé, déstockage.</summary>
	private void Enregistre(bool attente)
	{
		Table.EndEdit();
		MasqueListe();
		// Checks run in order and the save stops at the first failure: lines present, zones valid,
		// date set, then a validating person.
		List<DataGridViewRow> lignes = Lignes().ToList();
		if (lignes.Count == 0) { Outils.Info("Vous n'avez pas sélectionné des produits ou services."); FocusCB(); return; }
		if (!ControleZones(lignes)) return;
		if (!SAIS_DATEPC.Valeur.HasValue) { Outils.Info("La date du bon de livraison est obligatoire."); return; }
		// Zero means no person validated, so nothing is written.
		long clePersonne = PersonneQuiValide("CA_BL");
		if (clePersonne == 0) { FocusCB(); return; }

		// Only the date part is stored, both on the note and on its stock movements.
		DateTime dateBL = SAIS_DATEPC.Valeur.Value.Date;
		var valeurs = new Dictionary<string, object>
		{
			["DATEBL"] = dateBL, ["PECLEUNIK"] = clePersonne, ["CODE"] = _code,
			["OBSERVATIONS"] = VideEnNull(SAI_Commentaire.Valeur), ["NOM"] = SAIS_Destinataire.Valeur.Trim(),
			["ADRESSE"] = VideEnNull(SAIS_ADRESSE.Valeur), ["CODEPOSTAL"] = VideEnNull(SAIS_CODPOS.Valeur), ["VILLE"] = VideEnNull(SAIS_VILLE.Valeur),
			["ENATTENTE"] = attente ? 1 : 0, ["BLCLASSE"] = 0,
		};

		// Il faut reconstituer le BL si : nouveau, mise en attente, BL en attente ou modification
		bool créer = _numBL == 0 || attente || _enAttente || Modifiee;
		// Holds the existing key; a first save replaces it with the newly inserted NUMBL before
		// any line is written.
		long numBL = _numBL;
		// Kept so that a failed first save can put back the number shown before the attempt.
		string numPiece = _numeroPiece;

		Cursor = Cursors.WaitCursor;
		// Header, lines and stock changes commit together; any exception rolls all of them back.
		Bdd.TransactionDebut();
		try
		{
			if (_numBL == 0)
			{
				// The counter is formatted with the invariant culture, so 125 gives "BL125". The
				// number is stored on the form before the insert because the movement text uses
				// it.
				_numeroPiece = "BL" + NumeroSuivant("NUMEROBL").ToString(CultureInfo.InvariantCulture);
				valeurs["NUMEROPIECE"] = _numeroPiece;
				// AjouteId returns the new NUMBL, which the line and movement inserts use as their
				// key.
				numBL = Bdd.AjouteId("BL", valeurs, "NUMBL");
			}
			else
			{
				if (créer)
				{
					// Runs only when a rebuild is needed. A validated, unmodified note that is not
					// being put on hold gets only its header rewritten, and its lines and stock
					// stay as they are.
					Bdd.Execute("DELETE FROM LIGNEBL WHERE NUMBL = @N", ("@N", _numBL));
					// On annule l'effet sur le stock de la sortie précédente (MVTSTOCK type 2 + QSTOCK du produit)
					// avant de la recréer plus bas, pour les seuls produits concernés.
					Bdd.Execute("UPDATE PRODUIT P SET P.QSTOCK = COALESCE(P.QSTOCK, 0) - (SELECT COALESCE(SUM(M.QUANTITE), 0) FROM MVTSTOCK M WHERE M.NUMBL = @N AND M.ENTREESORTIE = 2 AND M.REFERENCE = P.REFERENCE) WHERE EXISTS (SELECT 1 FROM MVTSTOCK M WHERE M.NUMBL = @N AND M.ENTREESORTIE = 2 AND M.REFERENCE = P.REFERENCE)", ("@N", _numBL));
					// The UPDATE above subtracts the sum of the stored movements, which are
					// negative, so a previous outflow of -5 adds 5 back to QSTOCK. The movements
					// are deleted only afterwards, so that the UPDATE's subquery can still find
					// them.
					Bdd.Execute("DELETE FROM MVTSTOCK WHERE NUMBL = @N AND ENTREESORTIE = 2", ("@N", _numBL));
				}
				// Rewrites the header in every existing-note case, including when the lines are
				// left untouched.
				Bdd.Modifie("BL", valeurs, "NUMBL", _numBL);
			}

			foreach (DataGridViewRow row in lignes)
			{
				// With no rebuild the loop writes nothing, so the header update is the whole save.
				if (créer)
				{
					string réf = Txt(row.Cells[ColRef].Value).Trim();
					string zone = Txt(row.Cells[ColZone].Value);
					decimal qte = Dec(row.Cells[ColQte].Value);
					Bdd.Ajoute("LIGNEBL", new Dictionary<string, object>
					{
						["NUMBL"] = numBL, ["QUANTITE"] = qte, [ColUnite] = VideEnNull(Txt(row.Cells[ColUnite].Value)),
						["REFERENCE"] = réf, ["LIBPROD"] = Txt(row.Cells[ColLib].Value), ["NOMZONE"] = zone, [ColRetour] = Dec(row.Cells[ColRetour].Value),
					});
					// A note on hold stores its lines but posts no movement and leaves stock
					// unchanged. This is why deleting such a note needs no stock reversal.
					if (!attente)
					{
						// PMP becomes the movement's purchase price. When the query returns null,
						// the line gets neither a movement nor a stock change.
						object pmp = Bdd.Valeur("SELECT PMP FROM PRODUIT WHERE REFERENCE = @R", ("@R", réf));
						if (pmp != null)
						{
							Bdd.Ajoute("MVTSTOCK", new Dictionary<string, object>
							{
								["REFERENCE"] = réf, ["QUANTITE"] = -qte, ["DATEMVT"] = dateBL, ["PRIXACHAT"] = pmp,
								["ENTREESORTIE"] = 2, ["OBSERVATIONS"] = "Sortie suite à Bon de Livraison n° " + _numeroPiece,
								["NUMBL"] = numBL, ["NUMCOMMANDE"] = DBNull.Value, ["NOMZONE"] = zone,
								["PECLEUNIK"] = clePersonne,
							});
							// Matches the negative movement: a quantity of 3 records -3 and takes
							// QSTOCK from 10 to 7.
							Bdd.Execute("UPDATE PRODUIT SET QSTOCK = COALESCE(QSTOCK, 0) - @Q WHERE REFERENCE = @R", ("@Q", qte), ("@R", réf));
						}
					}
				}
			}
			Bdd.TransactionFin();
		}
		catch (Exception ex)
		{
			// The rollback undoes every write, including the counter use and the note insert made
			// in this transaction.
			Bdd.TransactionAnnule();
			Cursor = Cursors.Default;
			// Puts back the piece number held before the attempt, so a failed first save does not
			// keep showing a number that was rolled back.
			_numeroPiece = numPiece;
			ErreurTransaction(ex);
			return;
		}
		Cursor = Cursors.Default;
		// Holds the new key after a creation, or the existing one after an update.
		NumBLEnregistre = numBL;

		if (attente)
			Outils.Info("Le bon de livraison " + _numeroPiece + " a été mis en attente.");
		else if (Outils.OuiNon("Le bon de livraison " + _numeroPiece + " a bien été enregistré." + Environment.NewLine + "Souhaitez-vous l'imprimer ?"))
			ImpressionsStock.BL(this, numBL);

		// Closing with OK tells the static openers to return NumBLEnregistre or true.
		DialogResult = DialogResult.OK;
		Close();
	}

	#region Création / ouverture / duplication / suppression

	/// <summary>
	/// Requires the CA_BL right and a passing settings check. For a creation, when
	/// Globales.gbActivé is false and the BL table already has more than 30 rows (31 or more), the
	/// creation is refused.
	/// </summary>
	private static bool Controles(bool creation)
	{
		if (!Droits.Autorise("CA_BL")) return false;
		if (!ControleParametrage(true)) return false;
		if (creation && !Globales.gbActivé && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM BL")) > 30)
		{
			Outils.Info("Vous ne pouvez plus créer de BL dans cette version DEMO");
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns the new NUMBL, or 0 when the checks fail or the dialog ends without OK.
	/// </summary>
	public static long Nouveau(IWin32Window parent, long codeDestinataire)
	{
		if (!Controles(true)) return 0;
		using Fen_BL f = new(0, codeDestinataire);
		return f.ShowDialog(parent) == DialogResult.OK ? f.NumBLEnregistre : 0;
	}

	/// <summary>
	/// Opens the note with the destinataire stored on it. A missing row or a null CODE stops the
	/// call with a message.
	/// </summary>
	public static bool Modifie(IWin32Window parent, long numBL)
	{
		if (!Controles(false)) return false;
		object code = Bdd.Valeur("SELECT CODE FROM BL WHERE NUMBL = @N", ("@N", numBL));
		if (code == null || code == DBNull.Value) { Outils.Info("Impossible de se positionner sur la pièce commerciale sélectionnée."); return false; }
		using Fen_BL f = new(numBL, Convert.ToInt64(code));
		return f.ShowDialog(parent) == DialogResult.OK;
	}

	/// <summary>
	/// The user confirms and then picks a destinataire, where 0 means cancel. The form then opens
	/// in creation mode with this note as the source of its lines.
	/// </summary>
	public static long Duplique(IWin32Window parent, long numBL)
	{
		if (!Controles(true)) return 0;
		if (!Outils.OuiNon("Etes vous certain de vouloir dupliquer ce Bon de Livraison ?")) return 0;
		long code = Fen_ChoixDestinataire.Choisit(parent);
		if (code == 0) return 0;
		using Fen_BL f = new(0, code, numBL);
		return f.ShowDialog(parent) == DialogResult.OK ? f.NumBLEnregistre : 0;
	}

	/// <summary>
	/// Needs the CA_SUPPRBL right, a note that exists and is still on hold, a confirmation, and no
	/// lock held on the note by any station.
	/// </summary>
	public static bool Supprime(long numBL)
	{
		if (!Droits.Autorise("CA_SUPPRBL")) return false;
		DataRow bl = Bdd.LitRecherchePremier("BL", "NUMBL", numBL);
		if (bl == null) return false;
		// A validated note has posted stock outflows, so it is refused here; those movements are
		// undone by a delivery-note return instead.
		if (Dec(bl["ENATTENTE"]) == 0) { Outils.Info("Vous ne pouvez pas supprimer un BL validé." + Environment.NewLine + Environment.NewLine + "Si vous souhaitez annuler les mouvements de stock de ce BL, réalisez un retour de BL."); return false; }
		if (!Outils.OuiNon("Etes vous certain de vouloir supprimer ce Bon de Livraison ?" + Environment.NewLine + "ATTENTION : opération irréversible !")) return false;
		// An empty result means no station holds the note; any other value names the station that
		// does.
		string qui = Verrous.BloquePar("BL", numBL);
		if (qui != "") { Outils.Info("Le Bon de Livraison n° " + Txt(bl["NUMEROPIECE"]) + " est actuellement en cours d'utilisation sur le poste : " + qui + "."); return false; }
		Bdd.Execute("DELETE FROM BL WHERE NUMBL = @N", ("@N", numBL));
		return true;
	}
	#endregion
}
