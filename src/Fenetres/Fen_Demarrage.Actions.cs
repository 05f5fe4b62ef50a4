/*
 * Holds the actions of the start screen: context menus, create, change and delete handlers for
 * products, scraps, recipients, suppliers, supplier orders and delivery notes, and the building of
 * the right-hand detail panel. Menu items and buttons run their action through Protege. The action
 * opens a modal form and, when that reports a change, calls one of the Apres* methods. These
 * methods reload with RafraichitTout, restore a selection or set _cdeChoisie or _blChoisi, rebuild
 * the cards with AfficheDetail and give focus back to SAI_ChampCB. The state they share is
 * _section, the selected row of _table, and the numbers _cdeAffichee and _blAffiche that the order
 * and delivery-note actions work on.
 */
using ZalriTix.Etats;
using System.Data;
using System.Runtime.InteropServices;
using ZalriTix.Commun;
using static ZalriTix.Commun.Indicateurs;
using static ZalriTix.Commun.Outils;
using static ZalriTix.Commun.Theme;

namespace ZalriTix.Fenetres;

/// <summary>
/// Écran de démarrage : en haut, les sections sélectionnables
///   PRODUITS, DESTINATAIRES, FOURNISSEURS, PRODUITS À COMMANDER.
/// La liste des produits peut porter uniquement les chutes (case
/// « Voir les chutes »).
///
/// La colonne de droite est la fiche de ce qu'on a cliqué : ses infos, des
/// boutons d'action, puis les derniers mouvements.
/// </summary>
public partial class Fen_Demarrage : Form
{
    /// <summary>
    /// Builds the list's context menu from the current section. Create items are always present.
    /// Items that change, copy or delete only appear when a row is selected. The scrap items also
    /// need _gestionChute. ACommander shares the product menu.
    /// </summary>
    void RemplitMenuListe(ContextMenuStrip m)
    {
        // Each item has no image, and its click runs through Protege like every other action in
        // this file.
        void Item(string texte, Action action)
            => m.Items.Add(texte, null!, (_, _) => Protege(action));

        // Only a bound row counts as a choice; an empty selection or a non-DataRowView item gives
        // false.
        bool choix = _table.SelectedItem is DataRowView;
        switch (_section)
        {
            case Section.Produits or Section.ACommander:
                Item("Nouveau produit", NouveauProduit);
                if (choix)
                {
                    Item("Modifier le produit", ModifieSelection);
                    Item("Dupliquer le produit", DupliqueProduit);
                    Item("Supprimer le produit", SupprimeProduit);
                    if (_gestionChute)
                    {
                        m.Items.Add(new ToolStripSeparator());
                        Item("Nouvelle chute", NouvelleChute);
                        Item("Rechercher une chute", RechercheChute);
                    }
                }
                break;
            case Section.Destinataires:
                Item("Nouveau destinataire", NouveauDestinataire);
                if (choix)
                {
                    Item("Modifier le destinataire", ModifieSelection);
                    Item("Supprimer le destinataire", SupprimeDestinataire);
                    m.Items.Add(new ToolStripSeparator());
                    Item("Nouveau BL", NouveauBL);
                }
                break;
            case Section.Fournisseurs:
                Item("Nouveau fournisseur", NouveauFournisseur);
                if (choix)
                {
                    Item("Modifier le fournisseur", ModifieSelection);
                    Item("Supprimer le fournisseur", SupprimeFournisseur);
                    m.Items.Add(new ToolStripSeparator());
                    Item("Nouvelle commande", NouvelleCommande);
                }
                break;
        }
    }

    // --- destinataires / fournisseurs ---------------------------------------

    void NouveauDestinataire()
    {
        // The form returns 0 when nothing was created. Any other number is turned into text with
        // the Fr culture, so ApresFiche can find the new row by its key.
        var num = Fiche_Destinataire.Ouvre(this, "Création", 0);
        if (num != 0) ApresFiche(Convert.ToString(num, Fr)!);
    }

    void SupprimeDestinataire()
    {
        long num = DestinataireChoisi();
        // A number of 0 means no recipient row is usable. Passing null to ApresFiche keeps the
        // current selection and only refreshes.
        if (num != 0 && Fiche_Destinataire.Supprime(num)) ApresFiche(null!);
    }

