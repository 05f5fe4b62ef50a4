// Remplaçant (stand-in) : l'espace de noms Syncfusion.Windows.Forms est importé par Fen_Demarrage.Menu.cs
// sans qu'aucun de ses types ne serve ; il n'existe ici que pour que cet import se résolve.
namespace Syncfusion.Windows.Forms;

internal static class EspaceDeNoms
{
}
