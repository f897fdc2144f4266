/*
 * Checks AlgerianDocumentIntelligence on passport MRZ lines, an electronic civil-record string and
 * labelled card text. Each field is expected with its value, its confidence and any warnings.
 */
using PribeVo.Core.Intelligence.Documents;

namespace PribeVo.Core.Tests;

public sealed class DocumentIntelligenceTests
{
    private const string MrzFirstLine = "P<DZABENALI<<AHMED<<<<<<<<<<<<<<<<<<<<<<<<<<";

    /// <summary>
    /// The full text is given an OCR confidence of 0.9 and passed as its only line.
    /// Machine-readable strings go in separately.
    /// </summary>
    private static DocumentAnalysisResult Analyze(string text, params string[] machineReadable) =>
        AlgerianDocumentIntelligence.Analyze(text, 0.9, [text], machineReadable);

    [Fact]
    public void Mrz_valide_donne_nom_date_de_naissance_et_numero()
    {
        var result = Analyze(MrzFirstLine + "\nA123456784DZA9005123M3001019<<<<<<<<<<<<<<04");

        // The second line carries the document number, birth date and expiry. The name is rebuilt
        // as given names followed by the surname.
        Assert.Equal(DocumentKind.Passport, result.Kind);
        Assert.Equal("AHMED BENALI", result.Find(DocumentField.FullName)?.Value);
        Assert.Equal("1990-05-12", result.Find(DocumentField.BirthDate)?.Value);
        Assert.Equal("A12345678", result.Find(DocumentField.DocumentNumber)?.Value);
        // 0.75 is the threshold these tests treat as reliable.
        Assert.True(result.Find(DocumentField.BirthDate)!.Confidence >= 0.75);
        Assert.DoesNotContain(AlgerianDocumentIntelligence.CheckDigitWarning, result.Warnings);
    }

    [Fact]
    public void Mrz_avec_chiffre_de_controle_faux_n_est_pas_fiable()
    {
        // Birth-date check digit 3 read as 4.
        var result = Analyze(MrzFirstLine + "\nA123456784DZA9005124M3001019<<<<<<<<<<<<<<04");

        Assert.True(result.Find(DocumentField.BirthDate)!.Confidence < 0.75);
        // Only the field whose check digit fails loses confidence; the document number keeps its
        // own.
        Assert.True(result.Find(DocumentField.DocumentNumber)!.Confidence >= 0.75);
        Assert.Contains(AlgerianDocumentIntelligence.CheckDigitWarning, result.Warnings);
    }

    [Theory]
    [InlineData("ORAN", true)]
    [InlineData("ALGER", false)]
    public void Code_civil_electronique_donne_l_identite_si_l_enveloppe_est_coherente(string repeatedPlace, bool accepted)
    {
        // The string is 28 segments joined by '*', followed by a 180-character signature made of
        // the 36-character run repeated five times.
        var segments = new string[28];
        Array.Fill(segments, string.Empty);
        (segments[0], segments[1], segments[2], segments[3]) = ("16", "1", "2024", "123");
        (segments[6], segments[7], segments[8], segments[21]) = ("2001/03/04", "10:30", "ORAN", repeatedPlace);
        (segments[13], segments[14], segments[16], segments[17]) = ("AMINA", "KACI", "2024/01/15", "09:00");
        var signature = string.Concat(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 5));

        var result = Analyze(string.Empty, string.Join('*', segments) + "*" + signature);

        Assert.Equal(accepted ? DocumentKind.BirthCertificate : DocumentKind.Unknown, result.Kind);
        // Segment 14 comes first in the name, and slash dates are rewritten in ISO order.
        Assert.Equal(accepted ? "KACI AMINA" : null, result.Find(DocumentField.FullName)?.Value);
        Assert.Equal(accepted ? "2001-03-04" : null, result.Find(DocumentField.BirthDate)?.Value);
    }

    [Fact]
    public void Lignes_etiquetees_en_francais_et_arabe_donnent_les_champs_de_la_carte()
    {
        // The French labels give the name, and the Arabic birth-date line uses Arabic-Indic digits
        // in day/month/year order.
        var result = Analyze(
            "REPUBLIQUE ALGERIENNE DEMOCRATIQUE ET POPULAIRE\nCarte nationale d'identité\nNom : BENALI\nPrénom : Ahmed\n"
            + "تاريخ الميلاد: ١٢/٠٥/١٩٩٠\nNIN : 109901234567891234");

        Assert.Equal(DocumentKind.NationalIdentityCard, result.Kind);
        Assert.Equal("BENALI Ahmed", result.Find(DocumentField.FullName)?.Value);
        Assert.Equal("1990-05-12", result.Find(DocumentField.BirthDate)?.Value);
        Assert.Equal("109901234567891234", result.Find(DocumentField.NationalIdNumber)?.Value);
    }
}
