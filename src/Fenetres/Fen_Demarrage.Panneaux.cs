/*
 * Builds the start window's on-screen parts and switches between its sections: the ribbon groups
 * and their buttons, the left column of cards (storage zones, family tree, display checkboxes,
 * text filter), and the central grid with its title bar. The `_section` field decides which
 * buttons, columns, cell editing and context menu apply. `ChoisitSection` is the entry point for a
 * switch: it marks the tab, shows or hides the product-only cards, rebuilds the buttons, clears
 * the filter and reloads the list. Every filter control stores its value and calls
 * `AfficheListe(true)` through `Protege`. The shared `_remplit` flag makes those handlers do
 * nothing while code is filling controls itself.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using ZalriTix.Commun;
using ZalriTix.Etats;

using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using static ZalriTix.Commun.Indicateurs;
using static ZalriTix.Commun.Theme;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Demarrage : produits, destinataires, fournisseurs et produits a commander.
    /// </summary>
    public partial class Fen_Demarrage : Form
    {
        // --- un groupe d'actions dans le ruban ------------------------------
        // titre plein cadre au-dessus des boutons, et un filet entre groupes

        /// <summary>Ajoute un groupe d'actions au ruban (titre plein cadre au-dessus des boutons).
        /// Renvoie le panneau où l'on pose les boutons.</summary>
        private static FlowLayoutPanel Groupe(FlowLayoutPanel ruban, string titre, int largeur, out Label bandeau, bool dernier = false)
        {
            // The group has a fixed height of 82 px and the width the caller gives.
            // `RemplitActionsSection` later widens it through the parent of `_actionsSection`.
            Panel g = new()
            {
                Size = new Size(largeur, 82),
                Margin = new Padding(0),
                BackColor = Color.White,
            };
            // Every group except the one marked `dernier` paints a 1 px line on its right edge, so
            // no separator trails after the last group.
            if (!dernier)
                g.Paint += (_, e) =>
                {
                    using Pen p = new(Look.Cadre);
                    e.Graphics.DrawLine(p, g.Width - 1, 0, g.Width - 1, g.Height);
                };

            // The title label is handed back through `out` so the caller can keep it and retitle
            // the group later.
            bandeau = new()
            {
                Text = titre.ToUpper(Fr),
                Dock = DockStyle.Top,
                Height = 20,
                BackColor = Look.FondTitre,
                ForeColor = Look.TexteTitre,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Padding = new Padding(10, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false
            };

            FlowLayoutPanel p2 = new()
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                Padding = new Padding(6, 2, 6, 0),
                BackColor = Color.White
            };
            // WinForms docks the last-added control first, so the title added after the button
            // panel takes the top 20 px strip and the button panel fills the rest.
            g.Controls.Add(p2);
            g.Controls.Add(bandeau);
            // Groups are appended to the ribbon's flow, so they appear left to right in the order
            // `Groupe` is called.
            ruban.Controls.Add(g);
            return p2;
        }

        // --- un bouton du ruban : grosse icone au-dessus du libelle --------
        private BoutonRuban Bouton(string glyphe, string texte, string aide, Action action, bool fort = false)
        {
            // Each button is 70 px wide, the same 70 px per button that `RemplitActionsSection`
            // uses to size the group.
            BoutonRuban b = new(glyphe, texte)
            {
                Margin = new Padding(0),
                Size = new Size(70, 58),
                Fort = fort
            };
            // Each button gets its own tooltip, disposed with it.
            ToolTip t = new();
            t.SetToolTip(b, aide);
            // `RemplitActionsSection` disposes the old buttons on every section change, and this
            // handler disposes their tooltips with them, so tooltips do not pile up.
            b.Disposed += (_, _) => t.Dispose();
            // The click runs the action through `Protege`, the same wrapper every other handler in
            // this window uses.
            b.Click += (_, _) => Protege(action);
            return b;
        }

        /// <summary>Remplit le groupe d'actions de la section affichee : son titre et ses boutons.</summary>
        private void RemplitActionsSection()
        {
            // Layout is suspended so the group is laid out once instead of after every removal and
            // addition.
            _actionsSection.SuspendLayout();
            // The controls are copied to a list first because removing from the live collection
            // while looping over it would skip or fail. Each removed button is also disposed,
            // which disposes its tooltip.
            foreach (Control c in _actionsSection.Controls.Cast<Control>().ToList())
            {
                _actionsSection.Controls.Remove(c);
                c.Dispose();
            }
            // Each tuple is glyph, label, tooltip, action and `Fort` (the highlighted button). The
            // Products set gets a sixth "Chutes" button only when `_gestionChute` is true. The
            // print buttons treat `_blAffiche` or `_cdeAffichee` equal to 0 as nothing chosen and
            // show a message instead. Any section not listed falls into the last arm, the to-order
            // actions.
            var (titre, actions) = _section switch
            {
                Section.Produits => ("Produit",
                    new (string, string, string, Action, bool)[]{
                        ("+", "Nouveau", "Nouveau produit", NouveauProduit, true),
                        ("✎", "Modifier", "Modifier le produit sélectionné", ModifieSelection, false),
                        ("⧉", "Dupliquer", "Dupliquer le produit sélectionné", DupliqueProduit, false),
                        ("▥", "Étiquette", "Imprimer les étiquettes code-barre des produits",
                            () => Fen_ChoixEtiquettes.Produit(this, ProduitChoisi() ?? ""), false),
                        ("×", "Supprimer", "Supprimer le produit sélectionné", SupprimeProduit, false)
                    }.Concat(_gestionChute
                        ? new (string, string, string, Action, bool)[]{
                            ("▱", "Chutes", "Nouvelle chute, rechercher une chute, supprimer les chutes utilisées",
                                MenuChutes, false)}
                        : []).ToArray()),
                Section.Destinataires => ("Destinataire",
                    new (string, string, string, Action, bool)[]{
                        ("+", "Nouveau", "Nouveau destinataire", NouveauDestinataire, false),
                        ("✎", "Modifier", "Modifier le destinataire sélectionné", ModifieSelection, false),
                        ("▤", "Nouveau BL", "Nouveau bon de livraison pour le destinataire sélectionné", NouveauBL, true),
                        ("↶", "Retour BL", "Retour de marchandises du bon de livraison choisi à droite", RetourBL, false),
                        ("⎙", "Imprimer", "Imprimer le bon de livraison choisi à droite",
                            () => { if (_blAffiche == 0) Outils.Info("Sélectionnez d'abord un bon de livraison dans la fiche du destinataire."); else ImpressionsStock.BL(this, _blAffiche); }, false),
                        ("▥", "Codes-barres", "Imprimer les codes-barres des destinataires",
                            () => Fen_ChoixEtiquettes.Destinataires(this), false)
                    }),
                Section.Fournisseurs => ("Fournisseur",
                    new (string, string, string, Action, bool)[]{
                        ("+", "Nouveau", "Nouveau fournisseur", NouveauFournisseur, false),
                        ("✎", "Modifier", "Modifier le fournisseur sélectionné", ModifieSelection, false),
                        ("▤", "Nouvelle cde", "Nouvelle commande pour le fournisseur sélectionné", NouvelleCommande, true),
                        ("↓", "Réception", "Réceptionner la commande sélectionnée", ReceptionneCommande, false),
                        ("⎙", "Imprimer", "Imprimer la commande choisie à droite",
                            () => { if (_cdeAffichee == 0) Outils.Info("Sélectionnez d'abord une commande dans la fiche du fournisseur."); else ImpressionsStock.Commande(this, _cdeAffichee); }, false)
                    }),
                _ => ("À commander",
                    new (string, string, string, Action, bool)[]{
                        ("▤", "Créer les cdes", "Créer une commande (en attente) par fournisseur avec les produits de la liste", CreeCommandes, true),
                        ("⎙", "Imprimer", "Imprimer la liste des produits à commander", ImprimeACommander, false)
                    })
            };
            // The title is upper-cased with the `Fr` culture, as in `Groupe`.
            _titreGroupeSection.Text = titre.ToUpper(Fr);
            foreach (var (icone, texte, bulle, action, fort) in actions)
                _actionsSection.Controls.Add(Bouton(icone, texte, bulle, action, fort));
            // le groupe s'elargit selon le nombre de boutons, 430 px au moins
            _actionsSection.Parent!.Width = Math.Max(430, actions.Length * 70 + 14);
            _actionsSection.ResumeLayout();
        }

        // --- colonne de gauche : une carte par bloc -------------------------

        private void ConstruitColonneGauche()
        {
            // --- la zone de stockage : tout en haut -------------------------
            Panel carteZones = Carte("Zone de stockage", out _);
            // The zones card keeps a fixed 170 px height at the top. Only the families card
            // stretches.
            carteZones.Dock = DockStyle.Top;
            carteZones.Height = 170;

            // Rows are owner-drawn at a fixed 26 px by `DessineChoix`. `IntegralHeight` is off so
            // the list fills the card exactly, without snapping to whole rows.
            _zones = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false,
                Font = Theme.Police, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 26 };
            _zones.DrawItem += DessineChoix;
            _zones.SelectedIndexChanged += (_, _) =>
            {
                // Selection changes made while `_remplit` is set are ignored. Only an
                // `ElementChoix` item updates `_zone` before the list is reloaded.
                if (!_remplit && _zones.SelectedItem is ElementChoix z)
                {
                    _zone = z.Valeur;
                    Protege(() => AfficheListe(true));
                }
            };
            AjouteDans(carteZones, _zones);

            // Docked `Fill`, the families card takes whatever height the top-docked cards leave.
            _carteFamilles = Carte("Familles", out _);
            _carteFamilles.Dock = DockStyle.Fill;   // prend la place disponible

            _familles = new TreeView
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, ShowLines = false, HideSelection = false,
                FullRowSelect = true, ItemHeight = 24, Font = Theme.Police, Indent = 14,
                ForeColor = Theme.Texte
            };
            // Changes made while the tree is being filled are ignored, so the list does not reload
            // once per node.
            _familles.AfterSelect += (_, e) =>
            {
                if (_remplit)
                    return;
                (_famille, _sousFamille) = e.Node?.Tag is (string f, string sf) ? (f, sf) : ("", "");
                Protege(() => AfficheListe(true));
            };
            AjouteDans(_carteFamilles, _familles);

            // --- les cases d'affichage ----------------------------------
            _carteAffichage = Carte("Afficher aussi", out _);
            // Both this card and the families card are shown only in the Products section; see
            // `ChoisitSection`.
            _carteAffichage.Dock = DockStyle.Top;
            _carteAffichage.Height = 116;

            FlowLayoutPanel encadres = new()
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.White,
                Padding = new Padding(8, 6, 4, 0)
            };
            // At start "Les chutes" and "Les produits à stock 0" are checked and "Les produits
            // plus à utiliser" is not.
            CB_Chutes = new CheckBox
            {
                Text = "Les chutes",
                AutoSize = true,
                Checked = true,
                Font = Theme.Police,
                ForeColor = Theme.Texte,
                Margin = new Padding(0, 0, 0, 4)
            };
            CB_PlusUtilises = new CheckBox
            {
                Text = "Les produits plus à utiliser",
                AutoSize = true,
                Font = Theme.Police,
                ForeColor = Theme.Texte,
                Margin = new Padding(0, 0, 0, 4)
            };
            CB_StockZero = new CheckBox
            {
                Text = "Les produits à stock 0",
                AutoSize = true,
                Checked = true,
                Font = Theme.Police,
                ForeColor = Theme.Texte
            };
            foreach (CheckBox c in new[] { CB_Chutes, CB_PlusUtilises, CB_StockZero })
            {
                // Ticking any of the three boxes reloads the list at once, unless code is setting
                // the boxes under `_remplit`.
                c.CheckedChanged += (_, _) => { if (!_remplit) Protege(() => AfficheListe(true)); };
                encadres.Controls.Add(c);
            }
            AjouteDans(_carteAffichage, encadres);

            // --- le filtre texte ----------------------------------------
            Panel filtre = Carte("Filtrer la liste", out _);
            filtre.Dock = DockStyle.Top;
            filtre.Height = 72;
            Panel filtreInterne = new() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(10, 9, 10, 0) };
            SAI_Filtre = new TextBox { Dock = DockStyle.Top, Font = Theme.Police, PlaceholderText = "Nom, référence, ville..." };
            CroixEffacer.Ajoute(SAI_Filtre);
            // The timer delays the filter: each keystroke stops and restarts it, so the list
            // reloads once, 350 ms after the last key. Typing "abc" quickly gives a single reload.
            // The timer also stops itself on `Tick`, so it never fires twice.
            System.Windows.Forms.Timer minuteur = new() { Interval = 350 };
            minuteur.Tick += (_, _) => { minuteur.Stop(); Protege(() => AfficheListe(true)); };
            // Text cleared by code (_remplit) only stops it: the caller reloads the list itself.
            SAI_Filtre.TextChanged += (_, _) => { minuteur.Stop(); if (!_remplit) minuteur.Start(); };
            filtreInterne.Controls.Add(SAI_Filtre);
            AjouteDans(filtre, filtreInterne);

            // --- ordre dans la zone remplissante : les familles prennent ce qui reste, les autres
            // cartes se calent au-dessus ---
            _gauche.Controls.Add(_carteFamilles);
            _gauche.Controls.Add(Espace());
            _gauche.Controls.Add(_carteAffichage);
            _gauche.Controls.Add(Espace());
            _gauche.Controls.Add(filtre);
            _gauche.Controls.Add(Espace());
            // Added last, so docked first. Top to bottom the column reads: zones, filter, display
            // boxes, then families filling the rest, with a 10 px spacer between each.
            _gauche.Controls.Add(carteZones);
        }

        /// <summary>Place le contenu dans la zone interne blanche d'une carte.</summary>
        private static void AjouteDans(Panel carte, Control c)
            => carte.Controls.OfType<Panel>().First(p => p.Dock == DockStyle.Fill).Controls.Add(c);

        /// <summary>
        /// A 10 px top-docked spacer in the window background colour, used between cards.
        /// </summary>
        private static Control Espace() => new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Look.Fond };

        /// <summary>Une carte = un bandeau de titre + une zone interne blanche ou poser des controles.</summary>
        private static Panel Carte(string titre, out Label bandeau)
        {
            // The 1 px padding on the grey panel leaves a 1 px grey border showing around the
            // white interior.
            Panel c = new()   // fond gris du cadre
            {
                BackColor = Look.Cadre,
                Padding = new Padding(1)
            };

            // The title label goes back to the caller through `out`. The calls in this file
            // discard it with `out _`.
            bandeau = new Label
            {
                Text = titre,
                Dock = DockStyle.Top,
                Height = 28,
                BackColor = Look.FondTitre,
                ForeColor = Look.TexteTitre,
                Font = Theme.PoliceTitre,
                Padding = new Padding(10, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false
            };

            Panel interne = new() { Dock = DockStyle.Fill, BackColor = Color.White };
            c.Controls.Add(interne);
            c.Controls.Add(bandeau);
            // le remplissage bat le bandeau : on le remet en haut de l'ordre -
            interne.BringToFront(); // sans ça le titre est recouvert
            return c;
        }

        // une ligne : le nom, en gras si choisi, et le nombre en gris a sa droite
        private static void DessineChoix(object? sender, DrawItemEventArgs e)
        {
            // Index −1 is drawn when the list is empty, and items that are not `ElementChoix` have
            // nothing to show, so both cases draw nothing.
            if (e.Index < 0 || sender is not ListBox l || l.Items[e.Index] is not ElementChoix el)
                return;
            // A selected row gets a light blue background and a bold name in `TexteOk`. Other rows
            // get white with a regular name in the theme text colour.
            bool actif = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush fond = new(actif ? Color.FromArgb(227, 236, 247) : Color.White))
                e.Graphics.FillRectangle(fond, e.Bounds);
            // The text area is inset 10 px on each side. The name is drawn left-aligned with an
            // ellipsis and the count right-aligned in grey in the same rectangle. `NoPrefix` keeps
            // an ampersand in a name as a literal character.
            Rectangle r = new(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 20, e.Bounds.Height);
            using Font gras = new(Theme.Police, actif ? FontStyle.Bold : FontStyle.Regular);
            TextRenderer.DrawText(e.Graphics, el.Nom, gras, r, actif ? TexteOk : Theme.Texte,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(e.Graphics, el.Nombre, Theme.Police, r, Gris,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        // --- liste -----------------------------------------------------

        private void ConstruitListe(Panel centre)
        {
            Panel cadre = new()   // fond gris du cadre
            {
                Dock = DockStyle.Fill,
                BackColor = Look.Cadre,
                Padding = new Padding(1)
            };

            Panel entete = new()
            {
                Dock = DockStyle.Top,
                Height = 38,
                BackColor = Color.White,
                Padding = new Padding(12, 0, 12, 0)
            };
            // Paints a light 1 px line along the bottom of the title bar to separate it from the
            // grid.
            entete.Paint += (_, e) =>
            {
                using Pen p = new(Color.FromArgb(227, 232, 238));
                e.Graphics.DrawLine(p, 0, entete.Height - 1, entete.Width, entete.Height - 1);
            };
            _titreListe = new Label
            {
                Dock = DockStyle.Left,
                AutoSize = false,
                Width = 520,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = TexteOk,
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false
            };
            _resumeListe = new Label
            {
                Dock = DockStyle.Fill,
                Font = Theme.Police,
                ForeColor = Gris,
                TextAlign = ContentAlignment.MiddleRight,
                UseMnemonic = false
            };
            // `_titreListe`, added last, is docked first and takes the left 520 px. `_resumeListe`
            // fills the remaining space and sits right-aligned against the right edge.
            entete.Controls.Add(_resumeListe);
            entete.Controls.Add(_titreListe);

            _table = new SfDataGrid
            {
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false,
                Name = "TABLE_PRINCIPALE"
            };
            Theme.StyleTable(_table, false);
            _table.QueryCellStyle += StyleCellule;
            // A new row resets the chosen delivery note and order to 0 before the detail pane is
            // refreshed. Selection changes made while `_remplit` is set are ignored.
            _table.SelectionChanged += (_, _) => { if (!_remplit) { _blChoisi = 0; _cdeChoisie = 0; Protege(AfficheDetail); } };
            _table.CellDoubleClick += (_, e) =>
            {
                // Double-clicks on headers or any row that is not a data row are ignored.
                if (e.DataRow.RowType != RowType.DefaultRow)
                    return;
                // la cellule du fournisseur se choisit a part : pas de fiche au double-clic
                if (_section == Section.ACommander && e.DataColumn?.GridColumn?.MappingName == "NOMFOURNISSEUR")
                    return;
                Protege(ModifieSelection);
            };
            // fournisseur à commander : on le choisit, la case s'enregistre -
            _table.CurrentCellEndEdit += (_, e) =>
            {
                // Only an edit that ends in the supplier column of the to-order section, on a row
                // backed by a `DataRowView`, is handled. Every other edit returns at once.
                if (_section != Section.ACommander || e.DataColumn?.GridColumn?.MappingName != "NOMFOURNISSEUR"
                    || e.DataRow?.RowData is not DataRowView r)
                    return;
                // Worked example: for reference "R1" whose stored supplier is empty, choosing "B"
                // writes "B" into PRODUIT. If the stored supplier is "A", the table keeps "A" and
                // `_fournisseurChoisi["R1"]` becomes "B". Clearing the cell stores "" in the
                // dictionary.
                String reference = Txt(r["REFERENCE"]).Trim(), nom = Txt(r["NOMFOURNISSEUR"]);
                // le produit sans fournisseur garde celui-ci ; sinon le choix ne vaut que pour cet ecran
                if (nom != "" && Txt(Bdd.Valeur("SELECT NOMFOURNISSEUR FROM PRODUIT WHERE REFERENCE = @R",
                    ("@R", reference))).Trim() == "")
                    Bdd.Execute("UPDATE PRODUIT SET NOMFOURNISSEUR = @F WHERE REFERENCE = @R",
                        ("@F", nom), ("@R", reference));
                else
                    _fournisseurChoisi[reference] = nom;
                // The detail pane is refreshed so it reflects the supplier just chosen.
                Protege(AfficheDetail);
            };

            ContextMenuStrip menuListe = new() { Font = Theme.Police };
            // The menu is rebuilt each time it opens, because its items depend on the section. If
            // the section adds no items, opening is cancelled so no empty menu appears.
            menuListe.Opening += (_, e) =>
            {
                menuListe.Items.Clear();
                RemplitMenuListe(menuListe);   // les actions dépendent de la section affichée
                e.Cancel = menuListe.Items.Count == 0;
            };
            _table.ContextMenuStrip = menuListe;

            cadre.Controls.Add(_table);
            cadre.Controls.Add(entete);
            _table.BringToFront(); // sinon la grille recouvre le bandeau
            centre.Controls.Add(cadre);
        }

        /// <summary>Les colonnes de la section affichée. Elles ne sont reformées que si l'on a
        /// changé d'onglet : dans un onglet, ordre, largeurs et filtre sont ceux du client.</summary>
        private void Colonnes(params (string champ, string titre, int largeur, string format)[] colonnes)
        {
            // `_colonnesDe` records which section the current columns were built for. A repeat
            // call for the same section leaves the columns, and whatever the user changed on them,
            // untouched.
            if (_colonnesDe == _section && _table.Columns.Count > 0)
                return;
            _colonnesDe = _section;
            _table.Columns.Clear();
            // Each rebuild starts with the grid and every column read-only.
            _table.AllowEditing = false;
            foreach (var (champ, titre, largeur, format) in colonnes)
            {
                // A non-empty format string makes a right-aligned numeric column using that
                // format. An empty one makes a plain text column.
                GridColumn c = format != ""
                    ? new GridNumericColumn { Format = format, CellStyle = { HorizontalAlignment = HorizontalAlignment.Right } }
                    : new GridTextColumn();
                c.MappingName = champ;
                c.HeaderText = titre;
                c.AllowEditing = false;
                // A width of 0 or less makes the column take the grid's remaining width instead of
                // a fixed one.
                if (largeur > 0)
                    c.Width = largeur;
                else
                    c.AutoSizeColumnsMode = AutoSizeColumnsMode.Fill;   // le libellé prend la place disponible
                _table.Columns.Add(c);
            }
        }


        private void StyleCellule(object? sender, QueryCellStyleEventArgs e)
        {
            // stock : a suivre, rupture mise en évidence (sections produits et a commander)
            if (e.DataRow?.RowData is DataRowView r)
            {
                // Stock colouring applies only when the row's table has a MINI column.
                if (e.Column.MappingName == "STOCK" && r.Row.Table.Columns.Contains("MINI"))
                {
                    // Worked example: stock 0 or −2 gets the zero style. Stock 3 with mini 5 gets
                    // the low style. Stock 5 with mini 5 keeps the normal style.
                    decimal stock = Dec(r["STOCK"]), mini = Dec(r["MINI"]);
                    if (stock <= 0)
                    {
                        e.Style.BackColor = FondZero;
                        e.Style.TextColor = TexteZero;
                        e.Style.Font.Bold = true;
                    }
                    else if (stock < mini)
                    {
                        e.Style.BackColor = FondBas;
                        e.Style.TextColor = TexteBas;
                        e.Style.Font.Bold = true;
                    }
                }
                else if (e.Column.MappingName is "REFERENCE" or "NOM" or "NOMFOURNISSEUR")
                {
                    // les codes et libellés en bleu
                    e.Style.TextColor = TexteOk;
                    // The code and name columns take this bold blue style whenever the column is
                    // not a STOCK column coloured above.
                    e.Style.Font.Bold = true;
                }
                // produit plus a utiliser : grisé
                if (r.Row.Table.Columns.Contains("PLUSAUTILISER") && Dec(r["PLUSAUTILISER"]) == 1)
                    e.Style.TextColor = Color.FromArgb(154, 163, 174);
            }
        }

        // --- choix d'une section ---------------------------------------

        private void ChoisitSection(Section s)
        {
            // The section is stored first, because `RemplitActionsSection`, `Colonnes` and the
            // grid handlers all read `_section`.
            _section = s;
            foreach (KeyValuePair<Section, OngletSection> o in _onglets)
                o.Value.Selectionne = o.Key == s;
            // The family tree and the display boxes are shown only in the Products section.
            _carteFamilles.Visible = _carteAffichage.Visible = s == Section.Produits;
            RemplitActionsSection();
            // Clearing the filter under `_remplit` stops `TextChanged` from starting the timer.
            // The `finally` resets the flag even if the assignment throws.
            _remplit = true;
            try
            {
                SAI_Filtre.Text = "";
            }
            finally
            {
                _remplit = false;
            }
            // The list is reloaded here, directly, because clearing the filter above does not
            // trigger a reload.
            AfficheListe(false);
        }

        private void ChangeUtilisateur()
        {
            // The login dialog is disposed before anything else runs. If it is cancelled, the
            // method returns and nothing changes.
            using (Fen_Login w = new(true))
            {
                if (w.ShowDialog(this) != DialogResult.OK)
                    return;
            }
            // `Licence.NotePoste` is called only when `Globales.ModeFonctionnement` is "CS".
            if (Globales.ModeFonctionnement == "CS")
                Licence.NotePoste();
            // After a successful login the welcome text and every view are refreshed, and focus
            // returns to `SAI_ChampCB`.
            AfficheBienvenue();
            RafraichitTout();
            SAI_ChampCB.Focus();
        }
    }
}
