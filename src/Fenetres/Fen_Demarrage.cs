/*
 * Builds the application's main window: a maximized form with a menu, a padded content panel and a
 * three-cell status bar, and ties its lifecycle together. The Load handlers apply screen scaling
 * and then read the startup-message setting. Shown fills the welcome and dossier texts,
 * initialises the screen and may show reminders about automated access. FormClosing asks for
 * confirmation, saves the screen and may start or offer a backup. FormClosed relaunches the
 * executable with "/changedossier" only when _changeDossier is still true. Most handlers go
 * through Protege, so an exception is logged and shown instead of escaping the event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;

namespace ZalriTix.Fenetres
{
    public partial class Fen_Demarrage : Form
    {
        private const int PiecesAffichees = 8;
        private readonly Dictionary<Section, OngletSection> _onglets = new Dictionary<Section, OngletSection>();
        private readonly ToolStripStatusLabel Case1;
        private readonly ToolStripStatusLabel Case2;
        private readonly ToolStripStatusLabel Case3;
        private string _zone = "";
        private string _famille = "";
        private string _sousFamille = "";
        private bool _gestionChute;
        private bool _remplit;
        private Section? _colonnesDe;

        private ToolStripMenuItem ANNULE_TOASTS;
        private ToolStripMenuItem Menu_AnnuleAutomatisme;
        private ToolStripMenuItem Menu_AnnuleAutomatismeDossier;
        private bool _changeDossier;
        private int _casToast;
        private Section _section;
        private FlowLayoutPanel _actionsSection;
        private Label _titreGroupeSection;
        private Panel _gauche;
        private Panel _detail;
        private SfDataGrid _table;
        private Label _titreListe;
        private Label _resumeListe;
        private TextBox SAI_ChampCB;
        private TextBox SAI_Filtre;
        private ListBox _zones;
        private TreeView _familles;
        private CheckBox CB_Chutes;
        private CheckBox CB_PlusUtilises;
        private CheckBox CB_StockZero;
        private Panel _carteFamilles;
        private Panel _carteAffichage;
        private System.Windows.Forms.Timer _minuteurModifs;
        private long _blChoisi;
        private long _cdeChoisie;
        private long _blAffiche;
        private long _cdeAffichee;
        private long _compteurModifs = -1L;
        /// <summary>
        /// Keys are compared ignoring case, so "ABC" and "abc" reach the same entry.
        /// </summary>
        private readonly Dictionary<string, string> _fournisseurChoisi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Win32 GetCapture returns the handle of the window in this thread that holds mouse
        /// capture, or zero when none does.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetCapture")]
        private static extern nint GetCapture();

        public Fen_Demarrage()
        {
            AffichagePropre.Active(this);
            Text = "SoftyGest Stock®";
            Font = Theme.Police;
            BackColor = Look.Fond;
            // Built-in WinForms autoscaling is turned off because EchelleEcran.Applique rescales
            // the form when it loads.
            AutoScaleMode = AutoScaleMode.None;
            Load += (_, _) => EchelleEcran.Applique(this);
            ClientSize = new Size(1030, 751);
            MinimumSize = new Size(800, 600);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            PositionFenetre.Memorise(this, true);
            // Lets the form see key events before the focused control does.
            KeyPreview = true;
            // If the icon cannot be taken from the running executable, the error is ignored and
            // the default form icon stays.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath);
            }
            catch (Exception)
            {
            }

            StatusStrip barre = new StatusStrip
            {
                SizingGrip = true,
                BackColor = Look.BarreEtat,
                ForeColor = Look.TexteTitre
            };
            // Draws a one-pixel line in the frame colour along the top edge, separating the status
            // bar from the content; the pen is disposed after each paint.
            barre.Paint += (s, e) =>
            {
                using (Pen trait = new Pen(Look.Cadre))
                {
                    e.Graphics.DrawLine(trait, 0, 0, barre.Width, 0);
                }
            };

            // Case1 stretches to take the width left over, while Case2 and Case3 keep a fixed 330
            // pixels with a left border as a divider.
            Case1 = new ToolStripStatusLabel
            {
                Spring = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Case2 = new ToolStripStatusLabel
            {
                AutoSize = false,
                Width = 330,
                TextAlign = ContentAlignment.MiddleLeft,
                BorderSides = ToolStripStatusLabelBorderSides.Left
            };
            Case3 = new ToolStripStatusLabel
            {
                AutoSize = false,
                Width = 330,
                TextAlign = ContentAlignment.MiddleLeft,
                BorderSides = ToolStripStatusLabelBorderSides.Left
            };
            barre.Items.AddRange(new ToolStripItem[] { Case1, Case2, Case3 });

            Case3.ToolTipText = "Cliquez pour modifier votre mot de passe";
            // Status items have no cursor of their own, so the whole strip shows a hand while the
            // pointer is over Case3, which makes it behave like a link.
            Case3.MouseEnter += (s, e) => barre.Cursor = Cursors.Hand;
            Case3.MouseLeave += (s, e) => barre.Cursor = Cursors.Default;
            Case3.Click += (s, e) => Protege(MonMotDePasse);

            Panel contenu = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16, 12, 16, 8),
                BackColor = Look.Fond
            };
            // Docking is laid out from the last added control back to the first, so the menu and
            // status bar claim their edges before the Fill panel, which was added first, takes the
            // remaining space.
            ConstruitEcran(contenu);
            MenuStrip menu = ConstruitMenu();
            MainMenuStrip = menu;
            Controls.Add(contenu);
            Controls.Add(menu);
            Controls.Add(barre);

            // Load handlers run in the order they were added, so scaling happens before
            // DeclarationsGlobales. That method needs ANNULE_TOASTS, which ConstruitMenu must
            // already have created.
            Load += (s, e) => Protege(DeclarationsGlobales);
            Shown += (s, e) => Protege(FinInitialisation);
            FormClosing += (s, e) => Protege(() => Fermeture(e));
            // Fermeture clears _changeDossier when the user cancels, so a relaunch happens only
            // after a confirmed dossier change. A failure to start the new process is reported to
            // the user.
            FormClosed += (s, e) =>
            {
                if (!_changeDossier)
                {
                    return;
                }
                try
                {
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath, "/changedossier") { UseShellExecute = false });
                }
                catch (Exception ex)
                {
                    Outils.Erreur("Le logiciel n'a pas pu être relancé : relancez-le à la main." + Environment.NewLine + ex.Message);
                }
            };

            // The event is static, so the handler is removed on close; otherwise it would keep
            // referring to the closed form.
            ActivationAuto.ActivationReussie += AfficheDossier;
            FormClosed += (s, e) => ActivationAuto.ActivationReussie -= AfficheDossier;
        }

        /// <summary>
        /// Resets the cursor because a failing step may have left the wait cursor on. The exception
        /// is shown through JournalErreurs and is not rethrown.
        /// </summary>
        private void Protege(Action traitement)
        {
            try
            {
                traitement();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre");
            }
        }

        private static bool Droit(string droit)
        {
            return Droits.Autorise(droit);
        }

        private static long NbEnr(string table)
        {
            // Returns the row count of the named table from a COUNT(*) scalar.
            return Convert.ToInt64(Bdd.Valeur("SELECT COUNT(*) FROM " + table));
        }

        private void DeclarationsGlobales()
        {
            // TOAST is read from LOGINAUTO.ini in the dossier folder. A value of 0, which includes
            // a missing key, means the startup messages are shown, so the menu then offers to hide
            // them.
            _casToast = (int)Outils.Val(Outils.IniLit("LOGINAUTO", "TOAST", "", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini")));
            ANNULE_TOASTS.Text = _casToast == 0
                ? "Ne pas faire apparaître les messages au démarrage sur l'automatisme"
                : "Faire apparaître les messages au démarrage sur l'automatisme";
        }

        private void FinInitialisation()
        {
            // The finally block restores the cursor even when a step throws; Protege then reports
            // the error.
            Cursor = Cursors.WaitCursor;
            try
            {
                AfficheBienvenue();
                AfficheDossier();
                InitialiseEcran();
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            string loginAuto = Outils.IniLit("LOGINAUTO", "LOGINAUTO", "", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini")).Trim();
            // Automated login counts as active only when the value is neither empty nor "0". For
            // example, "1" enables the cancel menu entry.
            if (loginAuto != "" && loginAuto != "0")
            {
                Menu_AnnuleAutomatisme.Enabled = true;
                if (_casToast == 0)
                {
                    Toast.Affiche("Vous avez automatisé l'accès à SoftyGest Stock sur votre profil." + Environment.NewLine + Environment.NewLine + "Si vous souhaitez annuler cet automatisme, menu ?", false, false);
                }
            }
            // A non-empty stored dossier means dossier selection is automated, so the matching
            // cancel entry is enabled.
            if (Globales.DossierStocké != "")
            {
                Menu_AnnuleAutomatismeDossier.Enabled = true;
                if (_casToast == 0)
                {
                    Toast.Affiche("Vous avez automatisé l'accès à SoftyGest Stock pour la sélection du Dossier." + Environment.NewLine + Environment.NewLine + "Si vous souhaitez annuler cet automatisme, menu ?", false, false);
                }
            }
        }

        private void MonMotDePasse()
        {
            DataRow personne = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Globales.gnUtilisateur);
            if (personne == null)
            {
                Outils.Info("Aucun collaborateur n'est connecté.");
                return;
            }
            // A blank LOGIN means the user has no password yet, so they are told to leave the old
            // password empty in the dialog.
            if (Convert.ToString(personne["LOGIN"]).Trim() == "")
            {
                Outils.Info("Vous n'avez pas encore de mot de passe." + Environment.NewLine + Environment.NewLine + "Dans la fenêtre qui va s'ouvrir, laissez l'ancien mot de passe vide et saisissez 2 fois le mot de passe que vous souhaitez.");
            }
            using (FEN_ModifPasse fen = new FEN_ModifPasse(Globales.gnUtilisateur))
            {
                fen.ShowDialog(this);
            }
        }

        private void AfficheBienvenue()
        {
            DataRow personne = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Globales.gnUtilisateur);
            if (personne == null)
            {
                return;
            }
            // A NULL civility becomes 0 and gives an empty title. Only 1, 2 and 3 map to a title.
            int civilite = personne["CIVILITE"] is DBNull ? 0 : Convert.ToInt32(personne["CIVILITE"]);
            string titre;
            switch (civilite)
            {
                case 1:
                    titre = "Madame";
                    break;
                case 2:
                    titre = "Mademoiselle";
                    break;
                case 3:
                    titre = "Monsieur";
                    break;
                default:
                    titre = "";
                    break;
            }
            Case3.Text = " Bienvenue, " + titre + " " + Convert.ToString(personne["NOMPRENOM"]).Trim();
        }

        private void AfficheDossier()
        {
            string version = Globales.gbActivé ? " - Version enregistrée" : " - Version DEMO";
            // "CS" selects the client/server wording, with a remote-access note when AccesDistant
            // is active; any other mode is described as single-user.
            Case1.Text = Globales.ModeFonctionnement == "CS"
                ? "Dossier : " + Globales.gsNomBase + " - Mode Client/Serveur" + (AccesDistant.Actif ? " (à distance, par Internet)" : "") + version
                : "Dossier : " + Globales.gsNomBase + " - Mode monoposte <bases locales>" + version;
        }

        private void Fermeture(FormClosingEventArgs e)
        {
            // With no dossier folder open, the window closes with no confirmation, no screen save
            // and no backup check.
            if (Globales.RepDossier == "")
            {
                return;
            }
            // The question depends on whether a dossier change was requested. Answering No cancels
            // the close and clears the request, so a later plain close does not relaunch.
            if (!Outils.OuiNon(_changeDossier
                    ? "Fermer le dossier « " + Globales.gsNomBase + " » pour en choisir un autre ?"
                    : "Etes-vous certain de vouloir quitter SoftyGest Stock® ?"))
            {
                e.Cancel = true;
                _changeDossier = false;
                return;
            }

            // The screen is saved only once closing has been confirmed.
            SauveEcran();
            string ini = Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI");
            // The automatic backup takes precedence. Otherwise a reminder is considered only for a
            // user with the P_SAUVEGARDE right, in a registered version, without remote access.
            if (SauvegardeAuto.Concerne && SauvegardeAuto.Dossier() != "")
            {
                SauvegardeAuto.Fermeture(this);
            }
            else if (Droits.VerifGroupware("P_SAUVEGARDE", 0L) && Globales.gbActivé && !AccesDistant.Actif)
            {
                DateTime? derniere = DateIni(Outils.IniLit("SAUVEGARDE", "DATE", "", ini));
                int jours = (int)Outils.Val(Outils.IniLit("SAUVEGARDE", "JOURSAUVEGARDE", "", ini));
                // A missing or zero interval defaults to 7 days. Example: a last backup 10 days
                // ago gives 10 > 7 and asks the question, while exactly 7 days does not.
                if (jours == 0)
                {
                    jours = 7;
                }
                if (!derniere.HasValue || (DateTime.Today - derniere.Value).Days > jours)
                {
                    if (Outils.OuiNon("La dernière sauvegarde des bases de données date de plus de " + jours.ToString() + " jour(s)." + Environment.NewLine + "Désirez-vous lancer une sauvegarde maintenant ?"))
                    {
                        using (FEN_Sauvegarde fen = new FEN_Sauvegarde())
                        {
                            fen.ShowDialog(this);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the first 8 characters are parsed as yyyyMMdd, so any trailing text is ignored.
        /// Shorter or invalid input returns null, which Fermeture treats as never backed up.
        /// </summary>
        private static DateTime? DateIni(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length < 8 || !DateTime.TryParseExact(s.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
            {
                return null;
            }
            return date;
        }

        /// <summary>
        /// The click handler goes through Protege. Without an action, the item only serves as a
        /// label or as the parent of a submenu.
        /// </summary>
        private ToolStripMenuItem Option(ToolStripItemCollection parent, string libelle, Action action = null)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(libelle);
            if (action != null)
            {
                item.Click += (s, e) => Protege(action);
            }
            parent.Add(item);
            return item;
        }

        private static void Separateur(ToolStripItemCollection parent)
        {
            parent.Add(new ToolStripSeparator());
        }

        /// <summary>
        /// The dialog is shown modally and disposed, and only then is the predicate called on the
        /// form. When it returns true, RafraichitTout is called.
        /// </summary>
        private void Tableau<T>(T f, Func<T, bool> modifie) where T : Form
        {
            using (f)
            {
                f.ShowDialog(this);
            }
            if (modifie(f))
            {
                RafraichitTout();
            }
        }

        /// <summary>
        /// Shows the in-development notice for any menu entry wired to it.
        /// </summary>
        private static void AVenir()
        {
            Outils.Info("Cette fonction est en cours de développement.");
        }
    }
}
