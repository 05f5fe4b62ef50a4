/*
 * Shows the devices paired with the dossier and lets the user create a pairing code, remove a
 * device, switch remote access on or off and authorise this PC. Every button and the checkbox run
 * their action through Protege, so an exception goes to JournalErreurs.Affiche instead of leaving
 * the event handler. After a removal or an authorisation, the list is reloaded from
 * Telephones.Liste.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Accès à distance du dossier : appareils appairés (téléphones, PC portables), code d'appairage pour un
/// nouvel appareil, retrait d'un appareil, case « Accès à distance » (PARAMTEL.DISTANCE) et autorisation de
/// ce PC auprès du PC serveur.
/// </summary>
public class Fen_Telephones : FenetreTitre
{
    private readonly ListView _liste = new() { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
    private readonly CheckBox _distance = new() { Text = "Accès à distance (hors du bureau, par Internet)", AutoSize = true };
    private readonly Label _code = new() { UseMnemonic = false, ForeColor = Theme.Texte, Font = Theme.PoliceTitre };

    public Fen_Telephones()
        : base("Accès à distance : téléphones et PC portables", 560, 420)
    {
        Controls.Add(new Label { Text = "Appareils autorisés sur ce dossier :", Location = new Point(16, 44), AutoSize = true, ForeColor = Theme.Texte });
        _liste.Bounds = new Rectangle(16, 66, 370, 250);
        _liste.Columns.Add("Appareil", 230);
        _liste.Columns.Add("Appairé le", 130);
        _distance.Location = new Point(16, 330);
        _code.Bounds = new Rectangle(16, 356, 528, 40);
        Controls.AddRange(new Control[] { _liste, _distance, _code });
        int y = 66;
        // Each call places a button in the right-hand column and moves the shared y down by 40.
        // The order of the calls below is therefore the order on screen: 66, 106, 146, 186.
        BoutonCampinGest Bouton(string texte, Action action)
        {
            var b = new BoutonCampinGest { Text = texte, Bounds = new Rectangle(400, y, 144, 30) };
            b.Click += (_, _) => Protege(action);
            Controls.Add(b);
            y += 40;
            return b;
        }
        Bouton("Nouveau code", NouveauCode).Principal = true;
        Bouton("Retirer l'appareil", Retire);
        Bouton("Autoriser ce PC", AutoriseCePC);
        // Fermer is also the CancelButton, so Escape closes the window.
        CancelButton = Bouton("Fermer", Close);
        // The box is set before its handler is attached, so loading the stored value does not
        // write Telephones.Distance back.
        _distance.Checked = Telephones.Distance;
        _distance.CheckedChanged += (_, _) => Protege(() => Telephones.Distance = _distance.Checked);
        Remplit();
    }

    private void Remplit()
    {
        _liste.Items.Clear();
        // Each item's Tag holds IDTELEPHONE as a long, and Retire casts it back to find the
        // device. A DATEAPPAIRAGE that is not a DateTime, such as DBNull, leaves the date column
        // empty.
        foreach (DataRow r in Telephones.Liste().Rows)
            _liste.Items.Add(new ListViewItem(new[]
            {
                Convert.ToString(r["NOM"]).Trim(),
                r["DATEAPPAIRAGE"] is DateTime d ? d.ToString("dd/MM/yyyy HH:mm") : "",
            }) { Tag = Convert.ToInt64(r["IDTELEPHONE"]) });
    }

    private void NouveauCode()
    {
        // Only the code part of the tuple from Telephones.CreeCode is shown.
        var (_, code) = Telephones.CreeCode();
        _code.Text = "Code d'appairage : " + code + Environment.NewLine +
            "À saisir sur le nouvel appareil dans les " + Telephones.MinutesCode + " minutes ; il ne sert qu'une fois.";
    }

    private void Retire()
    {
        if (_liste.SelectedItems.Count == 0) { Outils.Info("Choisissez l'appareil à retirer."); return; }
        var appareil = _liste.SelectedItems[0];
        if (!Outils.OuiNon("Retirer l'appareil « " + appareil.Text + " » ?" + Environment.NewLine + Environment.NewLine +
            "Il ne pourra plus se connecter à ce dossier sans un nouvel appairage.")) return;
        Telephones.Retire((long)appareil.Tag);
        Remplit();
    }

    private void AutoriseCePC()
    {
        // The finally block restores the cursor on every path. An InvalidOperationException is
        // shown as a plain message and leaves the list unchanged. Any other exception reaches
        // Protege.
        Cursor = Cursors.WaitCursor;
        string message;
        try { message = AccesDistant.AppaireCePC(); }
        catch (InvalidOperationException ex) { Outils.Info(ex.Message); return; }
        finally { Cursor = Cursors.Default; }
        Remplit();
        Outils.Info(message);
    }

    private void Protege(Action a) { try { a(); } catch (Exception e) { JournalErreurs.Affiche(e, "Accès à distance"); } }
}
