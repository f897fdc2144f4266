/*
 * Decides which kind of sheet a spreadsheet tab holds (candidate, payment, vehicle or instructor)
 * by summing weighted evidence, and refuses to choose when that evidence is weak or close. The
 * raw-row entry point first picks a header row and builds padded header and data arrays. Both
 * entry points then meet in ClassifyTable, which gathers evidence from the sheet name, the header
 * cells, per-column value profiles and, for candidates only, the mappings returned by
 * CandidateImportIntelligence. Fuzzy matching of French and Arabic terms goes through Normalize
 * and PhraseSimilarity, while value checks are small predicates whose match rates ColumnProfile
 * collects. Every call builds its own evidence lists, and the static term tables and value sets
 * are only read.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PribeVo.Core.Importing;

public static partial class SmartImportSheetClassifier
{
    /// <summary>
    /// Only the first 20 raw rows are scored as header candidates. A header placed below a longer
    /// preamble is not found, and the best row inside the window, or the earliest non-blank one, is
    /// used instead.
    /// </summary>
    private const int MaximumHeaderRowsToInspect = 20;
    /// <summary>
    /// Caps the data rows taken after the header in the raw-row path, and the non-blank values
    /// profiled per column. This bounds how many times each value predicate runs.
    /// </summary>
    private const int MaximumRowsToProfile = 160;

    /// <summary>
    /// Sheet-name phrases per type, all weighted 2.8. Only the single best-matching phrase per type
    /// is used, so a name such as "candidats eleves" still adds at most one candidate item.
    /// </summary>
    private static readonly IReadOnlyDictionary<SmartImportSheetType, IReadOnlyList<TermSignal>> SheetNameSignals =
        new Dictionary<SmartImportSheetType, IReadOnlyList<TermSignal>>
        {
            [SmartImportSheetType.Candidate] = Signals(2.8,
                ("candidat","sheet.candidate"),("candidats","sheet.candidate"),("eleve","sheet.candidate"),
                ("eleves","sheet.candidate"),("dossier candidat","sheet.candidate"),
                ("المترشحون","sheet.candidate"),("المترشحين","sheet.candidate"),("المرشحون","sheet.candidate"),
                ("ملفات المترشحين","sheet.candidate")),
            [SmartImportSheetType.Payment] = Signals(2.8,
                ("paiement","sheet.payment"),("paiements","sheet.payment"),("versement","sheet.payment"),
                ("reglements","sheet.payment"),("encaissements","sheet.payment"),("factures","sheet.payment"),
                ("المدفوعات","sheet.payment"),("الدفعات","sheet.payment"),("التسديدات","sheet.payment"),
                ("الفواتير","sheet.payment")),
            [SmartImportSheetType.Vehicle] = Signals(2.8,
                ("vehicule","sheet.vehicle"),("vehicules","sheet.vehicle"),("parc automobile","sheet.vehicle"),
                ("voitures","sheet.vehicle"),("motos","sheet.vehicle"),
                ("المركبات","sheet.vehicle"),("السيارات","sheet.vehicle"),("الدراجات","sheet.vehicle")),
            [SmartImportSheetType.Instructor] = Signals(2.8,
                ("moniteur","sheet.instructor"),("moniteurs","sheet.instructor"),("instructeur","sheet.instructor"),
                ("formateurs","sheet.instructor"),("equipe pedagogique","sheet.instructor"),
                ("المدربون","sheet.instructor"),("المدربين","sheet.instructor"),("المكونون","sheet.instructor"))
        };

    /// <summary>
    /// Header phrases per type, each with a code that groups synonyms; all headers matching one
    /// code become a single evidence item. "رقم التسجيل" appears under both candidate and vehicle
    /// with different weights, so such a header raises both scores. HeaderVocabularyStrength also
    /// reads every list here, so adding a phrase changes header-row detection as well as
    /// classification.
    /// </summary>
    private static readonly IReadOnlyDictionary<SmartImportSheetType, IReadOnlyList<TermSignal>> HeaderSignals =
        new Dictionary<SmartImportSheetType, IReadOnlyList<TermSignal>>
        {
            [SmartImportSheetType.Candidate] = new[]
            {
                new TermSignal("numero dossier", "header.candidate.registration", 2.2),
                new TermSignal("num dossier", "header.candidate.registration", 2.2),
                new TermSignal("matricule candidat", "header.candidate.registration", 2.2),
                new TermSignal("رقم الملف", "header.candidate.registration", 2.2),
                new TermSignal("رقم التسجيل", "header.candidate.registration", 2.0),
                new TermSignal("nom candidat", "header.candidate.name", 1.7),
                new TermSignal("nom et prenom", "header.candidate.name", 1.5),
                new TermSignal("nom complet", "header.candidate.name", 1.4),
                new TermSignal("اسم المترشح", "header.candidate.name", 1.7),
                new TermSignal("الاسم واللقب", "header.candidate.name", 1.5),
                new TermSignal("date naissance", "header.candidate.birth", 1.7),
                new TermSignal("lieu naissance", "header.candidate.birth", 1.4),
                new TermSignal("تاريخ الميلاد", "header.candidate.birth", 1.7),
                new TermSignal("مكان الميلاد", "header.candidate.birth", 1.4),
                new TermSignal("categorie permis", "header.candidate.permit", 1.8),
                new TermSignal("type permis", "header.candidate.permit", 1.6),
                new TermSignal("صنف الرخصة", "header.candidate.permit", 1.8),
                new TermSignal("نوع الرخصة", "header.candidate.permit", 1.6),
                new TermSignal("date inscription", "header.candidate.enrollment", 1.4),
                new TermSignal("تاريخ التسجيل", "header.candidate.enrollment", 1.4),
                new TermSignal("numero identite", "header.candidate.identity", 1.2),
                new TermSignal("nin", "header.candidate.identity", 1.2),
                new TermSignal("رقم التعريف الوطني", "header.candidate.identity", 1.5)
            },
            [SmartImportSheetType.Payment] = new[]
            {
                new TermSignal("montant paye", "header.payment.amount", 2.1),
                new TermSignal("montant verse", "header.payment.amount", 2.1),
                new TermSignal("montant regle", "header.payment.amount", 2.0),
                new TermSignal("المبلغ المدفوع", "header.payment.amount", 2.1),
                new TermSignal("المبلغ المسدد", "header.payment.amount", 2.1),
                new TermSignal("date paiement", "header.payment.date", 1.8),
                new TermSignal("date versement", "header.payment.date", 1.8),
                new TermSignal("تاريخ الدفع", "header.payment.date", 1.8),
                new TermSignal("تاريخ التسديد", "header.payment.date", 1.8),
                new TermSignal("mode paiement", "header.payment.method", 2.0),
                new TermSignal("moyen paiement", "header.payment.method", 2.0),
                new TermSignal("طريقة الدفع", "header.payment.method", 2.0),
                new TermSignal("وسيلة الدفع", "header.payment.method", 2.0),
                new TermSignal("numero recu", "header.payment.receipt", 2.0),
                new TermSignal("reference paiement", "header.payment.receipt", 2.0),
                new TermSignal("numero facture", "header.payment.receipt", 1.8),
                new TermSignal("رقم الوصل", "header.payment.receipt", 2.0),
                new TermSignal("مرجع الدفع", "header.payment.receipt", 2.0),
                new TermSignal("رقم الفاتورة", "header.payment.receipt", 1.8),
                new TermSignal("reste a payer", "header.payment.balance", 1.7),
                new TermSignal("solde", "header.payment.balance", 1.4),
                new TermSignal("الباقي للدفع", "header.payment.balance", 1.7)
            },
            [SmartImportSheetType.Vehicle] = new[]
            {
                new TermSignal("immatriculation", "header.vehicle.registration", 2.4),
                new TermSignal("matricule vehicule", "header.vehicle.registration", 2.3),
                new TermSignal("رقم التسجيل", "header.vehicle.registration", 1.7),
                new TermSignal("رقم الترقيم", "header.vehicle.registration", 2.4),
                new TermSignal("marque", "header.vehicle.make", 1.8),
                new TermSignal("modele", "header.vehicle.model", 1.8),
                new TermSignal("العلامة", "header.vehicle.make", 1.8),
                new TermSignal("الماركة", "header.vehicle.make", 1.8),
                new TermSignal("الطراز", "header.vehicle.model", 1.8),
                new TermSignal("numero chassis", "header.vehicle.vin", 2.4),
                new TermSignal("vin", "header.vehicle.vin", 2.4),
                new TermSignal("رقم الهيكل", "header.vehicle.vin", 2.4),
                new TermSignal("carte grise", "header.vehicle.registration-card", 1.7),
                new TermSignal("البطاقة الرمادية", "header.vehicle.registration-card", 1.7),
                new TermSignal("assurance", "header.vehicle.insurance", 1.5),
                new TermSignal("التامين", "header.vehicle.insurance", 1.5),
                new TermSignal("controle technique", "header.vehicle.inspection", 1.7),
                new TermSignal("الفحص التقني", "header.vehicle.inspection", 1.7),
                new TermSignal("carburant", "header.vehicle.fuel", 1.3),
                new TermSignal("الوقود", "header.vehicle.fuel", 1.3)
            },
            [SmartImportSheetType.Instructor] = new[]
            {
                new TermSignal("nom moniteur", "header.instructor.name", 2.2),
                new TermSignal("nom instructeur", "header.instructor.name", 2.2),
                new TermSignal("nom formateur", "header.instructor.name", 2.0),
                new TermSignal("اسم المدرب", "header.instructor.name", 2.2),
                new TermSignal("اسم المكون", "header.instructor.name", 2.0),
                new TermSignal("numero moniteur", "header.instructor.employee", 2.0),
                new TermSignal("matricule moniteur", "header.instructor.employee", 2.0),
                new TermSignal("رقم المدرب", "header.instructor.employee", 2.0),
                new TermSignal("date embauche", "header.instructor.employment", 1.7),
                new TermSignal("date recrutement", "header.instructor.employment", 1.7),
                new TermSignal("تاريخ التوظيف", "header.instructor.employment", 1.7),
                new TermSignal("تاريخ التعيين", "header.instructor.employment", 1.7),
                new TermSignal("categories enseignees", "header.instructor.permits", 1.8),
                new TermSignal("permis enseignes", "header.instructor.permits", 1.8),
                new TermSignal("الاصناف التي يدرسها", "header.instructor.permits", 1.8),
                new TermSignal("رقم رخصة السياقة", "header.instructor.licence", 1.4),
                new TermSignal("type contrat", "header.instructor.contract", 1.5),
                new TermSignal("نوع العقد", "header.instructor.contract", 1.5)
            }
        };

    /// <summary>
    /// Normalized payment terms for IsPaymentMethod. A cell matches when its normalized text equals
    /// an entry or contains it as whole words.
    /// </summary>
    private static readonly HashSet<string> PaymentMethods = NormalizeSet(
        "especes", "cash", "ccp", "baridimob", "baridi mob", "virement", "cheque", "carte", "edahabia", "mandat",
        "نقدا", "بريدي موب", "تحويل", "صك", "البطاقة الذهبية");

    /// <summary>
    /// Vehicle makes for IsVehicleMake. A cell counts if any entry appears in it as a whole word,
    /// so "renault clio" matches "renault".
    /// </summary>
    private static readonly HashSet<string> VehicleMakes = NormalizeSet(
        "renault", "dacia", "peugeot", "citroen", "fiat", "volkswagen", "seat", "skoda", "toyota", "hyundai",
        "kia", "chevrolet", "ford", "opel", "mercedes", "bmw", "audi", "nissan", "suzuki", "honda", "yamaha",
        "sym", "piaggio", "vespa", "iveco", "man", "scania", "jac", "chery", "geely", "dfsk", "baic");

    /// <summary>
    /// Fuel terms in French and Arabic for IsFuel, matched by equality or whole-word containment.
    /// </summary>
    private static readonly HashSet<string> FuelValues = NormalizeSet(
        "essence", "diesel", "gasoil", "gpl", "electrique", "hybride", "بنزين", "مازوت", "ديزل", "غاز",
        "كهربائي", "هجين");

    /// <summary>
    /// Contract types for IsContract. A multi-word entry such as "temps plein" matches only as that
    /// full word sequence.
    /// </summary>
    private static readonly HashSet<string> ContractValues = NormalizeSet(
        "cdi", "cdd", "vacataire", "temps plein", "temps partiel", "permanent", "مؤقت", "دائم",
        "دوام كامل", "دوام جزئي");

    /// <summary>
    /// Fields showing that a sheet is about candidates, beyond identity and name.
    /// AddCandidateMappingEvidence needs at least two of them among the accepted suggestions.
    /// </summary>
    private static readonly SmartImportField[] CandidateDomainAnchorFields =
    [
        SmartImportField.BirthDate,
        SmartImportField.BirthPlace,
        SmartImportField.Phone,
        SmartImportField.Address,
        SmartImportField.Wilaya,
        SmartImportField.Commune,
        SmartImportField.LicenseCategory,
        SmartImportField.RegistrationDate,
        SmartImportField.BasePrice,
        SmartImportField.FinalPrice,
        SmartImportField.OpeningBalance
    ];

    /// <summary>
    /// Classifies a table whose header row and data rows were already chosen, so no header
    /// detection runs. Its rows go unchanged to the candidate mapping check, while value profiling
    /// keeps only the first 160.
    /// </summary>
    public static SmartImportSheetClassification Classify(SmartImportTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        return ClassifyTable(table.SheetName, table.HeaderRowNumber, table.Headers, table.Rows);
    }

    /// <summary>
    /// Classifies raw sheet rows, where each row may have any width. A null list throws. An empty
    /// list returns Unknown with header row 1 without scoring anything.
    /// </summary>
    public static SmartImportSheetClassification Classify(
        string sheetName,
        IReadOnlyList<IReadOnlyList<string>> rawRows)
    {
        ArgumentNullException.ThrowIfNull(rawRows);
        if (rawRows.Count == 0)
        {
            return EmptyClassification(headerRowNumber: 1);
        }

        // DetectHeaderRow returns a zero-based index; the reported header row number is this index
        // plus one.
        int headerIndex = DetectHeaderRow(rawRows);
        // The width is that of the widest row among the header row and up to 29 rows after it. A
        // wider row further down has its extra cells dropped from both headers and data.
        int columnCount = rawRows.Skip(headerIndex).Take(Math.Min(30, rawRows.Count - headerIndex))
            .Select(row => row.Count).DefaultIfEmpty(0).Max();
        // Reached when the header row and every sampled row after it have zero cells. The result
        // is Unknown, carrying the detected header row number.
        if (columnCount == 0)
        {
            return EmptyClassification(headerIndex + 1);
        }

        // Headers are padded with empty strings to the common width, trimmed and never null, so
        // later code can index them by column.
        string[] headers = Enumerable.Range(0, columnCount)
            .Select(column => column < rawRows[headerIndex].Count ? rawRows[headerIndex][column]?.Trim() ?? string.Empty : string.Empty)
            .ToArray();
        // Data rows get one-based sheet row numbers: with the header at index 3 (row 4), the first
        // following row has offset 0 and becomes 3 + 0 + 2 = 5. Numbering happens before blank
        // rows are removed, so the numbers stay those of the source sheet, and the 160-row cap
        // counts blank rows too. Cells are padded to the width and nulls become empty strings, but
        // cells are not trimmed.
        SmartImportDataRow[] rows = rawRows.Skip(headerIndex + 1).Take(MaximumRowsToProfile)
            .Select((row, offset) => new SmartImportDataRow(
                headerIndex + offset + 2,
                Enumerable.Range(0, columnCount)
                    .Select(column => column < row.Count ? row[column] ?? string.Empty : string.Empty)
                    .ToArray()))
            .Where(row => row.Cells.Any(cell => !string.IsNullOrWhiteSpace(cell)))
            .ToArray();
        return ClassifyTable(sheetName, headerIndex + 1, headers, rows);
    }

    /// <summary>
    /// Scores every non-Unknown type and turns the best two scores into a type and a confidence.
    /// The four evidence steps only append to their type's list, so their order does not change any
    /// sum.
    /// </summary>
    private static SmartImportSheetClassification ClassifyTable(
        string sheetName,
        int headerRowNumber,
        IReadOnlyList<string> headers,
        IReadOnlyList<SmartImportDataRow> rows)
    {
        // One evidence list per sheet type except Unknown. The helpers index this dictionary by
        // type, so every type they use must be present here.
        var evidence = Enum.GetValues<SmartImportSheetType>()
            .Where(type => type != SmartImportSheetType.Unknown)
            .ToDictionary(type => type, _ => new List<SmartImportClassificationEvidence>());

        AddSheetNameEvidence(sheetName, evidence);
        AddHeaderEvidence(headers, evidence);
        AddValueProfileEvidence(rows.Take(MaximumRowsToProfile).ToArray(), evidence);
        AddCandidateMappingEvidence(sheetName, headerRowNumber, headers, rows, evidence[SmartImportSheetType.Candidate]);

        // A type's score is the sum of its evidence weights, rounded to three places. Ties are
        // broken by enum order, so the ranking does not depend on dictionary order.
        SmartImportSheetTypeScore[] scores = evidence
            .Select(pair => new SmartImportSheetTypeScore(
                pair.Key,
                Math.Round(pair.Value.Sum(item => item.Weight), 3),
                pair.Value.OrderByDescending(item => item.Weight).ToArray()))
            .OrderByDescending(score => score.Score)
            .ThenBy(score => score.SheetType)
            .ToArray();

        // The dictionary holds at least the four types the helpers use, so two scores always
        // exist.
        SmartImportSheetTypeScore best = scores[0];
        SmartImportSheetTypeScore second = scores[1];
        // The part of each code before the first dot (sheet, header, values or mapping) marks an
        // independent source. Diversity reaches its maximum with three distinct sources.
        int independentEvidenceGroups = best.Evidence
            .Select(item => item.Code.Split('.')[0])
            .Distinct()
            .Count();
        double margin = best.Score - second.Score;
        // Saturation grows with the absolute score and approaches 1: a score of 6.5 gives 1 − e⁻¹
        // ≈ 0.632.
        double saturation = 1d - Math.Exp(-best.Score / 6.5d);
        // Dividing the lead by at least 4 stops a small absolute lead on a tiny score from
        // counting as a full margin: a 1.0 lead over 0 gives 0.25, not 1.
        double relativeMargin = best.Score <= 0d ? 0d : Math.Clamp(margin / Math.Max(4d, best.Score), 0d, 1d);
        double diversity = Math.Clamp(independentEvidenceGroups / 3d, 0d, 1d);
        // Example: best 6.5, runner-up 2.5, two sources gives 0.632 × 0.62 + (4 / 6.5) × 0.28 + (2
        // / 3) × 0.10 ≈ 0.631. The result is capped at 0.99.
        double confidence = Math.Clamp(saturation * 0.62d + relativeMargin * 0.28d + diversity * 0.10d, 0d, 0.99d);
        // A type is chosen only if its score is at least 3.0, its lead is at least 0.65 unless the
        // score reaches 8.0, and its confidence is at least 0.43. The example above (6.5, lead 4,
        // confidence 0.631) passes all three. A lone exact sheet-name match scores 2.8, so it can
        // never decide the type by itself.
        bool isFeasible = best.Score >= 3.0d && (margin >= 0.65d || best.Score >= 8.0d) && confidence >= 0.43d;

        SmartImportSheetType type = isFeasible ? best.SheetType : SmartImportSheetType.Unknown;
        // When no type is chosen, the evidence returned is the two strongest items from each of
        // the top two types, showing what competed. The confidence is still returned as computed.
        IReadOnlyList<SmartImportClassificationEvidence> classificationEvidence = isFeasible
            ? best.Evidence
            : scores.Take(2).SelectMany(score => score.Evidence.Take(2)).ToArray();

        return new SmartImportSheetClassification(
            type,
            Math.Round(confidence, 3),
            Math.Max(1, headerRowNumber),
            scores,
            classificationEvidence);
    }

    /// <summary>
    /// Adds at most one item per type for the sheet name, weighted 2.8 times the similarity.
    /// Example: "liste candidats" contains the whole word "candidats" with a length ratio of 9/15 =
    /// 0.6, so the similarity is 0.92 and the weight 2.576. A null or blank name normalizes to
    /// empty and matches nothing.
    /// </summary>
    private static void AddSheetNameEvidence(
        string sheetName,
        IReadOnlyDictionary<SmartImportSheetType, List<SmartImportClassificationEvidence>> evidence)
    {
        string normalized = Normalize(sheetName);
        foreach ((SmartImportSheetType type, IReadOnlyList<TermSignal> signals) in SheetNameSignals)
        {
            var best = signals
                .Select(signal => (Signal: signal, Match: PhraseSimilarity(normalized, Normalize(signal.Phrase))))
                .Where(match => match.Match >= 0.78d)
                .OrderByDescending(match => match.Match * match.Signal.Weight)
                .FirstOrDefault();
            // FirstOrDefault on a tuple yields a default tuple whose Signal is null when no phrase
            // reached 0.78.
            if (best.Signal is not null)
            {
                evidence[type].Add(new(
                    best.Signal.Code,
                    $"Sheet name resembles '{best.Signal.Phrase}'.",
                    Math.Round(best.Signal.Weight * best.Match, 3),
                    [sheetName]));
            }
        }
    }

    /// <summary>
    /// Each non-blank header contributes to at most one code per type, the one with the best
    /// similarity times weight above a 0.76 similarity floor. The loop runs once per type, so one
    /// header can add evidence to several types.
    /// </summary>
    private static void AddHeaderEvidence(
        IReadOnlyList<string> headers,
        IReadOnlyDictionary<SmartImportSheetType, List<SmartImportClassificationEvidence>> evidence)
    {
        foreach ((SmartImportSheetType type, IReadOnlyList<TermSignal> signals) in HeaderSignals)
        {
            var groupedMatches = new Dictionary<string, List<(string Header, TermSignal Signal, double Similarity)>>(
                StringComparer.Ordinal);
            foreach (string header in headers.Where(header => !string.IsNullOrWhiteSpace(header)))
            {
                string normalizedHeader = Normalize(header);
                var best = signals
                    .Select(signal => (Signal: signal, Match: PhraseSimilarity(normalizedHeader, Normalize(signal.Phrase))))
                    .Where(match => match.Match >= 0.76d)
                    .OrderByDescending(match => match.Match * match.Signal.Weight)
                    .FirstOrDefault();
                if (best.Signal is null)
                {
                    continue;
                }

                if (!groupedMatches.TryGetValue(best.Signal.Code, out List<(string Header, TermSignal Signal, double Similarity)>? matches))
                {
                    matches = [];
                    groupedMatches[best.Signal.Code] = matches;
                }

                matches.Add((header, best.Signal, best.Match));
            }

            // Each code yields one item: the best header's weight times similarity, plus 0.15 for
            // each further header with the same code, capped at 0.45 (reached at four headers).
            // Example: "Date paiement" and "Date versement" both match header.payment.date
            // exactly, giving 1.8 + 0.15 = 1.95. Up to four distinct header texts are kept as
            // samples.
            foreach ((string code, List<(string Header, TermSignal Signal, double Similarity)> matches) in groupedMatches)
            {
                var best = matches.OrderByDescending(match => match.Signal.Weight * match.Similarity).First();
                double repetitionBonus = Math.Min(0.45d, (matches.Count - 1) * 0.15d);
                evidence[type].Add(new(
                    code,
                    $"Recognized {DescribeHeaderCode(code)} header terminology.",
                    Math.Round(best.Signal.Weight * best.Similarity + repetitionBonus, 3),
                    matches.Select(match => match.Header).Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToArray()));
            }
        }
    }

    /// <summary>
    /// Builds a ColumnProfile for each column that has at least two non-blank values. For each
    /// feature, AddBestProfileEvidence then uses the single column that scores highest. One column
    /// may support several features and types at once. The permit, phone and name ratios are reused
    /// for instructors with lower weights than for candidates.
    /// </summary>
    private static void AddValueProfileEvidence(
        IReadOnlyList<SmartImportDataRow> rows,
        IReadOnlyDictionary<SmartImportSheetType, List<SmartImportClassificationEvidence>> evidence)
    {
        if (rows.Count == 0)
        {
            return;
        }

        // The width here is the widest row, since rows from Classify(table) need not share one.
        // Cells missing from shorter rows count as blank.
        int columnCount = rows.Select(row => row.Cells.Count).DefaultIfEmpty(0).Max();
        var profiles = new List<ColumnProfile>(columnCount);
        for (int column = 0; column < columnCount; column++)
        {
            string[] values = rows
                .Select(row => column < row.Cells.Count ? row.Cells[column]?.Trim() ?? string.Empty : string.Empty)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Take(MaximumRowsToProfile)
                .ToArray();
            // A column with fewer than two values is skipped, so one matching cell cannot give a
            // ratio of 1.
            if (values.Length >= 2)
            {
                profiles.Add(new ColumnProfile(values));
            }
        }

        AddBestProfileEvidence(evidence[SmartImportSheetType.Candidate], profiles,
            "values.candidate.dossier", "Values resemble candidate dossier numbers.", 1.7, p => p.DossierRatio);
        AddBestProfileEvidence(evidence[SmartImportSheetType.Candidate], profiles,
            "values.candidate.permit", "Values contain driving-licence categories.", 1.35, p => p.PermitRatio);
        AddBestProfileEvidence(evidence[SmartImportSheetType.Candidate], profiles,
            "values.candidate.identity", "Values resemble Algerian national identity numbers.", 1.15, p => p.NationalIdRatio);
        AddBestProfileEvidence(evidence[SmartImportSheetType.Candidate], profiles,
            "values.candidate.phone", "Values resemble Algerian phone numbers.", 0.55, p => p.PhoneRatio);
        // Names use a floor of 0.68 instead of the default 0.55. IsPersonName accepts any
        // digit-free text of two to six words, so many descriptive columns also score on it.
        AddBestProfileEvidence(evidence[SmartImportSheetType.Candidate], profiles,
            "values.candidate.name", "Values resemble personal names.", 0.45, p => p.PersonNameRatio, minimumRatio: 0.68);

        AddBestProfileEvidence(evidence[SmartImportSheetType.Payment], profiles,
            "values.payment.reference", "Values resemble payment or receipt references.", 1.9, p => p.PaymentReferenceRatio);
        AddBestProfileEvidence(evidence[SmartImportSheetType.Payment], profiles,
            "values.payment.method", "Values contain recognized payment methods.", 1.7, p => p.PaymentMethodRatio);
        AddBestProfileEvidence(evidence[SmartImportSheetType.Payment], profiles,
            "values.payment.money", "Values consistently resemble monetary amounts.", 1.25, p => p.MoneyRatio);
        AddBestProfileEvidence(evidence[SmartImportSheetType.Payment], profiles,
            "values.payment.date", "Values consistently resemble transaction dates.", 0.5, p => p.DateRatio);

        AddBestProfileEvidence(evidence[SmartImportSheetType.Vehicle], profiles,
            "values.vehicle.vin", "Values resemble 17-character vehicle identification numbers.", 2.35, p => p.VinRatio);
        AddBestProfileEvidence(evidence[SmartImportSheetType.Vehicle], profiles,
            "values.vehicle.registration", "Values resemble Algerian vehicle registration numbers.", 2.05, p => p.VehicleRegistrationRatio);
        AddBestProfileEvidence(evidence[SmartImportSheetType.Vehicle], profiles,
            "values.vehicle.make", "Values contain recognized vehicle manufacturers.", 1.45, p => p.VehicleMakeRatio);
        AddBestProfileEvidence(evidence[SmartImportSheetType.Vehicle], profiles,
            "values.vehicle.fuel", "Values contain recognized fuel types.", 1.15, p => p.FuelRatio);

        AddBestProfileEvidence(evidence[SmartImportSheetType.Instructor], profiles,
            "values.instructor.employee", "Values resemble instructor employee identifiers.", 1.8, p => p.InstructorCodeRatio);
        AddBestProfileEvidence(evidence[SmartImportSheetType.Instructor], profiles,
            "values.instructor.contract", "Values contain recognized employment contract types.", 1.4, p => p.ContractRatio);
        AddBestProfileEvidence(evidence[SmartImportSheetType.Instructor], profiles,
            "values.instructor.permit", "Values contain licence categories taught by instructors.", 0.7, p => p.PermitRatio);
        AddBestProfileEvidence(evidence[SmartImportSheetType.Instructor], profiles,
            "values.instructor.phone", "Values resemble Algerian phone numbers.", 0.3, p => p.PhoneRatio);
        AddBestProfileEvidence(evidence[SmartImportSheetType.Instructor], profiles,
            "values.instructor.name", "Values resemble personal names.", 0.35, p => p.PersonNameRatio, minimumRatio: 0.68);
    }

    /// <summary>
    /// Adds one strong candidate item only when the mapping suggestions form a consistent candidate
    /// record. That takes at least four distinct fields with confidence 0.50 or more (the highest
    /// suggestion is kept per field), a registration number or national ID, a full name or both
    /// first and last names, and at least two domain anchors. It returns early when headers or rows
    /// are empty.
    /// </summary>
    private static void AddCandidateMappingEvidence(
        string sheetName,
        int headerRowNumber,
        IReadOnlyList<string> headers,
        IReadOnlyList<SmartImportDataRow> rows,
        List<SmartImportClassificationEvidence> target)
    {
        if (headers.Count == 0 || rows.Count == 0)
        {
            return;
        }

        SmartImportColumnSuggestion[] suggestions = CandidateImportIntelligence
            .SuggestMappings(new SmartImportTable(sheetName, headerRowNumber, headers, rows))
            .Where(suggestion => suggestion.Field != SmartImportField.Ignore && suggestion.Confidence >= 0.50d)
            .GroupBy(suggestion => suggestion.Field)
            .Select(group => group.OrderByDescending(suggestion => suggestion.Confidence).First())
            .ToArray();
        HashSet<SmartImportField> fields = suggestions.Select(suggestion => suggestion.Field).ToHashSet();

        bool hasGovernmentAnchor = fields.Contains(SmartImportField.RegistrationNumber)
            || fields.Contains(SmartImportField.NationalIdNumber);
        bool hasCandidateName = fields.Contains(SmartImportField.FullName)
            || (fields.Contains(SmartImportField.FirstName) && fields.Contains(SmartImportField.LastName));
        int domainAnchors = CandidateDomainAnchorFields.Count(fields.Contains);
        if (suggestions.Length < 4 || !hasGovernmentAnchor || !hasCandidateName || domainAnchors < 2)
        {
            return;
        }

        double averageConfidence = suggestions.Average(suggestion => suggestion.Confidence);
        // The weight starts at 1.2 and grows 0.45 per field, capped at 4.8 (reached at eight
        // fields). It is then scaled by the average confidence over 0.78, clamped to 0.78..1.
        // Example: six fields averaging 0.70 give min(4.8, 3.9) × 0.897 ≈ 3.5.
        double weight = Math.Min(4.8d, 1.2d + suggestions.Length * 0.45d) * Math.Clamp(averageConfidence / 0.78d, 0.78d, 1d);
        target.Add(new(
            "mapping.candidate.coherent-field-set",
            $"Candidate field detector found {suggestions.Length} coherent fields with identity, name and domain anchors.",
            Math.Round(weight, 3),
            suggestions.OrderByDescending(suggestion => suggestion.Confidence).Take(8)
                .Select(suggestion => $"{suggestion.SourceHeader} → {suggestion.Field}").ToArray()));
    }

    /// <summary>
    /// Picks the column with the highest ratio for one feature; on ties the earlier column wins
    /// because the sort is stable. Nothing is added when there are no profiles or the best ratio is
    /// below minimumRatio. Otherwise the weight is maximumWeight times the ratio, e.g. a VIN ratio
    /// of 0.8 gives 2.35 × 0.8 = 1.88, and the column's first three values are kept as samples.
    /// </summary>
    private static void AddBestProfileEvidence(
        List<SmartImportClassificationEvidence> target,
        IReadOnlyList<ColumnProfile> profiles,
        string code,
        string description,
        double maximumWeight,
        Func<ColumnProfile, double> selector,
        double minimumRatio = 0.55d)
    {
        var best = profiles.Select(profile => (Profile: profile, Ratio: selector(profile))).OrderByDescending(item => item.Ratio).FirstOrDefault();
        if (best.Profile is null || best.Ratio < minimumRatio)
        {
            return;
        }

        target.Add(new(code, description, Math.Round(maximumWeight * Math.Min(1d, best.Ratio), 3),
            best.Profile.Values.Take(3).ToArray()));
    }

    /// <summary>
    /// Scores each non-blank row among the first 20 as a header candidate and returns a zero-based
    /// index. The score adds up: header vocabulary matches; breadth, worth 0.22 per cell after the
    /// first and capped at 1.3; uniqueness and label-like shares, each worth up to 0.35; and up to
    /// 0.9 when the following non-blank rows have similar widths.
    /// </summary>
    private static int DetectHeaderRow(IReadOnlyList<IReadOnlyList<string>> rawRows)
    {
        int preambleLimit = Math.Min(MaximumHeaderRowsToInspect, rawRows.Count);
        var candidates = new List<(int Index, double Score)>();
        for (int index = 0; index < preambleLimit; index++)
        {
            IReadOnlyList<string> row = rawRows[index];
            string[] cells = row.Where(cell => !string.IsNullOrWhiteSpace(cell)).Select(cell => cell.Trim()).ToArray();
            if (cells.Length == 0)
            {
                continue;
            }

            double vocabulary = cells.Sum(HeaderVocabularyStrength);
            double uniqueness = (double)cells.Distinct(StringComparer.OrdinalIgnoreCase).Count() / cells.Length;
            double labelLike = (double)cells.Count(IsHeaderLikeText) / cells.Length;
            IReadOnlyList<string>[] next = rawRows.Skip(index + 1).Take(4).Where(actualNext => actualNext.Any(cell => !string.IsNullOrWhiteSpace(cell))).ToArray();
            // Looks at up to the next four rows and keeps the non-blank ones. Alignment compares
            // raw cell counts, blank cells included, and accepts a difference of one.
            double rowsBelowAlignment = next.Length == 0 ? 0d : (double)next.Count(actualNext => Math.Abs(actualNext.Count - row.Count) <= 1) / next.Length;
            double breadth = Math.Min(1.3d, Math.Max(0, cells.Length - 1) * 0.22d);
            // Example: "Nom et prénom | Date naissance | Catégorie permis" with four aligned rows
            // below scores 1.5 + 1.7 + 1.8 for vocabulary, 0.44 for breadth, 0.35 + 0.35 for
            // uniqueness and labels, and 0.9 for alignment, about 7.04.
            double score = vocabulary + breadth + uniqueness * 0.35d + labelLike * 0.35d + rowsBelowAlignment * 0.9d;
            candidates.Add((index, score));
        }

        if (candidates.Count == 0)
        {
            return 0;
        }

        var best = candidates.OrderByDescending(candidate => candidate.Score).ThenBy(candidate => candidate.Index).First();
        // The best score wins, with ties going to the earlier row. If no row reaches 1.15, the
        // earliest non-blank row is used. A window holding only blank rows gives index 0.
        return best.Score >= 1.15d ? best.Index : candidates.Min(candidate => candidate.Index);
    }

    /// <summary>
    /// Returns the strongest similarity times weight over every header phrase of every type, or 0.
    /// PhraseSimilarity gives either 0 or at least 0.78, and the smallest weight is 1.2, so with
    /// the current tables every nonzero product clears the 0.85 floor.
    /// </summary>
    private static double HeaderVocabularyStrength(string cell)
    {
        string normalized = Normalize(cell);
        return HeaderSignals.Values.SelectMany(signals => signals)
            .Select(signal => PhraseSimilarity(normalized, Normalize(signal.Phrase)) * signal.Weight)
            .Where(score => score >= 0.85d)
            .DefaultIfEmpty(0d)
            .Max();
    }

    /// <summary>
    /// Label-like means at least one letter, no more digits than half the letters (at least one
    /// digit is always allowed), and at most 80 characters. "Montant 2" passes with 7 letters and 1
    /// digit; "A12345" fails.
    /// </summary>
    private static bool IsHeaderLikeText(string value)
    {
        int letters = value.Count(char.IsLetter);
        int digits = value.Count(char.IsDigit);
        return letters > 0 && digits <= Math.Max(1, letters / 2) && value.Length <= 80;
    }

    /// <summary>
    /// Maps the last code segment to the wording used in header evidence descriptions. Unlisted
    /// segments read "domain-specific".
    /// </summary>
    private static string DescribeHeaderCode(string code) => code.Split('.').Last() switch
    {
        "registration" => "registration",
        "name" => "name",
        "birth" => "birth information",
        "permit" or "permits" => "driving-licence category",
        "enrollment" => "enrolment date",
        "identity" => "identity",
        "amount" => "payment amount",
        "date" => "date",
        "method" => "payment method",
        "receipt" => "receipt or invoice",
        "balance" => "balance",
        "make" => "manufacturer",
        "model" => "vehicle model",
        "vin" => "vehicle identification number",
        "registration-card" => "registration card",
        "insurance" => "insurance",
        "inspection" => "technical inspection",
        "fuel" => "fuel",
        "employee" => "employee identifier",
        "employment" => "employment date",
        "licence" => "instructor licence",
        "contract" => "employment contract",
        _ => "domain-specific"
    };

    /// <summary>
    /// Expects normalized input. Returns 1 for equality, and 0.92 when one side contains the other
    /// as whole words covering at least 42% of the longer length. Otherwise it gives a Levenshtein
    /// score, but only within a small typo budget. A containment below 42% returns 0 at once
    /// without trying edit distance: "solde" inside "solde restant" covers 5/13 ≈ 0.38.
    /// </summary>
    private static double PhraseSimilarity(string value, string phrase)
    {
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(phrase))
        {
            return 0d;
        }
        if (value == phrase)
        {
            return 1d;
        }
        if (ContainsPhrase(value, phrase) || ContainsPhrase(phrase, value))
        {
            double coverage = (double)Math.Min(value.Length, phrase.Length) / Math.Max(value.Length, phrase.Length);
            return coverage < 0.42d ? 0d : 0.92d;
        }

        int distance = LevenshteinDistance(value, phrase);
        int denominator = Math.Max(value.Length, phrase.Length);
        double similarity = denominator == 0 ? 1d : 1d - ((double)distance / denominator);
        // The typo budget depends on the longer length: 12 or more allows 2 edits, 6 to 11 allows
        // 1, and shorter strings must match exactly. Example: "immatriculaton" against
        // "immatriculation" is one edit over 15 characters, giving 1 − 1/15 ≈ 0.933.
        int allowedTypos = denominator >= 12 ? 2 : denominator >= 6 ? 1 : 0;
        return distance <= allowedTypos ? Math.Max(0.78d, similarity) : 0d;
    }

    /// <summary>
    /// Padding both strings with spaces makes the search respect word boundaries. This relies on
    /// Normalize leaving single spaces between words: "carte" is found in "carte edahabia" but not
    /// in "cartes".
    /// </summary>
    private static bool ContainsPhrase(string value, string phrase)
        => (" " + value + " ").Contains(" " + phrase + " ", StringComparison.Ordinal);

    /// <summary>
    /// Edit distance computed with two rolling rows, using memory proportional to the right string.
    /// The rows are swapped after each outer pass, so the final row sits in previous. An empty left
    /// string returns the right string's length.
    /// </summary>
    private static int LevenshteinDistance(string left, string right)
    {
        int[] previous = new int[right.Length + 1];
        int[] current = new int[right.Length + 1];
        for (int index = 0; index <= right.Length; index++)
        {
            previous[index] = index;
        }

        for (int leftIndex = 1; leftIndex <= left.Length; leftIndex++)
        {
            current[0] = leftIndex;
            for (int rightIndex = 1; rightIndex <= right.Length; rightIndex++)
            {
                int cost = left[leftIndex - 1] == right[rightIndex - 1] ? 0 : 1;
                current[rightIndex] = Math.Min(
                    Math.Min(current[rightIndex - 1] + 1, previous[rightIndex] + 1),
                    previous[rightIndex - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        return previous[right.Length];
    }

    /// <summary>
    /// Gives every phrase in one sheet-name list the same weight.
    /// </summary>
    private static IReadOnlyList<TermSignal> Signals(
        double weight,
        params (string Phrase, string Code)[] items)
        => items.Select(item => new TermSignal(item.Phrase, item.Code, weight)).ToArray();

    /// <summary>
    /// Applies Normalize to each entry, so entries that become equal after normalization collapse
    /// to one.
    /// </summary>
    private static HashSet<string> NormalizeSet(params string[] values)
        => values.Select(Normalize).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Brings French and Arabic text to one comparable form. It lowercases and decomposes the text,
    /// drops non-spacing marks (accents and Arabic vowel signs) and tatweel, folds the listed
    /// Arabic letter variants and Arabic-Indic digits, turns each run of other characters into one
    /// space, then recomposes. Example: "  Catégorie  de permis: " becomes "categorie de permis".
    /// Blank or null input gives an empty string.
    /// </summary>
    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string source = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var output = new StringBuilder(source.Length);
        bool separatorPending = false;
        foreach (char character in source)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark || character == '\u0640')
            {
                continue;
            }

            char mapped = character switch
            {
                'آ' or 'أ' or 'إ' => 'ا',
                'ى' => 'ي',
                'ة' => 'ه',
                '٠' => '0', '١' => '1', '٢' => '2', '٣' => '3', '٤' => '4',
                '٥' => '5', '٦' => '6', '٧' => '7', '٨' => '8', '٩' => '9',
                _ => character
            };

            if (char.IsLetterOrDigit(mapped))
            {
                output.Append(mapped);
                separatorPending = false;
            }
            else if (!separatorPending && output.Length > 0)
            {
                output.Append(' ');
                separatorPending = true;
            }
        }

        return output.ToString().Trim().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Builds the result when there is nothing to score: every type scores 0 with no evidence, the
    /// type is Unknown and the confidence is 0.
    /// </summary>
    private static SmartImportSheetClassification EmptyClassification(int headerRowNumber)
    {
        SmartImportSheetTypeScore[] scores = Enum.GetValues<SmartImportSheetType>()
            .Where(type => type != SmartImportSheetType.Unknown)
            .Select(type => new SmartImportSheetTypeScore(type, 0d, []))
            .ToArray();
        return new SmartImportSheetClassification(SmartImportSheetType.Unknown, 0d, headerRowNumber, scores, []);
    }

    /// <summary>
    /// Strips non-digits, turns a leading 00213 or 213 into 0, then requires ten digits starting
    /// 05, 06 or 07. Example: "+213 6 00 00 00 00" gives 213600000000, then 0600000000, which
    /// passes.
    /// </summary>
    private static bool IsAlgerianPhone(string value)
    {
        string digits = DigitsOnly(value);
        if (digits.StartsWith("00213", StringComparison.Ordinal))
        {
            digits = "0" + digits[5..];
        }
        else if (digits.StartsWith("213", StringComparison.Ordinal))
        {
            digits = "0" + digits[3..];
        }

        return digits.Length == 10 && digits[0] == '0' && digits[1] is '5' or '6' or '7';
    }

    /// <summary>
    /// Tries French day-first parsing and then invariant parsing, after converting Arabic digits.
    /// White space anywhere in the value is allowed.
    /// </summary>
    private static bool IsDate(string value)
    {
        string normalized = NormalizeDigits(value);
        return DateTime.TryParse(normalized, CultureInfo.GetCultureInfo("fr-FR"),
                   DateTimeStyles.AllowWhiteSpaces, out _)
               || DateTime.TryParse(normalized, CultureInfo.InvariantCulture,
                   DateTimeStyles.AllowWhiteSpaces, out _);
    }

    /// <summary>
    /// A value counts as money when it parses as a number after removing currency tokens, spaces
    /// and thousands separators and turning commas into points. It must then either carry a
    /// currency marker, or lie between 100 and 100,000,000 and contain some non-digit character.
    /// </summary>
    private static bool IsMoney(string value)
    {
        string normalized = Normalize(value);
        bool hasCurrencyMarker = normalized.Contains("dzd", StringComparison.Ordinal)
                                 || normalized.Contains("da", StringComparison.Ordinal)
                                 || normalized.Contains("دج", StringComparison.Ordinal)
                                 || normalized.Contains("دينار", StringComparison.Ordinal);
        string candidate = NormalizeDigits(value)
            .Replace("DZD", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("DA", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("دج", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("\u00A0", string.Empty, StringComparison.Ordinal)
            .Replace("٬", string.Empty, StringComparison.Ordinal)
            .Replace(',', '.');
        // Example: "1 500,00 DA" becomes "1500.00", parses, and has the "da" marker.
        if (!decimal.TryParse(candidate, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount))
        {
            return false;
        }

        // Because && binds tighter than ||, "2500.50" passes on its range and its point, while a
        // bare "2500" does not.
        return hasCurrencyMarker || amount is >= 100m and <= 100_000_000m
                                 && value.Any(character => !char.IsDigit(character));
    }

    /// <summary>
    /// After uppercasing, everything but ASCII letters and digits is stripped, and an exact
    /// category code is required. "b" and "C1-E" pass, while "Permis B" becomes "PERMISB" and
    /// fails.
    /// </summary>
    private static bool IsPermitCategory(string value)
    {
        string normalized = Regex.Replace(Normalize(value).ToUpperInvariant(), "[^A-Z0-9]", string.Empty);
        return normalized is "A1" or "BE" or "C1" or "CE" or "DE" or "C1E" or "A" or "B" or "C" or "D" or "F";
    }

    /// <summary>
    /// A dossier number is a prefix of one to five letters followed by at least two separated
    /// alphanumeric groups, with a digit somewhere, like "AB-12-345". Strings that also match the
    /// payment reference or instructor code patterns are excluded, so "PAY-12-345" counts only as a
    /// payment reference.
    /// </summary>
    private static bool IsDossierNumber(string value)
    {
        string normalized = NormalizeDigits(value).Trim().ToUpperInvariant();
        return DossierRegex().IsMatch(normalized)
               && !IsPaymentReference(normalized)
               && !IsInstructorCode(normalized);
    }

    /// <summary>
    /// Counts digits only, after converting Arabic digits, so separators and letters are ignored.
    /// Values with 16 to 18 digits qualify.
    /// </summary>
    private static bool IsNationalId(string value)
    {
        int count = DigitsOnly(value).Length;
        return count is >= 16 and <= 18;
    }

    /// <summary>
    /// The value must be 4 to 80 characters with no digit. It is split on spaces and hyphens, and
    /// words with at least two letters are kept. Two to six such words must total five or more
    /// characters, so a single word fails and two three-letter words pass.
    /// </summary>
    private static bool IsPersonName(string value)
    {
        string normalized = value.Trim();
        if (normalized.Length is < 4 or > 80 || normalized.Any(char.IsDigit))
        {
            return false;
        }

        string[] words = Regex.Split(normalized, @"[\s\-]+", RegexOptions.CultureInvariant)
            .Where(word => word.Length >= 2 && word.Count(char.IsLetter) >= 2)
            .ToArray();
        return words.Length is >= 2 and <= 6 && words.Sum(word => word.Length) >= 5;
    }

    /// <summary>
    /// Matches when the normalized cell equals a method or contains it as whole words, e.g.
    /// "paiement par chèque" contains "cheque".
    /// </summary>
    private static bool IsPaymentMethod(string value)
    {
        string normalized = Normalize(value);
        return PaymentMethods.Any(method => normalized == method || ContainsPhrase(normalized, method));
    }

    /// <summary>
    /// Spaces, underscores and slashes become hyphens before matching a known prefix followed by at
    /// least three letters, digits or hyphens. "rec 00123" becomes "REC-00123" and matches.
    /// </summary>
    private static bool IsPaymentReference(string value)
    {
        string normalized = Regex.Replace(NormalizeDigits(value).ToUpperInvariant(), @"[\s_/]", "-");
        return PaymentReferenceRegex().IsMatch(normalized);
    }

    /// <summary>
    /// After dropping other characters, accepts exactly 17 ASCII letters and digits, with at least
    /// one letter, at least one digit, and none of I, O or Q.
    /// </summary>
    private static bool IsVin(string value)
    {
        string normalized = Regex.Replace(value.ToUpperInvariant(), "[^A-Z0-9]", string.Empty);
        return normalized.Length == 17
               && !normalized.Any(character => character is 'I' or 'O' or 'Q')
               && normalized.Any(char.IsLetter)
               && normalized.Any(char.IsDigit);
    }

    /// <summary>
    /// Anything IsAlgerianPhone accepts is rejected first. The digit count must be 8 to 11, and the
    /// trimmed value must be three digit groups of 3–6, 2–3 and 2 digits, optionally separated.
    /// "12345 116 16" has 10 digits and matches.
    /// </summary>
    private static bool IsVehicleRegistration(string value)
    {
        if (IsAlgerianPhone(value))
        {
            return false;
        }

        string normalized = NormalizeDigits(value);
        string digits = Regex.Replace(normalized, "[^0-9]", string.Empty);
        return digits.Length is >= 8 and <= 11 && AlgerianPlateRegex().IsMatch(value.Trim());
    }

    private static bool IsVehicleMake(string value)
    {
        string normalized = Normalize(value);
        return VehicleMakes.Any(make => normalized == make || ContainsPhrase(normalized, make));
    }

    private static bool IsFuel(string value)
    {
        string normalized = Normalize(value);
        return FuelValues.Any(fuel => normalized == fuel || ContainsPhrase(normalized, fuel));
    }

    /// <summary>
    /// An instructor code is a listed prefix, an optional hyphen or slash, and at least two letters
    /// or digits, e.g. "MON-07". IsDossierNumber uses this check to exclude such codes.
    /// </summary>
    private static bool IsInstructorCode(string value)
    {
        string normalized = NormalizeDigits(value).Trim().ToUpperInvariant();
        return InstructorCodeRegex().IsMatch(normalized);
    }

    private static bool IsContract(string value)
    {
        string normalized = Normalize(value);
        return ContractValues.Any(contract => normalized == contract || ContainsPhrase(normalized, contract));
    }

    /// <summary>
    /// Arabic digits are converted first, so they survive as ASCII digits.
    /// </summary>
    private static string DigitsOnly(string value)
        => new(NormalizeDigits(value).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Maps Arabic-Indic and Eastern Arabic-Indic digits, and the Arabic decimal and thousands
    /// separators, to ASCII one character for one. All other characters are left unchanged, with no
    /// letter folding or case change.
    /// </summary>
    private static string NormalizeDigits(string value)
    {
        var output = new StringBuilder(value.Length);
        foreach (char character in value)
        {
            output.Append(character switch
            {
                '٠' or '۰' => '0', '١' or '۱' => '1', '٢' or '۲' => '2', '٣' or '۳' => '3',
                '٤' or '۴' => '4', '٥' or '۵' => '5', '٦' or '۶' => '6', '٧' or '۷' => '7',
                '٨' or '۸' => '8', '٩' or '۹' => '9', '٫' => '.', '٬' => ',',
                _ => character
            });
        }

        return output.ToString();
    }

    /// <summary>
    /// A phrase, the evidence code it yields and its weight.
    /// </summary>
    private sealed record TermSignal(string Phrase, string Code, double Weight);

    /// <summary>
    /// Computes once per column the share of its non-blank values that each value predicate
    /// accepts; AddValueProfileEvidence reads these ratios through selectors. Values must be
    /// assigned before any ratio because Ratio reads it.
    /// </summary>
    private sealed class ColumnProfile
    {
        public ColumnProfile(IReadOnlyList<string> values)
        {
            Values = values;
            PhoneRatio = Ratio(IsAlgerianPhone);
            DateRatio = Ratio(IsDate);
            MoneyRatio = Ratio(IsMoney);
            PermitRatio = Ratio(IsPermitCategory);
            DossierRatio = Ratio(IsDossierNumber);
            NationalIdRatio = Ratio(IsNationalId);
            PersonNameRatio = Ratio(IsPersonName);
            PaymentMethodRatio = Ratio(IsPaymentMethod);
            PaymentReferenceRatio = Ratio(IsPaymentReference);
            VinRatio = Ratio(IsVin);
            VehicleRegistrationRatio = Ratio(IsVehicleRegistration);
            VehicleMakeRatio = Ratio(IsVehicleMake);
            FuelRatio = Ratio(IsFuel);
            InstructorCodeRatio = Ratio(IsInstructorCode);
            ContractRatio = Ratio(IsContract);
        }

        public IReadOnlyList<string> Values { get; }
        public double PhoneRatio { get; }
        public double DateRatio { get; }
        public double MoneyRatio { get; }
        public double PermitRatio { get; }
        public double DossierRatio { get; }
        public double NationalIdRatio { get; }
        public double PersonNameRatio { get; }
        public double PaymentMethodRatio { get; }
        public double PaymentReferenceRatio { get; }
        public double VinRatio { get; }
        public double VehicleRegistrationRatio { get; }
        public double VehicleMakeRatio { get; }
        public double FuelRatio { get; }
        public double InstructorCodeRatio { get; }
        public double ContractRatio { get; }

        /// <summary>
        /// Returns 0 for an empty list; the caller builds profiles only from two or more values.
        /// </summary>
        private double Ratio(Func<string, bool> predicate)
            => Values.Count == 0 ? 0d : (double)Values.Count(predicate) / Values.Count;
    }

    /// <summary>
    /// The lookahead requires a digit anywhere. The rest is a letter prefix, an optional separator,
    /// a group, and at least one more separated group.
    /// </summary>
    [GeneratedRegex(@"^(?=.*\d)[A-Z]{1,5}[-/]?[A-Z0-9]{2,8}(?:[-/][A-Z0-9]{2,8})+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DossierRegex();

    /// <summary>
    /// The caller has already turned spaces, underscores and slashes into hyphens, so only hyphens
    /// can follow the prefix as separators.
    /// </summary>
    [GeneratedRegex(@"^(PAY|REC|RECU|FAC|INV|VERSEMENT|PAIEMENT)[-A-Z0-9]{3,}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PaymentReferenceRegex();

    /// <summary>
    /// The prefix may be followed directly by the code, as in "INS12", or by a hyphen or slash.
    /// </summary>
    [GeneratedRegex(@"^(MON|MONITEUR|INS|INSTRUCTEUR|FORM|FORMATEUR)[-/]?[A-Z0-9]{2,}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InstructorCodeRegex();

    /// <summary>
    /// Matched against the raw trimmed value, with surrounding white space allowed. The digit count
    /// is checked separately by the caller.
    /// </summary>
    [GeneratedRegex(@"^\s*\d{3,6}[\s\-/]?\d{2,3}[\s\-/]?\d{2}\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex AlgerianPlateRegex();
}
