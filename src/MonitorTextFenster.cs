/*
 * Declares the manual alarm monitor window and the row type for its crew list. The rows are built
 * from the shared AppState.Aktuell in the constructor in the other part of the class.
 */
using System.Windows;
using ELSjugend.Models;

namespace ELSjugend;

/// <summary>
/// Der Alarmmonitor per Handeingabe: die Fahrzeuge der eingestellten Wachen,
/// je eine Zeile mit der Besatzung zum Ausfüllen, dazu der freie Anzeigetext.
/// „Anzeigen" übernimmt beides und schliesst das Fenster mit Erfolg.
/// </summary>
public partial class MonitorTextFenster : Window
{
    private readonly AppState _state = AppState.Aktuell;
    /// <summary>
    /// Assigned in the constructor. The same list is bound to the ItemsControl and later read back
    /// when saving.
    /// </summary>
    private readonly List<BesatzungZeile> _zeilen;
}

/// <summary>Eine Zeile der Besatzungsanzeige im Monitor-Fenster.</summary>
public class BesatzungZeile
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Funkrufname { get; init; } = "";
    /// <summary>
    /// The only settable property. The row's TextBox writes to it through its binding, and Leeren
    /// clears it.
    /// </summary>
    public string Besatzung { get; set; } = "";
}
