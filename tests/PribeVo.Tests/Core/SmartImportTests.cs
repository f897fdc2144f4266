/*
 * Checks how a sheet is classified and how its columns are mapped to candidate fields from French
 * headers and their values. Classify takes the header row followed by the data rows, while
 * SuggestMappings takes a table whose data rows carry their spreadsheet row numbers.
 */
using PribeVo.Core.Importing;

namespace PribeVo.Core.Tests;

public sealed class SmartImportTests
{
    /// <summary>
    /// Headers of a candidate sheet; each CandidateRows entry gives values in the same column
    /// order.
    /// </summary>
    private static readonly string[] CandidateHeaders =
        ["N° dossier", "Nom et prénom", "Date de naissance", "Téléphone", "Catégorie permis", "Reste à payer"];

    private static readonly string[][] CandidateRows =
    [
        ["AE-2024-001", "Benali Ahmed", "12/05/1990", "0555 12 34 56", "B", "12 000 DA"],
        ["AE-2024-002", "Kaci Amina", "03/11/2001", "0661 22 33 44", "A1", "8 500 DA"],
        ["AE-2024-003", "Mansouri Yacine", "21/07/1998", "0770 98 76 54", "C", "0 DA"],
    ];

    [Fact]
    public void Feuille_candidats_aux_entetes_francais_est_classee_et_mappee()
    {
        var classification = SmartImportSheetClassifier.Classify("Feuil1", [CandidateHeaders, .. CandidateRows]);
        var mapping = CandidateImportIntelligence.SuggestMappings(new SmartImportTable(
            "Feuil1", 1, CandidateHeaders, CandidateRows.Select((row, index) => new SmartImportDataRow(index + 2, row)).ToArray()));

        Assert.Equal(SmartImportSheetType.Candidate, classification.SheetType);
        Assert.Contains(classification.Evidence, item => item.Code == "mapping.candidate.coherent-field-set");
        // Each header maps in column order, with the remaining balance column taken as the opening
        // balance.
        Assert.Equal(
            [SmartImportField.RegistrationNumber, SmartImportField.FullName, SmartImportField.BirthDate,
             SmartImportField.Phone, SmartImportField.LicenseCategory, SmartImportField.OpeningBalance],
            mapping.Select(suggestion => suggestion.Field));
    }

    [Fact]
    public void Feuille_sans_colonne_reconnue_reste_inconnue()
    {
        string[] headers = ["Colonne A", "Colonne B"];
        string[][] rows = [["lorem", "ipsum"], ["dolor", "amet"]];

        var classification = SmartImportSheetClassifier.Classify("Feuil2", [headers, .. rows]);
        var mapping = CandidateImportIntelligence.SuggestMappings(new SmartImportTable(
            "Feuil2", 1, headers, rows.Select((row, index) => new SmartImportDataRow(index + 2, row)).ToArray()));

        Assert.Equal(SmartImportSheetType.Unknown, classification.SheetType);
        // An unknown sheet is flagged for review, and each of its columns is mapped to Ignore.
        Assert.True(classification.RequiresReview);
        Assert.All(mapping, suggestion => Assert.Equal(SmartImportField.Ignore, suggestion.Field));
    }

    [Fact]
    public void Entete_contredit_par_les_valeurs_n_est_pas_retenu()
    {
        // A phone header whose values are names keeps the Phone field, but with a confidence below
        // 0.5.
        var suggestion = Assert.Single(CandidateImportIntelligence.SuggestMappings(new SmartImportTable(
            "Feuil1", 1, ["Téléphone"], [new(2, ["Benali Ahmed"]), new(3, ["Kaci Amina"])])));

        Assert.Equal(SmartImportField.Phone, suggestion.Field);
        Assert.True(suggestion.Confidence < 0.5);
    }
}
