using System.Data;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fenêtre modale de suivi des inventaires.
///
/// On y choisit un inventaire déjà validé : la liste regroupe les mouvements de stock dont
/// les observations contiennent « suite à inventaire du ... ». La fiche des mouvements de
/// stock s'ouvre ensuite filtrée sur cet inventaire.
/// </summary>
public class Fen_SuiviInventaire : FenetreTitre
{
    /// <summary>
    /// Only the text after this marker is used as the inventory key, and the movement window
    /// filters on marker plus key.
    /// </summary>
    private const string Marque = "suite à inventaire du ";
    private readonly ListBox _liste;

    private Fen_SuiviInventaire()
        : base("Suivi des corrections apportées sur un inventaire", 560, 460, false)
    {
        Controls.Add(new Label
        {
            Text = "Choisissez l'inventaire que vous souhaitez suivre :",
            Location = new(16, 44), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris
        });

        _liste = new ListBox { Location = new(16, 68), Size = new(528, 330), Font = Theme.Police, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
        _liste.DoubleClick += (_, _) => Ouvre();
        Controls.Add(_liste);

        var btnVoir = new BoutonCampinGest { Text = "Voir les mouvements", Location = new(300, 412), Size = new(140, 32), Principal = true };
        btnVoir.Click += (_, _) => Ouvre();
        var btnFermer = new BoutonCampinGest { Text = "Fermer", Location = new(448, 412), Size = new(96, 32) };
        btnFermer.Click += (_, _) => Close();

        Controls.Add(btnVoir);
        Controls.Add(btnFermer);
        CancelButton = btnFermer;

        Load += (_, _) =>
        {
            // On ne liste que les inventaires présents dans les mouvements de stock.
            var t = Bdd.Requete(
                "SELECT OBSERVATIONS, MAX(DATEMVT) AS D, COUNT(*) AS N FROM MVTSTOCK " +
                "WHERE OBSERVATIONS LIKE @M GROUP BY OBSERVATIONS",
                ("@M", "%" + Marque + "%"));

            // SQL groups by the whole observation text, so this second grouping merges rows that
            // differ only before the marker, adding their counts and keeping the latest date.
            var inventaires = t.Rows.Cast<DataRow>()
                .Select(r =>
                {
                    string observation = Mouvements.Txt(r["OBSERVATIONS"]);
                    string cle = observation[(observation.IndexOf(Marque, StringComparison.Ordinal) + Marque.Length)..].Trim();
                    // A null date becomes MinValue, so such inventories sort last.
                    var d = r["D"] is DateTime dt ? dt : DateTime.MinValue;
                    return new
                    {
                        Cle = cle,
                        D = d,
                        N = Convert.ToInt32(r["N"])
                    };
                })
                .GroupBy(x => x.Cle)
                .Select(g => new
                {
                    Cle = g.Key,
                    D = g.Max(x => x.D),
                    N = g.Sum(x => x.N)
                })
                .OrderByDescending(x => x.D)
                .ToList();

            foreach (var inv in inventaires)
            {
                _liste.Items.Add(new Element
                {
                    Cle = inv.Cle,
                    Texte = "Inventaire du " + inv.Cle + "   (" + inv.N + " correction(s))"
                });
            }

            if (_liste.Items.Count > 0) {
                _liste.SelectedIndex = 0;
            } else {
                // The placeholder is a plain string, not an Element, so Ouvre ignores it and
                // nothing is preselected.
                _liste.Items.Add("Aucun inventaire validé pour le moment.");
            }
        };
    }

    private void Ouvre()
    {
        // Nothing happens when no row or only the placeholder is selected.
        if (_liste.SelectedItem is not Element el) {
            return;
        }

        using var f = new Fen_MVTSTOCK("", Marque + el.Cle,
            "Corrections de l'inventaire du " + el.Cle);
        f.ShowDialog(this);
    }

    /// <summary>Ouvre la fenêtre de suivi des inventaires.</summary>
    public static void Affiche(IWin32Window parent)
    {
        using var f = new Fen_SuiviInventaire();
        f.ShowDialog(parent);
    }

    /// <remarks>
    /// Élément de la liste : la Cle identifie l'inventaire, le Texte est l'affichage
    /// (date + compteur) renvoyé par ToString.
    /// </remarks>
    private sealed class Element
    {
        public string Cle = "";
        public string Texte = "";
        public override string ToString() => Texte;
    }
}
