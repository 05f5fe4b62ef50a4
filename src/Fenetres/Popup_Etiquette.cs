/*
 * Modal dialog that takes the labels chosen in Fen_ChoixEtiquettes and lets the user pick a format
 * from the ETIQUETTE table, sheet or roll mode, and a starting position on a partly used sheet. It
 * then opens a preview of an EtatEtiquettes report. The constructor reads the last format name and
 * the roll choice from ETIQUETTE.INI, and Imprime writes them back only when a preview is
 * launched. Ouvre is the only way in and refuses an empty list.
 */
using System.Data;
using ZalriTix.Commun;
using ZalriTix.Etats;

namespace ZalriTix.Fenetres;

/// <summary>
/// Impression des étiquettes : choix du format, planche A4 ou rouleau, première étiquette.
/// Le format retenu est mémorisé.
/// </summary>
public class Popup_Etiquette : FenetreTitre
{
    private readonly List<Etiquette> _etiquettes;
    private readonly ComboBox _format;
    private readonly RadioButton _planche, _rouleau;
    private readonly NumericUpDown _premiere;

    /// <summary>
    /// Settings file kept in the folder Globales.RepDossier points to.
    /// </summary>
    private static string Fichier => Path.Combine(Globales.RepDossier, "ETIQUETTE.INI");

    private Popup_Etiquette(List<Etiquette> etiquettes) : base("Impression des étiquettes", 520, 280, false)
    {
        _etiquettes = etiquettes;
        // A label with fewer than one copy counts as one here; for example, copies of 0, 2 and 3
        // give 6.
        var total = etiquettes.Sum(e => Math.Max(1, e.Copies));
        Controls.Add(new Label { Text = total + " étiquette(s) à imprimer.", Location = new Point(16, 44), AutoSize = true, Font = Theme.PoliceTitre, ForeColor = Look.TexteTitre });

        Controls.Add(new Label { Text = "Format", Location = new Point(16, 82), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });
        _format = new ComboBox { Location = new Point(140, 78), Size = new Size(240, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Police };
        Controls.Add(_format);
        var gerer = new BoutonCampinGest { Text = "Formats...", Location = new Point(388, 78), Size = new Size(110, 26) };
        // After formats are managed, the list is reloaded and keeps the current choice if it still
        // exists.
        gerer.Click += delegate { Fen_EtiquetteTableau.Ouvre(this); RemplitFormats(_format.Text); };
        Controls.Add(gerer);

        _planche = new RadioButton { Text = "Planche A4", Location = new Point(140, 118), AutoSize = true, Font = Theme.Police, Checked = true };
        _rouleau = new RadioButton { Text = "Rouleau (une étiquette à la fois)", Location = new Point(260, 118), AutoSize = true, Font = Theme.Police };
        Controls.Add(_planche);
        Controls.Add(_rouleau);
        Controls.Add(new Label { Text = "Commencer à l'étiquette n°", Location = new Point(16, 156), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });
        _premiere = new NumericUpDown { Location = new Point(200, 152), Size = new Size(70, 26), Minimum = 1, Maximum = 500, Value = 1, Font = Theme.Police };
        Controls.Add(_premiere);
        Controls.Add(new Label { Text = "(planche déjà entamée)", Location = new Point(278, 156), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });
        // The start position only matters for sheets. The handler is attached before the saved
        // ROULEAU value is applied, so restoring roll mode also disables the field.
        _rouleau.CheckedChanged += delegate { _premiere.Enabled = _planche.Checked; };

        var annuler = new BoutonCampinGest { Text = "Annuler", Location = new Point(268, 228), Size = new Size(110, 34) };
        annuler.Click += delegate { Close(); };
        var imprimer = new BoutonCampinGest { Text = "Aperçu et impression", Location = new Point(386, 228), Size = new Size(118, 34), Principal = true };
        imprimer.Click += delegate { Imprime(); };
        Controls.Add(annuler);
        Controls.Add(imprimer);
        CancelButton = annuler;

        RemplitFormats(Outils.IniLit("ETIQUETTE", "FORMAT", "", Fichier));
        if (Outils.IniLit("ETIQUETTE", "ROULEAU", "0", Fichier) == "1")
        {
            _rouleau.Checked = true;
        }
    }

    private void RemplitFormats(string choisi)
    {
        _format.Items.Clear();
        foreach (DataRow r in Bdd.Requete("SELECT NOMFORMAT FROM ETIQUETTE ORDER BY " + Bdd.Alpha("NOMFORMAT")).Rows)
        {
            _format.Items.Add(Convert.ToString(r["NOMFORMAT"])?.Trim());
        }
        // IndexOf needs an exact match; a saved name that no longer exists falls back to the first
        // format, or to no selection when the table is empty.
        var i = _format.Items.IndexOf(choisi);
        _format.SelectedIndex = i >= 0 ? i : (_format.Items.Count > 0 ? 0 : -1);
    }

    private void Imprime()
    {
        // SelectedItem is null only when no format exists.
        var nom = _format.SelectedItem as string;
        if (nom == null)
        {
            Outils.Info("Vous devez impérativement sélectionner un format d'étiquette (bouton Formats... pour en créer un).");
            return;
        }
        var format = FormatEtiquette.Lit(nom);
        // A null result stops here without saving the settings.
        if (format == null)
        {
            return;
        }
        // Settings are saved before the preview opens, so they are kept even if nothing is then
        // printed.
        Outils.IniEcrit("ETIQUETTE", "FORMAT", nom, Fichier);
        Outils.IniEcrit("ETIQUETTE", "ROULEAU", _rouleau.Checked ? "1" : "0", Fichier);
        // The start position is the 1 to 500 value of the field; it is passed even in roll mode.
        ImpressionsStock.Apercu(this, new EtatEtiquettes(format, _etiquettes, _rouleau.Checked, (int) _premiere.Value), "Étiquettes");
    }

    public static void Ouvre(IWin32Window? parent, List<Etiquette> etiquettes)
    {
        if (etiquettes.Count == 0)
        {
            Outils.Info("Aucune étiquette à imprimer.");
            return;
        }
        using var f = new Popup_Etiquette(etiquettes);
        f.ShowDialog(parent);
    }
}
