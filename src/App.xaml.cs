/*
 * The application object: its start opens MainWindow (StartupUri in App.xaml), and the program
 * ends when the main window closes, even while the alarm monitor is still open.
 */
using System.Windows;

namespace ELSjugend;

/// <summary>Der Einstieg ins Programm.</summary>
public partial class App : Application
{
}
