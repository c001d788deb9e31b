/*
 * Holds one incoming fire-alarm message: site, detector group, Req text and creation time.
 */
namespace ELSjugend.Models;

public class BmaMeldung
{
    public BmaObjekt? Objekt { get; init; }
    public BmaGruppe? Gruppe { get; init; }
    public string Req { get; init; } = "";
    public DateTime Zeit { get; init; } = DateTime.Now;
}