    void NouveauFournisseur()
    {
        // The name returned by the supplier form is used as the key for selecting the row again.
        ApresFiche(Fiche_Fournisseur.Ouvre(this, "Création", ""));
    }

    void SupprimeFournisseur()
    {
        string nom = FournisseurChoisi();
        // An empty name is the "nothing selected" value returned by FournisseurChoisi.
        if (nom != "" && Fiche_Fournisseur.Supprime(nom)) ApresFiche(null!);
    }

    /// <summary>Recharge tout ; sans clé et avec une ligne sélectionnée, réaffiche son détail,
    /// sinon, si une clé vient d'être créée, la sélectionne de nouveau.</summary>
    void ApresFiche(string cle)
    {
        // With a null key, the list is refreshed only when a row is still selected, and that row's
        // detail is redrawn without any new selection.
        if (cle == null && _table.SelectedItem != null)
        {
            RafraichitTout();
            AfficheDetail();
            return;
        }
        // A null key with no selection returns at once, so nothing is reloaded and focus does not
        // move.
        if (cle == null) return;
        RafraichitTout();
        // The detail is redrawn only if the key is found again after the reload. Otherwise the
        // panel keeps its previous cards.
        if (Reselectionne(cle))
        {
            AfficheDetail();
        }
        SAI_ChampCB.Focus();
    }

    string? ProduitChoisi()
    {
        // Returns null outside the two product sections or without a bound row. Callers use null
        // to skip their work.
        if (_section is not (Section.Produits or Section.ACommander)
            || _table.SelectedItem is not DataRowView row)
            return null;
        return Txt(row["REFERENCE"]);
    }

