/*
 * Dialog that sets or changes the password of one PERSONNE row. The constructor reads the person's
 * name for the header, builds three masked entry fields and wires OK to Valide through Protege.
 * Valide reloads the row and checks the old entry against the stored LOGIN hash, or against an
 * empty entry when nothing is stored. It then requires a non-blank new password that matches its
 * confirmation, writes the new hash and closes with DialogResult.OK.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

public class FEN_ModifPasse : FenetreTitre
{
    private readonly long _id;
    private readonly ChampSaisie AncienCodedePasse; private readonly ChampSaisie CodedePasse; private readonly ChampSaisie ConfirmeCodedePasse;

    /// <param name="idPersonne">Collaborateur dont on choisit / modifie le mot de passe.</param>
    public FEN_ModifPasse(long idPersonne)
        : base("Modification ou saisie d'un mot de passe", 426, 270)
    {
        _id = idPersonne; StartPosition = FormStartPosition.CenterParent;
        // The name is only displayed; a null result is coalesced to "", so the label then shows
        // the header text alone.
        string nom = Convert.ToString(Bdd.Valeur("SELECT NOMPRENOM FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", _id)) ?? "").Trim();
        Controls.Add(new Label { Text = "Modifier ou saisir le mot de passe du collaborateur :" + Environment.NewLine + nom, UseMnemonic = false, Location = new Point(16, 38), Size = new Size(393, 50), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Texte, Font = Theme.PoliceTitre });
        // Local factory for the three fields: same label width, size and masked input, each added
        // to Controls, with only the label and vertical position changing.
        ChampSaisie Mdp(string lib, int y) { var c = new ChampSaisie { Libelle = lib, LargeurLibelle = 150, Location = new Point(39, y), Size = new Size(358, 30) }; c.Saisie.UseSystemPasswordChar = true; Controls.Add(c); return c; }
        AncienCodedePasse = Mdp("Ancien Mot de passe :", 104);
        CodedePasse = Mdp("Nouveau Mot de passe :", 141);
        ConfirmeCodedePasse = Mdp("Confirmation Nouveau :", 178);
        var ok = new BoutonCampinGest { Text = "OK", Location = new Point(119, 231), Size = new Size(90, 24), Principal = true };
        var ann = new BoutonCampinGest { Text = "Annuler", Location = new Point(215, 231), Size = new Size(90, 24) };
        // Routing through Protege means an exception in Valide is shown in an error box and the
        // dialog stays open.
        ok.Click += (s, e) => Protege(Valide);
        ann.Click += (s, e) => Close();
        // AcceptButton and CancelButton map Enter to OK and Escape to Annuler.
        Controls.Add(ok); Controls.Add(ann); AcceptButton = ok; CancelButton = ann;
    }

    /// <summary>Seul le collaborateur peut changer SON propre mot de passe : l'ancien est exigé et vérifié contre la base.</summary>
    private void Valide()
    {
        DataRow? r = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", _id);
        // If the row no longer exists, the dialog closes without setting DialogResult.OK.
        if (r == null) { Close(); return; }
        // A NULL LOGIN is treated the same as an empty one, meaning no password has been set yet.
        string stocke = r["LOGIN"] is DBNull ? "" : Convert.ToString(r["LOGIN"])!.Trim();
        // With nothing stored, the old field must be left empty; otherwise the hash of the entry
        // must equal the stored text exactly. For example, stored "" with entry "" passes, but a
        // stored hash with entry "" fails.
        bool ok = stocke == ""
            ? AncienCodedePasse.Valeur == ""
            : Demarrage.EmpreinteMotDePasse(AncienCodedePasse.Valeur) == stocke;
        if (!ok)
        {
            Outils.Info("L'ancien Mot de passe saisi n'est pas correct." + Environment.NewLine +
                Environment.NewLine + "Veuillez renouveler l'opération.");
            AncienCodedePasse.Valeur = "";
            AncienCodedePasse.Saisie.Focus();
            return;
        }
        // The blank test trims, so "   " is rejected, but the untrimmed value is what gets
        // compared and hashed.
        if (CodedePasse.Valeur.Trim() == "") { Outils.Info("Le mot de passe est obligatoire."); CodedePasse.Saisie.Focus(); return; }
        // Exact comparison on untrimmed values, so a trailing space in only one field counts as a
        // mismatch.
        if (CodedePasse.Valeur != ConfirmeCodedePasse.Valeur)
        {
            Outils.Info("Les codes saisis ne sont pas les mêmes. Veuillez renouveler l'opération.");
            CodedePasse.Valeur = ""; ConfirmeCodedePasse.Valeur = "";
            CodedePasse.Saisie.Focus();
            return;
        }
        // Only the hash of the new entry is written to LOGIN.
        Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L WHERE PECLEUNIK = @P", ("@L", Demarrage.EmpreinteMotDePasse(CodedePasse.Valeur)), ("@P", _id));
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Protege(Action a) { try { a(); } catch (Exception e) { JournalErreurs.Affiche(e, "Une erreur est survenue dans la fenêtre"); } }
}
