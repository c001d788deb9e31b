/*
 * Lets the user enter or correct an address by hand. The constructor fills ten text boxes from a
 * template address, or from a new empty one, and Uebernehmen_Click turns the trimmed box contents
 * into Ergebnis. The coordinates cannot be edited: they come from the template and are written
 * back unchanged. Callers show the window modally and read Ergebnis only when ShowDialog returns
 * true.
 */
using System;
using System.Windows;
using ELSjugend.Models;

namespace ELSjugend
{
    /// <summary>
    /// Ortserfassung – freies Ergänzen/Korrigieren einer Adresse.
    /// </summary>
    public partial class OrtserfassungDialog : Window
    {
        /// <summary>
        /// Template coordinates, kept aside because no text box shows them.
        /// </summary>
        private readonly double? _lat, _lon;

        public Adresse? Ergebnis { get; private set; }

        public OrtserfassungDialog(Adresse? vorlage)
        {
            InitializeComponent();
            var a = vorlage ?? new Adresse();
            Land.Text        = a.Land;
            Kreis.Text       = a.Kreis;
            Plz.Text         = a.Plz;
            Gemeinde.Text    = a.Gemeinde;
            Ortsteil.Text    = a.Ortsteil;
            Ortslage.Text    = a.Ortslage;
            Strasse.Text     = a.Strasse;
            Hausnummer.Text  = a.Hausnummer;
            Objekt.Text      = a.Objekt;
            Unterobjekt.Text = a.Unterobjekt;
            _lat = a.Lat;
            _lon = a.Lon;

            Loaded += (_, _) => Objekt.Focus();
        }

        private void AllesLoeschen_Click(object sender, RoutedEventArgs e)
        {
            foreach (var tb in new[] { Land, Kreis, Plz, Gemeinde, Ortsteil,
                                       Ortslage, Strasse, Hausnummer, Objekt, Unterobjekt })
                tb.Clear();
        }

        private void Uebernehmen_Click(object sender, RoutedEventArgs e)
        {
            // The street or the municipality must hold non-space text; otherwise Ergebnis stays
            // null and the window stays open.
            if (string.IsNullOrWhiteSpace(Strasse.Text) &&
                string.IsNullOrWhiteSpace(Gemeinde.Text))
            {
                Meldung.Show(this, "Bitte mindestens Straße oder Gemeinde eintragen.",
                             "Ortserfassung");
                return;
            }

            Ergebnis = new Adresse
            {
                Land        = Land.Text.Trim(),
                Kreis       = Kreis.Text.Trim(),
                Plz         = Plz.Text.Trim(),
                Gemeinde    = Gemeinde.Text.Trim(),
                Ortsteil    = Ortsteil.Text.Trim(),
                Ortslage    = Ortslage.Text.Trim(),
                Strasse     = Strasse.Text.Trim(),
                Hausnummer  = Hausnummer.Text.Trim(),
                Objekt      = Objekt.Text.Trim(),
                Unterobjekt = Unterobjekt.Text.Trim(),
                Lat = _lat, Lon = _lon
            };
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