    void MenuChutes()
    {
        // A new strip is built on each call, so its items never pile up between openings.
        var m = new ContextMenuStrip { Font = Police };
        m.Items.Add("Nouvelle chute...", null!, (_, _) => Protege(NouvelleChute));
        m.Items.Add("Rechercher une chute...", null!, (_, _) => Protege(RechercheChute));
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Supprimer les chutes utilisées (stock à 0)", null!, (_, _) => Protege(() =>
        {
            // Reloads only when at least one used scrap was deleted; a count of 0 leaves the
            // screen untouched.
            if (Fiche_Chutes.SupprimeUtilisees() > 0)
            {
                RafraichitTout();
                AfficheDetail();
            }
        }));
        // Dispose is posted with BeginInvoke instead of being called in the handler, so the strip
        // is not disposed from inside its own Closed event.
        m.Closed += (_, _) => BeginInvoke(() => m.Dispose());
        m.Show(Cursor.Position);
    }

    void NouvelleChute()
    {
        ApresFicheProduit(Fiche_Chutes.Ouvre(this));
    }

    void RechercheChute()
    {
        string? reference = Fen_RechercheChute.Ouvre(this);
        // A null reference means the search form was cancelled.
        if (reference == null) return;
        // The reference can only be found in the product list, so the section is switched first.
        if (_section != Section.Produits) ChoisitSection(Section.Produits);
        // The scrap box is only checked when the first search fails and the box is visible and
        // unchecked. The result of the second search is ignored, and AfficheDetail shows whatever
        // ends up selected.
        if (!Reselectionne(reference) && CB_Chutes.Visible && !CB_Chutes.Checked)
        {
            // active les chutes puis sélectionne de nouveau
            CB_Chutes.Checked = true;
            Reselectionne(reference);
        }
        AfficheDetail();
        SAI_ChampCB.Focus();
    }

    void NouveauProduit()
    {
        ApresFicheProduit(Fiche_Produit.Ouvre(this, "Création", ""));
    }

    void DupliqueProduit()
    {
        // The property pattern { } only matches a non-null reference, so copying is skipped
        // without a selected product.
        if (ProduitChoisi() is { } reference)
            ApresFicheProduit(Fiche_Produit.Ouvre(this, "Duplication", reference));
    }

    void SupprimeProduit()
    {
        if (ProduitChoisi() is not { } reference) return;
        if (!Fiche_Produit.Supprime(reference)) return;
        // No reference is left to select again after a deletion, so this refills the zones and
        // families and redraws the list instead of calling ApresFicheProduit.
        RemplitZones();
        RemplitFamilles();
        AfficheListe(false);
    }

    /// <summary>Recharge tout (le produit a pu changer), garde la sélection sur la
    /// fiche produit et réaffiche.</summary>
    void ApresFicheProduit(string? reference)
    {
        // A null reference means the form made no change, so nothing is reloaded.
        if (reference == null) return;
        RafraichitTout();
        // The or pattern binds to the is test, so the && applies afterwards. Reselectionne is only
        // tried in the two product sections, and the detail is redrawn only when the reference is
        // found.
        if (_section is Section.Produits or Section.ACommander && Reselectionne(reference))
        {
            AfficheDetail();
        }
        SAI_ChampCB.Focus();
    }

    void AfficheDetail()
    {
        // Layout is held until ResumeLayout, so removing and adding many controls causes a single
        // layout pass.
        _detail.SuspendLayout();
        // The controls are copied into a list first, because removing them while looping over the
        // live collection would skip every other one.
        foreach (Control c in _detail.Controls.Cast<Control>().ToList())
        {
            _detail.Controls.Remove(c);
            c.Dispose();
        }
        DataRowView? ligne = _table.SelectedItem as DataRowView;
        var cartes = new List<Control>();
        switch (_section)
        {
            case Section.Produits:
                if (ligne != null) cartes.AddRange(DetailProduit(Txt(ligne["REFERENCE"])));
                break;
            case Section.Destinataires:
                if (ligne != null) cartes.AddRange(DetailDestinataire(Convert.ToInt64(ligne["CODE"]), Txt(ligne["NOM"])));
                break;
            case Section.Fournisseurs:
                if (ligne != null) cartes.AddRange(DetailFournisseur(Txt(ligne["NOMFOURNISSEUR"])));
                break;
            // ACommander and any other section build their cards even when no row is selected.
            default:
                cartes.AddRange(DetailACommander());
                break;
        }
        // Without any card, a single centred label fills the panel.
        if (cartes.Count == 0)
        {
            cartes.Add(new Label { Text = "Aucune ligne choisie.", Dock = DockStyle.Top, Height = 40, ForeColor = Gris, Font = Police, TextAlign = ContentAlignment.MiddleCenter });
        }
        // Only Panel cards are resized; the placeholder Label keeps its height of 40.
        foreach (var c in cartes.OfType<Panel>()) AjusteHauteur(c);
        // Dock Top controls added later sit above earlier ones, so cards are added from last to
        // first with a spacer after each card except the first. With three cards, the order added
        // is c2, spacer, c1, spacer, c0, which shows c0, spacer, c1, spacer, c2 from the top.
        for (int i = cartes.Count - 1; i >= 0; i--)
        {
            _detail.Controls.Add(cartes[i]);
            if (i > 0) _detail.Controls.Add(Espace());
        }
        _detail.ResumeLayout();
    }

    /// <summary>Taille la carte sur la somme des lignes Dock Top de sa liste (Fill),
    /// plus la hauteur du titre s'il a un texte.</summary>
    static void AjusteHauteur(Panel carte)
    {
        // The card is left as it is when it has no Fill list or the list is empty.
        var liste = carte.Controls.OfType<Panel>().FirstOrDefault(p => p.Dock == DockStyle.Fill);
        if (liste == null || liste.Controls.Count == 0) return;
        var titre = carte.Controls.OfType<Label>().FirstOrDefault();
        // Only Dock Top children are counted. For rows of 24, 24 and 26 with a 30-high titled
        // label, the height is 74 + 30 + 2 = 106.
        int grille = liste.Controls.Cast<Control>().Where(c => c.Dock == DockStyle.Top).Sum(c => c.Height);
        carte.Height = grille + (titre is { Text.Length: > 0 } ? titre.Height : 0) + 2;
    }

    /// <summary>Carte Dock Top de la hauteur donnée ; un titre vide masque le titre.
    /// Rend la carte et sa liste (Fill).</summary>
    static (Panel, Panel) CarteDetail(string titre, int hauteur)
    {
        // Carte must create a Label and a Fill Panel inside the card, because First throws when
        // either is missing.
        var fond = Carte(titre, out _);
        fond.Dock = DockStyle.Top;
        fond.Height = hauteur;
        // Clearing the text as well as hiding the label makes AjusteHauteur leave out its height,
        // since it tests Text.Length.
        if (titre == "")
        {
            var intertitre = fond.Controls.OfType<Label>().First();
            intertitre.Visible = false;
            intertitre.Text = "";
        }
        return (fond, fond.Controls.OfType<Panel>().First(p => p.Dock == DockStyle.Fill));
    }

    /// <summary>
    /// UseMnemonic false shows an ampersand as itself, and AutoEllipsis cuts long text with an
    /// ellipsis instead of wrapping it.
    /// </summary>
    static Label Ligne(string texte, Font police, Color couleur, int hauteur = 22)
        => new()
        {
            Text = texte,
            Dock = DockStyle.Top,
            Height = hauteur,
            Font = police,
            ForeColor = couleur,
            Padding = new(12, 0, 12, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false,
            AutoEllipsis = true,
        };

    /// <summary>
    /// The Left label is added after the Fill label, so docking lays it out first. It takes 150
    /// pixels on the left, and the value fills the rest, aligned right.
    /// </summary>
    static Control Info(string libelle, string valeur)
        => new Panel
        {
            Dock = DockStyle.Top,
            Height = 24,
            BackColor = Color.White,
            Padding = new(12, 0, 12, 0),
            Controls =
            {
                new Label { Text = valeur, Dock = DockStyle.Fill, Font = Police, ForeColor = Texte, TextAlign = ContentAlignment.MiddleRight, UseMnemonic = false, AutoEllipsis = true },
                new Label { Text = libelle, Dock = DockStyle.Left, Width = 150, Font = Police, ForeColor = Gris, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false },
            },
        };

    Control Boutons(params (string texte, Action action, bool principal)[] boutons)
    {
        // WrapContents false keeps all the buttons on one row, even when they are wider than the
        // bar.
        var barre = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            BackColor = Color.White,
            Padding = new(10, 8, 6, 0),
            WrapContents = false,
        };
        // Paints a one-pixel line along the top edge of the bar on each repaint.
        barre.Paint += (_, e) =>
        {
            using var trait = new Pen(Color.FromArgb(0xe3, 0xe8, 0xee));
            e.Graphics.DrawLine(trait, 0, 0, barre.Width, 0);
        };
        foreach (var (texte, action, principal) in boutons)
        {
            // The width is the measured text plus 24, but never below 76. Text 40 wide gives 76,
            // and text 100 wide gives 124.
            var b = new BoutonCampinGest
            {
                Text = texte,
                AutoSize = false,
                Size = new(Math.Max(76, TextRenderer.MeasureText(texte, Police).Width + 24), 30),
                Principal = principal,
                Margin = new Padding(0, 0, 6, 0),
            };
            b.Click += (_, _) => Protege(action);
            barre.Controls.Add(b);
        }
        return barre;
    }

    /// <summary>Pose les lignes Dock Top à l'envers pour qu'elles s'affichent
    /// dans l'ordre donné.</summary>
    static void Empile(Panel fond, params Control[] lignes)
    {
        // Example: lines a, b, c are added as c, b, a and shown as a, b, c from the top.
        for (int i = lignes.Length - 1; i >= 0; i--) fond.Controls.Add(lignes[i]);
    }

    static Control LigneMouvement(string texte, string quantite, bool positif)
    {
        var ligne = new Panel
        {
            Dock = DockStyle.Top,
            Height = 26,
            BackColor = Color.White,
            Padding = new(12, 0, 12, 0),
        };
        // The Fill text label is added before the Right quantity label, so the quantity keeps its
        // 70 pixels and the text gets what is left.
        ligne.Controls.Add(new Label { Text = texte, Dock = DockStyle.Fill, Font = Police, ForeColor = Texte, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, AutoEllipsis = true });
        ligne.Controls.Add(new Label
        {
            Text = quantite,
            Dock = DockStyle.Right,
            Width = 70,
            Font = PoliceTitre,
            TextAlign = ContentAlignment.MiddleRight,
            UseMnemonic = false,
            ForeColor = positif ? Color.FromArgb(0x1e, 0x56, 0x31) : TexteZero,
        });
        // Draws a light separator line along the top of each movement row.
        ligne.Paint += (_, e) =>
        {
            using var trait = new Pen(Color.FromArgb(0xf0, 0xf2, 0xf5));
            e.Graphics.DrawLine(trait, 0, 0, ligne.Width, 0);
        };
        return ligne;
    }

    void MouvementProduit(string reference, int sens)
    {
        // The detail is reloaded only when the movement form reports that a movement was recorded.
        if (Mouvements.Nouveau(this, reference, sens)) ApresMouvement();
    }

    /// <summary>Transfert de stock entre deux zones.</summary>
    void Transfert(string reference)
    {
        if (Fen_TransfertInterZone.Ouvre(this, reference)) ApresMouvement();
    }

    void Flash(bool sortie)
    {
        if (Fen_Flash.Ouvre(this, sortie)) ApresMouvement();
    }

    /// <summary>Inventaire du stock.</summary>
    void Inventaire()
    {
        if (Fen_Inventaire.Ouvre(this)) ApresMouvement();
    }

    /// <summary>Tous les mouvements du produit.</summary>
    void TousLesMouvements(string reference)
    {
        // The using block keeps the form alive until Modifie has been read after ShowDialog
        // returns.
        using var modale = new Fen_MVTSTOCK(reference, "", "");
        modale.ShowDialog(this);
        if (modale.Modifie) ApresMouvement();
    }

    void ApresMouvement()
    {
        // No selection is restored here: AfficheDetail uses whatever row is selected after the
        // reload.
        RafraichitTout();
        AfficheDetail();
        SAI_ChampCB.Focus();
    }

    string FournisseurChoisi()
    {
        // An empty string stands for "no supplier": the section is wrong or no row is bound.
        if (_section != Section.Fournisseurs || _table.SelectedItem is not DataRowView ligne)
            return "";
        return Txt(ligne["NOMFOURNISSEUR"]);
    }

    /// <summary>Initialisation d'une commande fournisseur.</summary>
    void NouvelleCommande()
    {
        string nom = FournisseurChoisi();
        if (nom == "")
        {
            Outils.Info("Sélectionnez d'abord un fournisseur.");
            return;
        }
        // Nouvelle returns 0 when no order was created, and then nothing is reloaded.
        long num = Fen_CommandeFournisseur.Nouvelle(this, nom);
        if (num != 0) ApresCommande(num);
    }

    void ModifieCommande()
    {
        // A number of 0 means no order is shown in the detail, so the action does nothing.
        if (_cdeAffichee == 0) return;
        // The number is copied before the form opens and the screen reloads, so ApresCommande
        // receives it even if _cdeAffichee changes in the meantime.
        long num = _cdeAffichee;
        // Modifie returns nothing that is checked here, so the screen is always reloaded after the
        // form closes.
        Fen_CommandeFournisseur.Modifie(this, num);
        ApresCommande(num);
    }

    void DupliqueCommande()
    {
        if (_cdeAffichee == 0) return;
        // The copy's own number is passed on, so the detail moves to the new order.
        long num = Fen_CommandeFournisseur.Duplique(this, _cdeAffichee);
        if (num != 0) ApresCommande(num);
    }

    void SupprimeCommande()
    {
        if (_cdeAffichee == 0 || !Fen_CommandeFournisseur.Supprime(_cdeAffichee)) return;
        // After a deletion, 0 is passed so that no order number is kept.
        ApresCommande(0);
    }

    void ReceptionneCommande()
    {
        if (_cdeAffichee == 0)
        {
            Outils.Info("Sélectionnez d'abord une commande dans la fiche du fournisseur.");
            return;
        }
        long num = _cdeAffichee;
        // Reloads only when the reception form reports that a reception was saved.
        if (Fen_ReceptionCommande.Receptionne(this, num)) ApresCommande(num);
    }

    /// <summary>Clôture du reliquat de la commande affichée.</summary>
    void AnnuleReliquat()
    {
        if (_cdeAffichee == 0) return;
        long num = _cdeAffichee;
        // Reloads only when closing the remaining quantities succeeded.
        if (Fen_CommandeFournisseur.AnnuleReliquat(num)) ApresCommande(num);
    }

    void ApresCommande(long num)
    {
        RafraichitTout();
        // _cdeChoisie is set after RafraichitTout and before AfficheDetail, so the rebuilt cards
        // see num.
        _cdeChoisie = num;
        AfficheDetail();
        SAI_ChampCB.Focus();
    }

    long DestinataireChoisi()
    {
        // A null CODE gives 0 instead of a failing Convert.ToInt64, the same value as "no row" or
        // "wrong section".
        if (_section == Section.Destinataires && _table.SelectedItem is DataRowView ligne && ligne["CODE"] is not DBNull)
            return Convert.ToInt64(ligne["CODE"]);
        return 0;
    }

    /// <summary>Initialisation d'un bon de livraison.</summary>
    void NouveauBL()
    {
        long destinataire = DestinataireChoisi();
        if (destinataire == 0)
        {
            Outils.Info("Sélectionnez d'abord un destinataire.");
            return;
        }
        // Fen_BL.Nouveau returns 0 when no note was created.
        long num = Fen_BL.Nouveau(this, destinataire);
        if (num != 0) ApresBL(num);
    }

    void ModifieBL()
    {
        if (_blAffiche == 0) return;
        // As with orders, the number is taken before the form and reload, and the screen is
        // reloaded whatever the form did.
        long num = _blAffiche;
        Fen_BL.Modifie(this, num);
        ApresBL(num);
    }

    void DupliqueBL()
    {
        if (_blAffiche == 0) return;
        long num = Fen_BL.Duplique(this, _blAffiche);
        if (num == 0) return;
        // code du destinataire du BL copié, pour le re-sélectionner
        object? destinataire = Bdd.Valeur("SELECT CODE FROM BL WHERE NUMBL = @N", ("@N", num));
        ApresBL(num);
        // Selecting the recipient row again changes the detail, so _blChoisi is set again and the
        // cards are rebuilt. A null code or a failed selection leaves the detail from ApresBL as
        // it is.
        if (destinataire is not null and not DBNull && Reselectionne(Convert.ToString(destinataire, Fr)!))
        {
            _blChoisi = num;
            AfficheDetail();
        }
    }

    /// <summary>Retour de marchandises sur le BL de la fiche.</summary>
    void RetourBL()
    {
        if (_blAffiche == 0)
        {
            Outils.Info("Choisissez d'abord le bon de livraison dans la fiche du destinataire.");
            return;
        }
        long num = _blAffiche;
        // Reloads and confirms only when the return form reports that it saved something.
        if (Fen_RetourBL.Ouvre(this, num, false))
        {
            Outils.Info("Le retour de marchandises a bien été enregistré.");
            ApresBL(num);
        }
    }

    /// <summary>« Commandes fournisseurs » : crée les commandes pour les produits
    /// « à commander », puis en propose l'ouverture.</summary>
    void CreeCommandes()
    {
        // Only works in ACommander with a DataTable as the source; otherwise it returns without a
        // message.
        if (_section != Section.ACommander || _table.DataSource is not DataTable table) return;
        // Rows come from DefaultView, so only rows that pass the view's filter are sent, in the
        // view's order.
        var lignes = table.DefaultView.Cast<DataRowView>().Select(v => v.Row).ToList();
        if (lignes.Count == 0) { Outils.Info("Aucun produit à commander."); return; }
        var crees = Fen_CommandeFournisseur.CreeDepuisACommander(lignes, _zone);
        // When no order was created, the method stops before any reload.
        if (crees.Count == 0) return;
        // Clears _fournisseurChoisi before the reload that follows.
        _fournisseurChoisi.Clear();
        RafraichitTout();
        // Each created order is opened in turn with a modal dialog. The message lists the document
        // numbers. The list is reloaded again afterwards because those dialogs can change the orders.
        if (OuiNon(crees.Count + " commande(s) en attente créée(s) : "
            + string.Join(", ", crees.Select(c => c.numeroPiece)) + "." + Environment.NewLine + Environment.NewLine
            + "Voulez-vous les ouvrir maintenant pour les vérifier ?"))
            foreach (var c in crees) Fen_CommandeFournisseur.Modifie(this, c.num);
        RafraichitTout();
    }

    /// <summary>Impression de la liste « Produits à commander ».</summary>
    void ImprimeACommander()
    {
        // The check counts every row of the table, while the printed table and the "produit(s)"
        // count come from DefaultView, so the view's filter and sort apply to the print.
        if (_table.DataSource is not DataTable table || table.Rows.Count == 0)
        {
            Outils.Info("La table est vide.");
            return;
        }
        // The numeric columns use the format #,##0.##, which groups thousands and shows at most
        // two decimals, so 1234.567 prints as 1,234.57 with the culture's separators.
        ImpressionsStock.Apercu(this, new EtatTable(
            table.DefaultView.ToTable(),
            "Produits à commander (stock mini atteint)",
            "",
            table.DefaultView.Count + " produit(s)",
            ("REFERENCE", "Référence", 110f, null, false),
            ("LIBPROD", "Libellé", 300f, null, false),
            ("NOMFOURNISSEUR", "Fournisseur", 160f, null, false),
            ("STOCK", "Stock", 60f, "#,##0.##", true),
            ("MINI", "Mini", 60f, "#,##0.##", true),
            ("ENCDE", "En commande", 80f, "#,##0.##", true),
            ("PROPOSE", "À commander", 80f, "#,##0.##", true)), "Produits à commander");
    }

    void SupprimeBL()
    {
        // Does nothing when no note is shown or when the deletion does not go through.
        if (_blAffiche == 0 || !Fen_BL.Supprime(_blAffiche)) return;
        _blChoisi = 0;
        ApresBL(0);
    }

    void ApresBL(long num)
    {
        RafraichitTout();
        // _blChoisi is set after RafraichitTout and before AfficheDetail, so the rebuilt cards see
        // num.
        _blChoisi = num;
        AfficheDetail();
        SAI_ChampCB.Focus();
    }

    void RendPiece(Control ligne, bool choisie, Action choisir, Action ouvrir, ContextMenuStrip menu)
    {
        var fondChoisi = Color.FromArgb(0xe3, 0xec, 0xf7);
        // The chosen colour doubles as the marker for the selected row when another row is
        // clicked.
        if (choisie) ligne.BackColor = fondChoisi;
        void Rends(Control c)
        {
            // The cards are not rebuilt on a click: the row keeps the second click of a
            // double-click, and under Mono the context menu that opens after Click. Only the
            // chosen row changes colour.
            c.Click += (_, _) => Protege(() =>
            {
                choisir();
                // Siblings are found by their exact background colour, so any sibling painted
                // fondChoisi goes back to white before this row is highlighted. ligne must have a
                // parent when it is clicked.
                foreach (Control autre in ligne.Parent.Controls) if (autre.BackColor == fondChoisi) autre.BackColor = Color.White;
                ligne.BackColor = fondChoisi;
            });
            c.DoubleClick += (_, _) => Protege(ouvrir);
            c.ContextMenuStrip = menu;
            // The recursion reaches the children that exist now, so a click anywhere on the row
            // counts. Controls added to the row later get no handlers.
            foreach (Control enfant in c.Controls) Rends(enfant);
        }
        Rends(ligne);
    }

    /// <summary>Lien libellé avec un nombre entre parenthèses ; le clic lance l'action.</summary>
    Control LienToutes(int nombre, string texte, Action ouvrir)
    {
        // The count is added after the text, so a text X with 12 shows "X (12)".
        var lien = new LinkLabel
        {
            Text = texte + " (" + nombre + ")",
            Dock = DockStyle.Top,
            Height = 28,
            Font = Police,
            Padding = new Padding(12, 0, 12, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            LinkColor = Bordeaux,
            ActiveLinkColor = Bordeaux,
            BackColor = Color.White,
            LinkBehavior = LinkBehavior.HoverUnderline,
            UseMnemonic = false,
        };
        lien.LinkClicked += (_, _) => Protege(ouvrir);
        return lien;
    }

    ContextMenuStrip MenuBL()
    {
        // A new strip is built on each call. The items use the Add(text, image, handler) overload,
        // each with no image.
        return new ContextMenuStrip
        {
            Font = Police,
            Items =
            {
                { "Nouveau BL", null!, (_, _) => Protege(NouveauBL) },
                { "Modifier BL", null!, (_, _) => Protege(ModifieBL) },
                { "Supprimer BL", null!, (_, _) => Protege(SupprimeBL) },
                { "Dupliquer BL", null!, (_, _) => Protege(DupliqueBL) },
                new ToolStripSeparator(),
                { "Retour de BL", null!, (_, _) => Protege(RetourBL) },
                { "Valorisation du BL", null!, (_, _) => Protege(() => { if (_blAffiche != 0) Fen_Valorisation.DuBL(this, _blAffiche); }) },
                { "Valorisation complète du destinataire", null!, (_, _) => Protege(() => { long d = DestinataireChoisi(); if (d != 0) Fen_Valorisation.DuDestinataire(this, d); }) },
                new ToolStripSeparator(),
                { "Imprimer BL", null!, (_, _) => Protege(() => { if (_blAffiche != 0) ImpressionsStock.BL(this, _blAffiche); }) },
            },
        };
    }
}
